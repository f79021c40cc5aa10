/*
 * Restores custom key types when a level loads. RegisterKey stores a session flag naming the key's
 * type and ID. An IL hook on Level.orig_LoadLevel then calls AddKey at the point where the vanilla
 * Key is built. AddKey checks KeyTypes in order for a matching flag, and on a hit it adds that
 * type, built through its (Player, EntityID) constructor, and the vanilla key creation is skipped.
 * Constructors is filled lazily and indexed in parallel with KeyTypes.
 */
using System;
using System.Reflection;
using MonoMod.Cil;
using Celeste;
using Celeste.Mod;
using Mono.Cecil.Cil;
using Mono.Cecil;
using MonoMod.RuntimeDetour;
using Monocle;

namespace Celeste.Mod.FenriTo
{
    public static class KeyManager
    {
        /// <summary>
        /// The order sets which type wins when flags exist for several types with the same ID,
        /// because AddKey returns on the first match.
        /// </summary>
        private static Type[] KeyTypes = { typeof(CarKey), typeof(GoldenDashlessKey)};
        private static ConstructorInfo[] Constructors = null;
	    private static ILHook keyOnLoadLevel = null;

        /// <summary>
        /// With type and ID in the flag, keys of different custom types with one ID stay apart,
        /// e.g. "AlvetecKey_Celeste.Mod.FenriTo.CarKey_" followed by the ID text.
        /// </summary>
        private const string KeyFormat = "AlvetecKey_{0}_{1}";
        public static void RegisterKey(Key key)
        {
            Type t = key.GetType();
            // A plain Key gets no flag, so AddKey finds nothing for it and the vanilla path builds
            // it.
            if (t != typeof(Key))
            {
                key.SceneAs<Level>().Session.Flags.Add(String.Format(KeyFormat, t, key.ID));
            }
        }

        public static void InitConstructors()
        {
            Type[] types = { typeof(Player), typeof(EntityID) };
            Constructors = new ConstructorInfo[KeyTypes.Length];
            for (int i = 0; i < KeyTypes.Length; i++)
            {
                // Each type needs a public constructor taking (Player, EntityID); otherwise its
                // slot holds null.
                Constructors[i] = KeyTypes[i].GetConstructor(types);
            }
        }

        public static bool AddKey(Level level, Player player, EntityID id)
        {
            for (int i = 0; i < KeyTypes.Length; i++)
            {
                Type type = KeyTypes[i];
                string flag = String.Format(KeyFormat, type, id);
                if (level.Session.Flags.Contains(flag))
                {
                    // The lookup runs only the first time a flag matches.
                    if (Constructors == null) InitConstructors();
                    level.Add((Entity)Constructors[i].Invoke(new object[] { player, id }));
                    return true;
                }
            }
            return false;
        }

        public static void Load()
        {
            keyOnLoadLevel = new ILHook(typeof(Level).GetMethod("orig_LoadLevel", BindingFlags.Instance | BindingFlags.Public), AlvetecKeyOnLoadLevel);
        }

        public static void Unload()
        {
            // Load must have run first, or keyOnLoadLevel is still null here.
            keyOnLoadLevel.Dispose();
        }
        
        private static void AlvetecKeyOnLoadLevel(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            cursor.Index = 0;
            // Leaves the cursor just before the newobj of the vanilla Key.
            if (cursor.TryGotoNext(
                MoveType.After,
                instr => instr.Next.MatchNewobj<Key>() && instr.Previous.Previous.MatchLdarg0()))
            {
                int index = cursor.Index;
                if (cursor.TryGotoNext(
                    MoveType.Before,
                    instr => instr.OpCode == OpCodes.Ldloca_S))
                {
                    Logger.Log("FenriToModule", $"Injecting code to apply alvetec keys at {cursor.Index} in IL for {cursor.Method.Name}");
                    // The label marks where control continues when AddKey returns true, so the
                    // jump skips the vanilla Key creation.
                    ILLabel label = cursor.MarkLabel();
                    // Moves back so the delegate call and branch are emitted ahead of the newobj
                    // Key.
                    cursor.Index = index;
                    cursor.EmitDelegate<Func<Level, Player, EntityID, bool>>(AddKey);
                    cursor.Emit(OpCodes.Brtrue, label);
                    Util.CloneInstr(cursor, -5);
                    Util.CloneInstr(cursor, -5);
                    Util.CloneInstr(cursor, -5);
                }
            }
        }
    }
}
