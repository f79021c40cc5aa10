// Stand-in for MonoMod (RuntimeDetour, Cil, Utils): a small working replacement. Hook and every On.Celeste.* event
// detour the stand-in's member for real through Harmony: the handler runs with an orig delegate that runs the
// member's own body, and Dispose or -= takes the detour off. ILHook and every IL.Celeste.* event keep their
// manipulator and rewrite nothing, because the game's IL that the manipulators look for is not in the stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using OpCode = Mono.Cecil.Cil.OpCode;
using OpCodes = Mono.Cecil.Cil.OpCodes;
using Code = Mono.Cecil.Cil.Code;

namespace MonoMod.RuntimeDetour {

/// <summary>The detours and IL manipulators attached to each member.</summary>
public static class HookEndpoint {
    private static readonly Harmony harmony = new Harmony("FenriTo.stubs");
    private static readonly ConcurrentDictionary<Type, Func<Func<object[], object>, Delegate>> origFactories = new ConcurrentDictionary<Type, Func<Func<object[], object>, Delegate>>();
    public static readonly Dictionary<MethodBase, List<Delegate>> Handlers = new Dictionary<MethodBase, List<Delegate>>();
    public static readonly List<(MethodBase Target, ILContext.Manipulator Manipulator)> Manipulators = new List<(MethodBase, ILContext.Manipulator)>();
    [ThreadStatic]
    private static MethodBase origCall;

    public static MethodBase Member(Type type, string name, params Type[] parameters) {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        if (name == "ctor")
            return parameters.Length > 0 ? type.GetConstructor(all, parameters) : type.GetConstructors(all).Single();
        return type.GetMethod(name, all);
    }

    public static void Add(MethodBase target, Delegate handler) {
        if (!Handlers.TryGetValue(target, out List<Delegate> handlers)) {
            Handlers[target] = handlers = new List<Delegate>();
            bool returns = target is MethodInfo method && method.ReturnType != typeof(void);
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(HookEndpoint).GetMethod(returns ? nameof(Prefix) : nameof(VoidPrefix), BindingFlags.Static | BindingFlags.NonPublic)));
        }
        handlers.Add(handler);
    }

    public static void Remove(MethodBase target, Delegate handler) {
        if (Handlers.TryGetValue(target, out List<Delegate> handlers) && handlers.Remove(handler) && handlers.Count == 0) {
            Handlers.Remove(target);
            harmony.Unpatch(target, HarmonyPatchType.Prefix, harmony.Id);
        }
    }

    public static void AddIL(MethodBase target, ILContext.Manipulator manipulator) => Manipulators.Add((target, manipulator));

    public static void RemoveIL(MethodBase target, ILContext.Manipulator manipulator) => Manipulators.Remove((target, manipulator));

    private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args) {
        object result = null;
        return Prefix(__originalMethod, __instance, __args, ref result);
    }

    /// <summary>Runs the handlers, the last attached outermost, unless the call is an orig running the member's body.</summary>
    private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result) {
        if (__originalMethod.Equals(origCall)) {
            origCall = null;
            return true;
        }
        if (!Handlers.TryGetValue(__originalMethod, out List<Delegate> handlers))
            return true;
        object[] args = __originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray();
        __result = Run(__originalMethod, handlers.ToArray(), handlers.Count - 1, args);
        return false;
    }

    private static object Run(MethodBase target, Delegate[] handlers, int index, object[] args) {
        try {
            if (index < 0) {
                origCall = target;
                return target.IsStatic ? target.Invoke(null, args) : target.Invoke(args[0], args.Skip(1).ToArray());
            }
            Delegate handler = handlers[index];
            Type origType = handler.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            Delegate orig = origFactories.GetOrAdd(origType, OrigFactory)(origArgs => Run(target, handlers, index - 1, origArgs));
            return handler.DynamicInvoke(args.Prepend(orig).ToArray());
        } catch (TargetInvocationException e) {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        } finally {
            origCall = null;
        }
    }

    /// <summary>Makes delegates of an orig type that pass their arguments to a body.</summary>
    private static Func<Func<object[], object>, Delegate> OrigFactory(Type origType) {
        MethodInfo invoke = origType.GetMethod("Invoke");
        ParameterExpression body = Expression.Parameter(typeof(Func<object[], object>), "body");
        ParameterExpression[] parameters = invoke.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType, parameter.Name)).ToArray();
        Expression call = Expression.Invoke(body, Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object)))));
        Expression result = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
        return Expression.Lambda<Func<Func<object[], object>, Delegate>>(Expression.Lambda(origType, result, parameters), body).Compile();
    }
}

public class Hook : IDisposable {
    private readonly MethodBase target;
    private readonly Delegate handler;

    public Hook(MethodBase from, Delegate to) {
        target = from;
        handler = to;
        HookEndpoint.Add(from, to);
    }

    public void Dispose() => HookEndpoint.Remove(target, handler);
}

public class ILHook : IDisposable {
    private readonly MethodBase target;
    private readonly ILContext.Manipulator manipulator;

    public ILHook(MethodBase from, ILContext.Manipulator manipulator) {
        target = from;
        this.manipulator = manipulator;
        // The manipulator is only recorded in HookEndpoint.Manipulators and never run in this
        // stub, unlike MonoMod, whose ILHook applies the manipulator to the target's IL when the
        // hook is made.
        HookEndpoint.AddIL(from, manipulator);
    }

    public void Dispose() => HookEndpoint.RemoveIL(target, manipulator);
}

}

namespace MonoMod.Cil {

public enum MoveType { Before, AfterLabel, After }

public class ILLabel {
    public Instruction Target;

    public ILLabel(Instruction target) {
        Target = target;
    }
}

public class ILContext {
    public delegate void Manipulator(ILContext il);

    public MethodDefinition Method { get; }

    public ILContext(MethodDefinition method) {
        Method = method;
    }

    public Mono.Cecil.Cil.MethodBody Body => Method.Body;

    public TypeReference Import(Type type) => Method.Module.ImportReference(type);

    public MethodReference Import(MethodBase method) => Method.Module.ImportReference(method);
}

/// <summary>A cursor over a method body's instructions that finds patterns and inserts instructions at its place.</summary>
public class ILCursor {
    private bool afterLabels;
    private int index;

    public ILContext Context { get; }

    public ILCursor(ILContext context) {
        Context = context;
    }

    public MethodDefinition Method => Context.Method;

    public Mono.Collections.Generic.Collection<Instruction> Instrs => Context.Body.Instructions;

    public Instruction Next => index < Instrs.Count ? Instrs[index] : null;

    public int Index {
        get => index;
        set {
            index = value;
            afterLabels = false;
        }
    }

    public void MoveBeforeLabels() => afterLabels = false;

    public void MoveAfterLabels() => afterLabels = true;

    public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
        for (int i = index; i + predicates.Length <= Instrs.Count; i++) {
            if (Matches(i, predicates))
                return Goto(i, moveType, predicates.Length);
        }
        return false;
    }

    public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

    public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates) {
        for (int i = Math.Min(index - 1, Instrs.Count - predicates.Length); i >= 0; i--) {
            if (Matches(i, predicates))
                return Goto(i, moveType, predicates.Length);
        }
        return false;
    }

    private bool Matches(int at, Func<Instruction, bool>[] predicates) => predicates.Select((predicate, i) => predicate(Instrs[at + i])).All(match => match);

    private bool Goto(int at, MoveType moveType, int length) {
        Index = moveType == MoveType.After ? at + length : at;
        afterLabels = moveType == MoveType.AfterLabel;
        return true;
    }

    public ILLabel MarkLabel() => new ILLabel(Next);

    /// <summary>Inserts an instruction; after the labels, the branches to the next instruction go to it instead.</summary>
    public void Emit(OpCode opcode, object operand = null) {
        Instruction instruction = Instruction.Create(OpCodes.Nop);
        instruction.OpCode = opcode;
        instruction.Operand = operand is ILLabel label ? label.Target : operand;
        Instruction next = Next;
        if (afterLabels && next != null) {
            foreach (Instruction branch in Instrs.Where(branch => branch.Operand == next))
                branch.Operand = instruction;
        }
        Instrs.Insert(index, instruction);
        index++;
        afterLabels = false;
    }

    /// <summary>
    /// Only a call to the delegate's method is emitted in this stub, with nothing loaded for a
    /// delegate's target, whereas MonoMod's EmitDelegate also carries a delegate that has a target,
    /// so that its closure is there when the call runs.
    /// </summary>
    public void EmitDelegate<T>(T callback) where T : Delegate => Emit(OpCodes.Call, Context.Import(callback.Method));

    public void EmitLdloc(VariableDefinition variable) => Emit(OpCodes.Ldloc, variable);

    public void EmitStloc(VariableDefinition variable) => Emit(OpCodes.Stloc, variable);
}

public static class ILPatternMatchingExt {
    private static bool Member<T>(Instruction instr, OpCode opcode, string name) {
        return instr.OpCode == opcode && instr.Operand is MemberReference member && member.Name == name
            && member.DeclaringType.FullName == typeof(T).FullName.Replace('+', '/');
    }

    public static bool MatchLdfld<T>(this Instruction instr, string name) => Member<T>(instr, OpCodes.Ldfld, name);

    public static bool MatchStfld<T>(this Instruction instr, string name) => Member<T>(instr, OpCodes.Stfld, name);

    public static bool MatchCall<T>(this Instruction instr, string name) => Member<T>(instr, OpCodes.Call, name);

    public static bool MatchCallvirt<T>(this Instruction instr, string name) => Member<T>(instr, OpCodes.Callvirt, name);

    public static bool MatchNewobj<T>(this Instruction instr) => Member<T>(instr, OpCodes.Newobj, ".ctor");

    public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode == OpCodes.Ldstr && (string)instr.Operand == value;

    public static bool MatchLdcR4(this Instruction instr, float value) => instr.OpCode == OpCodes.Ldc_R4 && (float)instr.Operand == value;

    public static bool MatchLdcI4(this Instruction instr, int value) {
        int? constant = instr.OpCode.Code switch {
            Code.Ldc_I4 => (int)instr.Operand,
            Code.Ldc_I4_S => (sbyte)instr.Operand,
            >= Code.Ldc_I4_M1 and <= Code.Ldc_I4_8 => instr.OpCode.Code - Code.Ldc_I4_0,
            _ => null,
        };
        return constant == value;
    }

    public static bool MatchLdloc(this Instruction instr, out int value) {
        value = instr.OpCode.Code switch {
            >= Code.Ldloc_0 and <= Code.Ldloc_3 => instr.OpCode.Code - Code.Ldloc_0,
            Code.Ldloc_S or Code.Ldloc => ((VariableReference)instr.Operand).Index,
            _ => -1,
        };
        return value >= 0;
    }

    public static bool MatchLdloc0(this Instruction instr) => instr.OpCode == OpCodes.Ldloc_0;

    public static bool MatchLdloc1(this Instruction instr) => instr.OpCode == OpCodes.Ldloc_1;

    public static bool MatchLdarg0(this Instruction instr) => instr.OpCode == OpCodes.Ldarg_0;

    public static bool MatchLdarg1(this Instruction instr) => instr.OpCode == OpCodes.Ldarg_1;

    public static bool MatchEndfinally(this Instruction instr) => instr.OpCode == OpCodes.Endfinally;

    public static bool MatchPop(this Instruction instr) => instr.OpCode == OpCodes.Pop;

    public static bool MatchAdd(this Instruction instr) => instr.OpCode == OpCodes.Add;

    public static bool MatchConvR4(this Instruction instr) => instr.OpCode == OpCodes.Conv_R4;

    public static bool MatchBr(this Instruction instr, out ILLabel label) => MatchBranch(instr, OpCodes.Br, OpCodes.Br_S, out label);

    public static bool MatchBrtrue(this Instruction instr, out ILLabel label) => MatchBranch(instr, OpCodes.Brtrue, OpCodes.Brtrue_S, out label);

    private static bool MatchBranch(Instruction instr, OpCode longForm, OpCode shortForm, out ILLabel label) {
        label = instr.OpCode == longForm || instr.OpCode == shortForm ? new ILLabel((Instruction)instr.Operand) : null;
        return label != null;
    }
}

}

namespace MonoMod.Utils {

public static class Extensions {
    /// <summary>The MoveNext of an iterator's or async method's state machine, where its body lives.</summary>
    public static MethodInfo GetStateMachineTarget(this MethodInfo method) {
        return method.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}

}

// MonoMod's namespace that src/ imports and takes nothing from.
namespace MonoMod.ModInterop { internal static class Namespace { } }
