// Stand-in for Monocle, the game's engine: a plain stand-in that holds the members the mod calls, each doing the
// simplest real thing. Scenes, entities, components, coroutines, the tracker and the console work; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Xna.Framework;

namespace Monocle {

public static class Engine {
    public static Scene Scene;
    /// <summary>
    /// Fixed at one sixtieth of a second in this stub, whereas Monocle sets DeltaTime each frame
    /// from the elapsed game time scaled by its time rate.
    /// </summary>
    public static float DeltaTime = 1f / 60f;
    public static Commands Commands = new Commands();
}

public class Scene {
    public readonly EntityList Entities;
    public readonly Tracker Tracker = new Tracker();
    public bool Paused;
    public event Action OnEndOfFrame;

    public Scene() {
        Entities = new EntityList(this);
    }

    public void Add(Entity entity) => Entities.Add(entity);

    public void Remove(Entity entity) => Entities.Remove(entity);

    protected virtual bool Updates(Entity entity) => true;

    /// <summary>One frame: entities update, then the end-of-frame actions run and additions and removals apply.</summary>
    public virtual void Update() {
        if (!Paused) {
            foreach (Entity entity in Entities.ToArray()) {
                if (entity.Active && entity.Scene == this && Updates(entity))
                    entity.Update();
            }
        }
        Action endOfFrame = OnEndOfFrame;
        OnEndOfFrame = null;
        endOfFrame?.Invoke();
        Entities.UpdateLists();
    }
}

public class EntityList : IEnumerable<Entity> {
    private readonly Scene scene;
    private readonly List<Entity> entities = new List<Entity>();
    private readonly List<Entity> toAdd = new List<Entity>();
    private readonly List<Entity> toRemove = new List<Entity>();

    public EntityList(Scene scene) {
        this.scene = scene;
    }

    public void Add(Entity entity) {
        if (!entities.Contains(entity) && !toAdd.Contains(entity))
            toAdd.Add(entity);
    }

    public void Remove(Entity entity) {
        if (!toRemove.Contains(entity))
            toRemove.Add(entity);
    }

    public void UpdateLists() {
        Entity[] added = toAdd.ToArray();
        toAdd.Clear();
        foreach (Entity entity in added) {
            entities.Add(entity);
            scene.Tracker.EntityAdded(entity);
            entity.Added(scene);
        }
        Entity[] removed = toRemove.ToArray();
        toRemove.Clear();
        foreach (Entity entity in removed) {
            if (entities.Remove(entity)) {
                scene.Tracker.EntityRemoved(entity);
                entity.Removed(scene);
            }
        }
        foreach (Entity entity in added) {
            if (entity.Scene == scene)
                entity.Awake(scene);
        }
    }

    public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();

    public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();

    public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[AttributeUsage(AttributeTargets.Class)]
public class Tracked : Attribute {
    public bool Inherited;

    public Tracked(bool inherited = false) {
        Inherited = inherited;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class TrackedAs : Attribute {
    public Type TrackedAsType;

    public TrackedAs(Type trackedAsType) {
        TrackedAsType = trackedAsType;
    }
}

/// <summary>Entities by tracked type. As in the engine, asking for a type that is not tracked throws.</summary>
public class Tracker {
    private readonly Dictionary<Type, List<Entity>> entities = new Dictionary<Type, List<Entity>>();

    private static IEnumerable<Type> TrackedTypes(Type type) {
        for (Type baseType = type; baseType != null; baseType = baseType.BaseType) {
            Tracked tracked = baseType.GetCustomAttribute<Tracked>(false);
            if (tracked != null && (baseType == type || tracked.Inherited))
                yield return baseType;
        }
        foreach (TrackedAs trackedAs in type.GetCustomAttributes<TrackedAs>(false))
            yield return trackedAs.TrackedAsType;
    }

    private List<Entity> Of(Type type, bool adding = false) {
        if (!entities.TryGetValue(type, out List<Entity> list)) {
            if (!adding && !type.IsDefined(typeof(Tracked), false))
                throw new KeyNotFoundException($"{type.Name} is not a tracked entity type");
            entities[type] = list = new List<Entity>();
        }
        return list;
    }

    public void EntityAdded(Entity entity) {
        foreach (Type type in TrackedTypes(entity.GetType()).Distinct())
            Of(type, true).Add(entity);
    }

    public void EntityRemoved(Entity entity) {
        foreach (Type type in TrackedTypes(entity.GetType()).Distinct())
            Of(type, true).Remove(entity);
    }

    public T GetEntity<T>() where T : Entity => Of(typeof(T)).FirstOrDefault() as T;

    public List<Entity> GetEntities<T>() where T : Entity => Of(typeof(T));
}

public class Entity {
    public Vector2 Position;
    public bool Active = true;
    public bool Visible = true;
    public bool Collidable = true;
    public int Depth;
    public int Tag;
    public Collider Collider;
    public readonly ComponentList Components;

    public Scene Scene { get; private set; }

    public Entity(Vector2 position) {
        Position = position;
        Components = new ComponentList(this);
    }

    public Entity() : this(Vector2.Zero) {
    }

    public float X { get => Position.X; set => Position.X = value; }
    public float Width => Collider?.Width ?? 0f;
    public float Left { get => X + (Collider?.Position.X ?? 0f); set => X = value - (Collider?.Position.X ?? 0f); }
    public float Right => Left + Width;
    public float Top => Position.Y + (Collider?.Position.Y ?? 0f);
    public Vector2 Center => new Vector2(Left + Width / 2f, Top + (Collider?.Height ?? 0f) / 2f);

    public virtual void Added(Scene scene) {
        Scene = scene;
    }

    public virtual void Awake(Scene scene) {
    }

    public virtual void Removed(Scene scene) {
        Scene = null;
    }

    public virtual void SceneEnd(Scene scene) {
    }

    public virtual void Update() {
        Components.Update();
    }

    public virtual void Render() {
    }

    public void Add(Component component) => Components.Add(component);

    public void Remove(Component component) => Components.Remove(component);

    public T Get<T>() where T : Component => Components.Get<T>();

    public void RemoveSelf() => Scene?.Remove(this);

    public void AddTag(int tag) => Tag |= tag;

    public void RemoveTag(int tag) => Tag &= ~tag;

    public T SceneAs<T>() where T : Scene => Scene as T;

    public bool CollideCheck(Entity other) => other != this && other.Collidable && Collider.Overlaps(this, Collider, other, other.Collider);
}

public class Collider {
    public Vector2 Position;
    public float Width;
    public float Height;

    /// <summary>Whether two colliders, each placed at its entity, overlap.</summary>
    public static bool Overlaps(Entity a, Collider colliderA, Entity b, Collider colliderB) {
        if (colliderA == null || colliderB == null)
            return false;
        Vector2 at = a.Position + colliderA.Position, bt = b.Position + colliderB.Position;
        return at.X < bt.X + colliderB.Width && bt.X < at.X + colliderA.Width
            && at.Y < bt.Y + colliderB.Height && bt.Y < at.Y + colliderA.Height;
    }
}

public class Hitbox : Collider {
    public Hitbox(float width, float height, float x = 0f, float y = 0f) {
        Width = width;
        Height = height;
        Position = new Vector2(x, y);
    }
}

public class Component {
    public bool Active = true;
    public bool Visible = true;

    public Entity Entity { get; private set; }

    public virtual void Added(Entity entity) {
        Entity = entity;
    }

    public virtual void Removed(Entity entity) {
        Entity = null;
    }

    public virtual void Update() {
    }

    public void RemoveSelf() => Entity?.Remove(this);
}

public class ComponentList {
    private readonly Entity entity;
    private readonly List<Component> components = new List<Component>();

    public ComponentList(Entity entity) {
        this.entity = entity;
    }

    public void Add(Component component) {
        components.Add(component);
        component.Added(entity);
    }

    public void Remove(Component component) {
        if (component != null && components.Remove(component))
            component.Removed(entity);
    }

    public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    public IEnumerable<T> GetAll<T>() where T : Component => components.OfType<T>().ToList();

    public void Update() {
        foreach (Component component in components.ToArray()) {
            if (component.Active && component.Entity == entity)
                component.Update();
        }
    }

}

/// <summary>Runs an enumerator one step a frame: a number waits that many seconds, an enumerator runs nested.</summary>
public class Coroutine : Component {
    private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
    private readonly bool removeOnComplete;
    private float waitTimer;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) {
        enumerators.Push(functionCall);
        this.removeOnComplete = removeOnComplete;
    }

    public override void Update() {
        if (waitTimer > 0f) {
            waitTimer -= Engine.DeltaTime;
            return;
        }
        IEnumerator now = enumerators.Peek();
        if (now.MoveNext()) {
            if (now.Current is int wait)
                waitTimer = wait;
            else if (now.Current is float seconds)
                waitTimer = seconds;
            else if (now.Current is IEnumerator nested)
                enumerators.Push(nested);
        } else {
            enumerators.Pop();
            if (enumerators.Count == 0) {
                Active = false;
                if (removeOnComplete)
                    RemoveSelf();
            }
        }
    }
}

public class Alarm : Component {
    private float timeLeft;
    private Action onComplete;

    public static Alarm Set(Entity entity, float duration, Action onComplete) {
        Alarm alarm = new Alarm { timeLeft = duration, onComplete = onComplete };
        entity.Add(alarm);
        return alarm;
    }

    public override void Update() {
        timeLeft -= Engine.DeltaTime;
        if (timeLeft <= 0f) {
            RemoveSelf();
            onComplete?.Invoke();
        }
    }
}

public class Tween : Component {
    public enum TweenMode { Persist, Oneshot }

    public TweenMode Mode { get; private set; }
    private float timeLeft;

    /// <summary>Nothing is drawn, so the tween eases nothing: it only runs its time.</summary>
    public static Tween Create(TweenMode mode, Ease.Easer easer, float duration, bool start = false) {
        return new Tween { Mode = mode, timeLeft = duration, Active = start };
    }

    public override void Update() {
        timeLeft -= Engine.DeltaTime;
        if (timeLeft <= 0f) {
            Active = false;
            if (Mode == TweenMode.Oneshot)
                RemoveSelf();
        }
    }
}

public static class Ease {
    public delegate float Easer(float t);

    public static readonly Easer CubeOut = t => 1f - (1f - t) * (1f - t) * (1f - t);
    public static readonly Easer CubeInOut = t => t < 0.5f ? 4f * t * t * t : 1f - 4f * (1f - t) * (1f - t) * (1f - t);
}

public static class Calc {
    public static float Approach(float val, float target, float maxMove) {
        return val <= target ? Math.Min(val + maxMove, target) : Math.Max(val - maxMove, target);
    }

    public static Vector2 Clamp(Vector2 val, float minX, float minY, float maxX, float maxY) {
        return new Vector2(Math.Clamp(val.X, minX, Math.Max(minX, maxX)), Math.Clamp(val.Y, minY, Math.Max(minY, maxY)));
    }

    public static int AttrInt(XmlElement xml, string attributeName, int defaultValue = 0) {
        return xml.HasAttribute(attributeName) ? int.Parse(xml.GetAttribute(attributeName), CultureInfo.InvariantCulture) : defaultValue;
    }
}

public class GraphicsComponent : Component {
    public Vector2 Position;
    public Vector2 Scale = Vector2.One;
    public Color Color = Color.White;
}

/// <summary>A sprite with no frames loaded: playing an animation ends at once.</summary>
public class Sprite : GraphicsComponent {
    public bool Animating { get; private set; }

    public void Play(string id, bool restart = false, bool randomizeFrame = false) => Animating = false;

    public void Render() {
    }
}

public class SpriteBank {
    public Dictionary<string, SpriteData> SpriteData = new Dictionary<string, SpriteData>();

    /// <summary>The art is not here: an unknown sprite gets blank placeholder data.</summary>
    public Sprite Create(string id) {
        // An unknown id gets blank data here, unlike Monocle's SpriteBank.Create, which throws
        // when it has no sprite data for the id.
        if (!SpriteData.ContainsKey(id)) {
            XmlDocument document = new XmlDocument();
            SpriteData[id] = new SpriteData { Sources = { new SpriteDataSource { XML = document.CreateElement(id) } } };
        }
        return new Sprite();
    }
}

public class SpriteData {
    public List<SpriteDataSource> Sources = new List<SpriteDataSource>();
}

public class SpriteDataSource {
    public XmlElement XML;
}

/// <summary>A blank placeholder texture: drawing it draws nothing.</summary>
public class MTexture {
    public void Draw(Vector2 position, Vector2 origin, Color color) {
    }

    public void DrawCentered(Vector2 position, Color color, Vector2 scale, float rotation) {
    }
}

/// <summary>Nothing is drawn, so a wiggle moves nothing.</summary>
public class Wiggler : Component {
    public void Start() {
    }
}

public class SineWave : Component {
    private float counter;

    public float Value => (float)Math.Sin(counter);
    public float ValueOverTwo => (float)Math.Sin(counter / 2f);

    /// <summary>
    /// The frequency is fixed here at one full cycle per second, whereas Monocle's SineWave
    /// advances by a frequency and a rate that can be set.
    /// </summary>
    public override void Update() => counter += Engine.DeltaTime * MathHelper.TwoPi;
}

public class Shaker : Component {
    public Vector2 Value;
}

public class StateMachine : Component {
    private int state;
    public bool Locked;

    public int State {
        get => state;
        set {
            // Only the number is stored in this stub, whereas Monocle's setter also runs the end
            // callback of the old state and the begin callback and coroutine of the new one.
            if (!Locked)
                state = value;
        }
    }
}

public class ParticleType {
    public Color Color;
}

public class ParticleSystem : Entity {
    /// <summary>
    /// Only depth is used here and maxParticles is ignored, whereas Monocle's ParticleSystem
    /// allocates that many particle slots.
    /// </summary>
    public ParticleSystem(int depth, int maxParticles) {
        Depth = depth;
    }
}

public class Camera {
    public Vector2 Position;
}

/// <summary>The renderer is not here: a render target holds nothing.</summary>
public class VirtualRenderTarget {
}

/// <summary>A button that a test or the example presses by setting Pressed for a frame.</summary>
public class VirtualButton {
    public bool Pressed { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public class Command : Attribute {
    public string Name;

    /// <summary>
    /// The help text is dropped in this stub, whereas Monocle keeps it for its help listing.
    /// </summary>
    public Command(string name, string help) {
        Name = name;
    }
}

/// <summary>The console: commands registered by [Command] run by name; Log keeps its lines.</summary>
public class Commands {
    public readonly List<string> Lines = new List<string>();
    private readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);

    public void Log(object obj) => Lines.Add(obj?.ToString() ?? "null");

    /// <summary>
    /// Commands exist here only once Register is called for them, whereas Monocle's console builds
    /// its list by scanning the loaded types for [Command] methods.
    /// </summary>
    public void Register(MethodInfo method) => commands[method.GetCustomAttribute<Command>().Name] = method;

    public void ExecuteCommand(string command, string[] args) {
        if (!commands.TryGetValue(command, out MethodInfo method)) {
            Log($"Command '{command}' not found! Type 'help' for list of commands");
            return;
        }
        ParameterInfo[] parameters = method.GetParameters();
        object[] values = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++) {
            Type type = parameters[i].ParameterType;
            if (i < args.Length)
                values[i] = Convert.ChangeType(args[i], type, CultureInfo.InvariantCulture);
            else
                values[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : (type.IsValueType ? Activator.CreateInstance(type) : null);
        }
        method.Invoke(null, values);
    }
}

}
