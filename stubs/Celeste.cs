// Stand-in for the game Celeste (its areas, sessions, save data, level and player): a plain stand-in that holds the
// members the mod calls, each doing the simplest real thing. The maps are not here: a test or the example fills
// AreaData.Areas with the areas, their modes and their rooms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {

public enum AreaMode { Normal, BSide, CSide }

public enum Facings { Right = 1, Left = -1 }

public static class Tags {
    /// <summary>
    /// Here the tags are fixed int bits; in Celeste they are BitTag objects created when the game
    /// initializes its tags.
    /// </summary>
    public static readonly int HUD = 1 << 1;
    public static readonly int FrozenUpdate = 1 << 2;
}

public struct EntityID {
    public string Level;
    public int ID;

    public EntityID(string level, int id) {
        Level = level;
        ID = id;
    }

    public override string ToString() => Level + ":" + ID;
}

public struct AreaKey {
    public int ID;
    public AreaMode Mode;

    public AreaKey(int id, AreaMode mode = AreaMode.Normal) {
        ID = id;
        Mode = mode;
    }

    public string SID => AreaData.Get(ID)?.SID;
    public string LevelSet => AreaData.Get(ID)?.LevelSet;
    /// <summary>The area's place in its level set.</summary>
    public int ChapterIndex {
        get {
            string levelSet = LevelSet;
            int id = ID;
            return AreaData.Areas.Count(area => area.LevelSet == levelSet && area.ID < id);
        }
    }
}

public static class AreaKeyExt {
    public static string GetLevelSet(this AreaKey area) => area.LevelSet;
}

public class AreaData {
    public static List<AreaData> Areas = new List<AreaData>();

    public int ID;
    public string SID;
    public string Name;
    public ModeProperties[] Mode = new ModeProperties[0];
    public bool Interlude_Safe;
    public bool IsFinal_Safe;
    public bool CanFullClear = true;
    public string CompleteScreenName;
    public string Spike;

    /// <summary>
    /// An SID without a slash gives an empty level set here, while Everest files such an area under
    /// the Celeste level set.
    /// </summary>
    public string LevelSet => SID.Substring(0, Math.Max(0, SID.LastIndexOf('/')));

    public static AreaData Get(AreaKey area) => Get(area.ID);

    public static AreaData Get(int id) => id >= 0 && id < Areas.Count ? Areas[id] : null;

    public bool HasMode(AreaMode mode) => (int)mode < Mode.Length && Mode[(int)mode] != null;

    /// <summary>The maps are registered into Areas beforehand; loading numbers them by their place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Load() {
        for (int i = 0; i < Areas.Count; i++) {
            Areas[i].ID = i;
            foreach (ModeProperties mode in Areas[i].Mode.Where(mode => mode != null)) {
                mode.MapData.Area = new AreaKey(i, (AreaMode)Array.IndexOf(Areas[i].Mode, mode));
                mode.MapData.Load();
            }
        }
    }
}

public class ModeProperties {
    public MapData MapData = new MapData();
    public CheckpointData[] Checkpoints;
}

public class CheckpointData {
    public string Level;
}

public class MapData {
    public AreaKey Area;
    public List<LevelData> Levels = new List<LevelData>();
    public List<EntityData> Goldenberries = new List<EntityData>();
    public List<EntityData> DashlessGoldenberries = new List<EntityData>();
    public int DetectedStrawberries;
    public int DetectedStrawberriesIncludingUntracked;
    public bool DetectedCassette;
    public bool DetectedHeartGem;

    public ModeProperties ModeData => AreaData.Get(Area).Mode[(int)Area.Mode];

    public LevelData Get(string levelName) => Levels.Find(level => level.Name == levelName);

    /// <summary>The map's file is not here: its rooms and counts are filled by whoever registers it; loading links
    /// each entity to its room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load() {
        foreach (LevelData level in Levels)
            level.Entities.Concat(level.Triggers).ToList().ForEach(entity => entity.Level = level);
    }
}

public class LevelData {
    public string Name;
    public Rectangle Bounds;
    public List<EntityData> Entities = new List<EntityData>();
    public List<EntityData> Triggers = new List<EntityData>();
}

public class EntityData {
    public int ID;
    public string Name;
    public LevelData Level;
    public Vector2 Position;
    public Vector2[] Nodes = new Vector2[0];
    public int Width;
    public int Height;
    public Dictionary<string, object> Values = new Dictionary<string, object>();

    private string Value(string key) => Values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

    public string Attr(string key, string defaultValue = "") => Value(key) ?? defaultValue;

    public bool Bool(string key, bool defaultValue = false) => Value(key) is string value ? bool.Parse(value) : defaultValue;

    public int Int(string key, int defaultValue = 0) => Value(key) is string value ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;

    public float Float(string key, float defaultValue = 0f) => Value(key) is string value ? float.Parse(value, CultureInfo.InvariantCulture) : defaultValue;

    public T Enum<T>(string key, T defaultValue = default) where T : struct => Value(key) is string value ? System.Enum.Parse<T>(value, true) : defaultValue;
}

public class Session {
    public AreaKey Area;
    public string Level;
    public HashSet<string> Flags = new HashSet<string>();
    public HashSet<EntityID> Strawberries = new HashSet<EntityID>();
    public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();
    public HashSet<EntityID> Keys = new HashSet<EntityID>();
    public bool Cassette;
    public bool StartedFromBeginning;
    public bool RestartedFromGolden;
    public int Dashes;
    public long Time;

    public Session(AreaKey area) {
        Area = area;
        Level = MapData?.Levels.FirstOrDefault()?.Name;
    }

    public MapData MapData => AreaData.Get(Area)?.Mode.ElementAtOrDefault((int)Area.Mode)?.MapData;

    public LevelData LevelData => MapData.Get(Level);

    public bool FullClear {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Area.Mode == AreaMode.Normal && Cassette && Strawberries.Count >= MapData.DetectedStrawberries;
    }

    public bool GetFlag(string flag) => Flags.Contains(flag);

    public void SetFlag(string flag, bool setTo = true) {
        if (setTo)
            Flags.Add(flag);
        else
            Flags.Remove(flag);
    }
}

public struct Assists {
    public bool MirrorMode;
}

public class AreaModeStats {
    public HashSet<EntityID> Strawberries = new HashSet<EntityID>();
    public HashSet<string> Checkpoints = new HashSet<string>();
    public int TotalStrawberries;
    public bool Completed;
    public bool FullClear;
    public bool HeartGem;
    public long BestFullClearTime;
}

public class AreaStats {
    public string SID;
    public bool Cassette;
    public AreaModeStats[] Modes = { new AreaModeStats(), new AreaModeStats(), new AreaModeStats() };

    public int TotalStrawberries => Modes.Sum(mode => mode.TotalStrawberries);
}

public class SaveData {
    public static SaveData Instance;

    public HashSet<string> Flags = new HashSet<string>();
    public Assists Assists;
    public AreaKey LastArea_Safe;
    public int UnlockedAreas;
    /// <summary>The stats of every area, by area ID.</summary>
    public List<AreaStats> Areas_Safe = new List<AreaStats>();
    public List<LevelSetStats> LevelSets = new List<LevelSetStats>();

    public string LevelSet => LastArea_Safe.LevelSet;

    public bool HasFlag(string flag) => Flags.Contains(flag);

    public void SetFlag(string flag) => Flags.Add(flag);

    public LevelSetStats GetLevelSetStatsFor(string name) => LevelSets.Find(set => set.Name == name);

    /// <summary>Adds the stats of the areas that the save does not hold yet, each in its level set.</summary>
    public void AfterInitialize() {
        foreach (AreaData area in AreaData.Areas.Skip(Areas_Safe.Count)) {
            AreaStats stats = new AreaStats { SID = area.SID };
            Areas_Safe.Add(stats);
            LevelSetStats set = GetLevelSetStatsFor(area.LevelSet);
            if (set == null)
                LevelSets.Add(set = new LevelSetStats { Name = area.LevelSet, AreaOffset = area.ID });
            set.Areas.Add(stats);
        }
    }

    /// <summary>Starts the save; the loader gives each module its save data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Start(SaveData data, int slot) {
        Instance = data;
        data.AfterInitialize();
        Everest.LoadSaveData();
    }

    public void AddStrawberry(AreaKey area, EntityID strawberry, bool golden) {
        AreaModeStats mode = Areas_Safe[area.ID].Modes[(int)area.Mode];
        if (mode.Strawberries.Add(strawberry)) {
            mode.TotalStrawberries++;
            GetLevelSetStatsFor(area.LevelSet).TotalStrawberries++;
        }
    }

    public void RegisterCassette(AreaKey area) => Areas_Safe[area.ID].Cassette = true;

    public void RegisterHeartGem(AreaKey area) => Areas_Safe[area.ID].Modes[(int)area.Mode].HeartGem = true;

    public void SetCheckpoint(AreaKey area, string level) => Areas_Safe[area.ID].Modes[(int)area.Mode].Checkpoints.Add(level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterCompletion(Session session) {
        Areas_Safe[session.Area.ID].Modes[(int)session.Area.Mode].Completed = true;
    }
}

public class LevelLoader : Scene {
    public Level Level;
}

public class FormationBackdrop {
    public bool Display;
    public float Alpha;
}

/// <summary>The renderer is not here: clearing the displacement clears nothing.</summary>
public class DisplacementRenderer {
    public bool Enabled = true;

    public void Clear() {
    }
}

public class Level : Scene {
    public Session Session;
    public Rectangle Bounds;
    public Camera Camera = new Camera();
    public Vector2 CameraOffset;
    public bool Frozen;
    public FormationBackdrop FormationBackdrop = new FormationBackdrop();
    public DisplacementRenderer Displacement = new DisplacementRenderer();

    protected override bool Updates(Entity entity) => !Frozen || (entity.Tag & Tags.FrozenUpdate) != 0;

    public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) => orig_LoadLevel(playerIntro, isFromLoader);

    /// <summary>Builds the session's room: its player, its entities and triggers, then the keys the player carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void orig_LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
        LevelData levelData = Session.LevelData;
        Bounds = levelData.Bounds;
        Vector2 offset = new Vector2(Bounds.Left, Bounds.Top);
        Player player = null;
        // Apart from what the loader's event or custom entities take, only the player, spinners
        // and wind controllers are built here; Celeste's own LoadLevel also builds its vanilla
        // entities, strawberries among them.
        foreach (EntityData entityData in levelData.Entities.Concat(levelData.Triggers)) {
            if (Session.DoNotLoad.Contains(new EntityID(levelData.Name, entityData.ID)))
                continue;
            if (entityData.Name == "player")
                Add(player ??= new Player(offset + entityData.Position));
            else if (Everest.Events.Level.LoadEntity(this, levelData, offset, entityData) || Everest.LoadCustomEntity(entityData, this, levelData, offset))
                continue;
            else if (entityData.Name == "spinner")
                Add(new CrystalStaticSpinner(entityData, offset, entityData.Enum("color", CrystalColor.Blue)));
            else if (entityData.Name == "windController")
                Add(new WindController(entityData.Enum("pattern", WindController.Patterns.None)));
        }
        foreach (EntityID key in Session.Keys)
            Add(new Key(player, key));
    }

    public void UnloadLevel() {
        foreach (Entity entity in Entities)
            entity.RemoveSelf();
    }

    public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn = null) {
        OnEndOfFrame += () => {
            UnloadLevel();
            Session.Level = nextLevel;
            LoadLevel(introType);
        };
    }

    /// <summary>
    /// Only the left edge is enforced here; Celeste also holds the player inside the right and top
    /// edges and handles falling out of the bottom.
    /// </summary>
    public void EnforceBounds(Player player) {
        if (player.Left < Bounds.Left)
            player.Left = Bounds.Left;
    }

    /// <summary>Where the camera would stand with the player at a point: a camera target trigger there takes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetFullCameraTargetAt(Player player, Vector2 at) {
        Vector2 position = player.Position;
        player.Position = at;
        Vector2 target = player.CameraTarget;
        foreach (Entity trigger in Tracker.GetEntities<Trigger>()) {
            if (trigger is CameraTargetTrigger cameraTarget && player.CollideCheck(trigger))
                target = cameraTarget.Target;
        }
        player.Position = position;
        return target;
    }

    /// <summary>
    /// This does nothing here, while in Celeste it ends the level's cutscene state.
    /// </summary>
    public void EndCutscene() {
    }
}

public class Actor : Entity {
    public Actor(Vector2 position) : base(position) {
    }

    /// <summary>
    /// The actor moves in one step here, never meets a solid, never calls onCollide and always
    /// returns false; Celeste moves pixel by pixel, stops at solids and returns true on a hit.
    /// </summary>
    public bool MoveH(float moveH, Action<Vector2> onCollide = null, Solid pusher = null) {
        X += moveH;
        return false;
    }

    /// <summary>
    /// Like MoveH, this never collides in this stub.
    /// </summary>
    public bool MoveV(float moveV, Action<Vector2> onCollide = null, Solid pusher = null) {
        Position.Y += moveV;
        return false;
    }
}

public class Holdable : Component {
    public Player Holder;
    public Collider PickupCollider;

    public bool IsHeld => Holder != null;
}

public class Leader : Component {
    public List<Follower> Followers = new List<Follower>();

    /// <summary>
    /// The position is ignored here, while Celeste keeps it as the point that followers trail
    /// behind.
    /// </summary>
    public Leader(Vector2 position) {
    }

    public void GainFollower(Follower follower) {
        Followers.Add(follower);
        follower.Leader = this;
    }

    public void LoseFollower(Follower follower) {
        if (Followers.Remove(follower)) {
            follower.Leader = null;
            follower.OnLoseLeader?.Invoke();
        }
    }

    public void LoseFollowers() {
        foreach (Follower follower in Followers.ToArray())
            LoseFollower(follower);
    }
}

public class Follower : Component {
    public Leader Leader;
    public Action OnLoseLeader;

    public bool HasLeader => Leader != null;
}

public class PlayerCollider : Component {
    public Action<Player> OnCollide;
    public Collider Collider;

    public PlayerCollider(Action<Player> onCollide, Collider collider = null) {
        OnCollide = onCollide;
        Collider = collider;
    }
}

public class SeekerCollider : Component {
    public Action<Seeker> OnCollide;

    /// <summary>
    /// The collider argument is dropped here, while Celeste keeps it as the collider to check
    /// against seekers.
    /// </summary>
    public SeekerCollider(Action<Seeker> onCollide, Collider collider = null) {
        OnCollide = onCollide;
    }
}

public class DashListener : Component {
    public Action<Vector2> OnDash;
}

public class StaticMover : Component {
    public Platform Platform;
}

public class VertexLight : Component {
    public float Alpha = 1f;
}

public class BloomPoint : Component {
}

[Tracked]
public class Player : Actor {
    public enum IntroTypes { None, Respawn }
    public const int StNormal = 0;
    public const int StDummy = 11;

    public Level level;
    public Leader Leader;
    public StateMachine StateMachine;
    public Holdable Holding;
    public Facings Facing = Facings.Right;
    public int MaxDashes = 1;
    public bool ForceCameraUpdate;

    public Player(Vector2 position) : base(position) {
        Collider = new Hitbox(8f, 11f, -4f, -11f);
        Add(Leader = new Leader(new Vector2(0f, -8f)));
        Add(StateMachine = new StateMachine());
    }

    public Vector2 CameraTarget => Calc.Clamp(Position - new Vector2(160f, 90f), level.Bounds.Left, level.Bounds.Top, level.Bounds.Right - 320, level.Bounds.Bottom - 180);

    public override void Added(Scene scene) {
        base.Added(scene);
        level = scene as Level;
    }

    /// <summary>As the game does each frame: the triggers the player overlaps fire, and so do the player colliders it touches.</summary>
    public override void Update() {
        base.Update();
        foreach (Trigger trigger in Scene.Tracker.GetEntities<Trigger>().ToArray()) {
            if (CollideCheck(trigger)) {
                if (!trigger.Triggered) {
                    trigger.Triggered = true;
                    trigger.OnEnter(this);
                }
                trigger.OnStay(this);
            } else if (trigger.Triggered) {
                trigger.Triggered = false;
                trigger.OnLeave(this);
            }
        }
        foreach (Entity entity in Scene.Entities.ToArray()) {
            foreach (PlayerCollider collider in entity.Components.GetAll<PlayerCollider>()) {
                if (entity.Collidable && Collider.Overlaps(entity, collider.Collider ?? entity.Collider, this, Collider))
                    collider.OnCollide?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// This only lets go of the held item here; Celeste also releases it with a throw speed in the
    /// facing direction.
    /// </summary>
    public void Throw() {
        if (Holding != null) {
            Holding.Holder = null;
            Holding = null;
        }
    }

    /// <summary>No solid stands above a climbing player here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ClimbHopBlockedCheck() => false;
}

[Tracked(true)]
public class Trigger : Entity {
    public enum PositionModes { LeftToRight }

    public bool Triggered;

    public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
        Visible = false;
    }

    public virtual void OnEnter(Player player) {
    }

    public virtual void OnStay(Player player) {
    }

    public virtual void OnLeave(Player player) {
    }

    /// <summary>
    /// The mode is ignored here and the lerp is always left to right; Celeste has several position
    /// modes and switches on them.
    /// </summary>
    public float GetPositionLerp(Player player, PositionModes mode) => MathHelper.Clamp((player.X - Left) / Width, 0f, 1f);
}

public class CameraOffsetTrigger : Trigger {
    private Vector2 cameraOffset;

    public CameraOffsetTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        cameraOffset = new Vector2(data.Float("cameraX"), data.Float("cameraY"));
    }

    public override void OnEnter(Player player) => SceneAs<Level>().CameraOffset = cameraOffset;
}

public class CameraTargetTrigger : Trigger {
    public Vector2 Target;

    public CameraTargetTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        Target = data.Nodes[0] + offset - new Vector2(160f, 90f);
    }
}

public class WindTrigger : Trigger {
    public WindTrigger(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class ChangeRespawnTrigger : Trigger {
    public ChangeRespawnTrigger(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class MiniTextboxTrigger : Trigger {
    public MiniTextboxTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset) {
    }
}

public class WindController : Entity {
    public enum Patterns { None, Left, Right, Up, Down }

    public Patterns pattern;

    public WindController(Patterns pattern) {
        this.pattern = pattern;
    }

    public void SetPattern(Patterns pattern) => this.pattern = pattern;
}

public class Platform : Entity {
    public List<StaticMover> staticMovers = new List<StaticMover>();

    public Platform(Vector2 position) : base(position) {
    }

    /// <summary>Takes the static movers of the entities that touch it.</summary>
    public override void Awake(Scene scene) {
        base.Awake(scene);
        foreach (Entity entity in scene.Entities) {
            foreach (StaticMover mover in entity.Components.GetAll<StaticMover>()) {
                if (mover.Platform == null && Collider.Overlaps(this, Collider, entity, entity.Collider)) {
                    mover.Platform = this;
                    staticMovers.Add(mover);
                }
            }
        }
    }

    public void DestroyStaticMovers() {
        foreach (StaticMover mover in staticMovers)
            mover.Entity?.RemoveSelf();
        staticMovers.Clear();
    }
}

public class Solid : Platform {
    public Solid(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
    }
}

[Tracked(true)]
public class JumpThru : Platform {
    public JumpThru(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, 5f);
    }
}

public class SwitchGate : Solid {
    public SwitchGate(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class LightningBreakerBox : Solid {
    public LightningBreakerBox(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class CrushBlock : Solid {
    public CrushBlock(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class GlassBlock : Solid {
    public GlassBlock(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class ExitBlock : Solid {
    public ExitBlock(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class SwapBlock : Solid {
    public SwapBlock(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class InvisibleBarrier : Solid {
    public InvisibleBarrier(EntityData data, Vector2 offset) : base(data, offset) {
    }
}

public class TempleGate : Solid {
    public enum Types { NearestSwitch, TouchSwitches }

    public Types Type;

    public TempleGate(EntityData data, Vector2 offset) : base(data, offset) {
        Type = data.Enum("type", Types.NearestSwitch);
    }
}

public class CoverupWall : Entity {
    public CoverupWall(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(data.Width, data.Height);
    }
}

public class Switch : Component {
    public bool Activated;
}

[Tracked]
public class TouchSwitch : Entity {
    public Switch Switch;

    public TouchSwitch(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(16f, 16f, -8f, -8f);
        Add(Switch = new Switch());
        Add(new PlayerCollider(player => TurnOn()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TurnOn() => Switch.Activated = true;
}

public class SandwichLava : Entity {
    public bool Waiting;

    public SandwichLava(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public class Lightning : Entity {
    public Lightning(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public class BadelineBoost : Entity {
    public BadelineBoost(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public class FlingBird : Entity {
    public FlingBird(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public class Booster : Entity {
    public Booster(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public class HeartGem : Entity {
    public HeartGem(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public enum CrystalColor { Blue, Rainbow }

public class CrystalStaticSpinner : Entity {
    public CrystalColor color;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CrystalStaticSpinner(EntityData data, Vector2 offset, CrystalColor color) : base(data.Position + offset) {
        this.color = color;
    }
}

public class DustStaticSpinner : Entity {
    public DustStaticSpinner(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public class DustTrackSpinner : Entity {
    public DustTrackSpinner(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

public class DustRotateSpinner : Entity {
    public DustRotateSpinner(EntityData data, Vector2 offset) : base(data.Position + offset) {
    }
}

[Tracked]
public class TheoCrystal : Actor {
    public Holdable Hold;

    public TheoCrystal(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(8f, 10f, -4f, -10f);
        Add(Hold = new Holdable { PickupCollider = new Hitbox(16f, 22f, -8f, -16f) });
    }

    public Level Level => SceneAs<Level>();

    public override void Update() => base.Update();
}

public class Glider : Actor {
    public Holdable Hold;

    public Glider(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Add(Hold = new Holdable());
    }
}

[Tracked]
public class Seeker : Entity {
    public bool dead;
    public int State;

    public Seeker(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Collider = new Hitbox(12f, 8f, -6f, -4f);
    }
}

public class PlayerSeeker : Entity {
    // The members before End keep its place among the type's members (14), which gives End's closure the game's
    // name, <>c__DisplayClass14_0.
    public Vector2 Speed { get; set; }
    public Facings Facing { get; set; }
    public bool Enabled { get; set; }

    public PlayerSeeker(EntityData data, Vector2 offset) : base(data.Position + offset) {
        Facing = Facings.Right;
        Enabled = true;
    }

    public override void Update() {
        base.Update();
        if (Enabled)
            Position += Speed * Engine.DeltaTime;
    }

    /// <summary>At the end of the frame the room is left for "c-00".</summary>
    public void End() {
        Level level = Scene as Level;
        level.OnEndOfFrame += () => {
            level.UnloadLevel();
            level.Session.Level = "c-00";
            level.LoadLevel(Player.IntroTypes.Respawn);
        };
    }
}

public class Key : Entity {
    public EntityID ID;
    public Follower follower;

    public Key(Vector2 position, EntityID id, Vector2[] nodes) : base(position) {
        ID = id;
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(follower = new Follower());
        Add(new PlayerCollider(OnPlayer));
    }

    /// <summary>A key that the player already carries into the room.</summary>
    public Key(Player player, EntityID id) : this(player.Position, id, null) {
        player.Leader.GainFollower(follower);
        Collidable = false;
    }

    private void OnPlayer(Player player) {
        player.Leader.GainFollower(follower);
        Collidable = false;
        Session session = SceneAs<Level>().Session;
        session.DoNotLoad.Add(ID);
        session.Keys.Add(ID);
    }
}

public class Strawberry : Entity {
    public EntityID ID;
    public bool Golden;
    public bool Winged;
    public bool Moon;
    public bool isGhostBerry;
    public bool WaitingOnSeeds;
    public bool ReturnHomeWhenLost = true;
    public bool flyingAway;
    public List<StrawberrySeed> Seeds;
    public Follower Follower;
    public Sprite sprite;
    public Wiggler wiggler;
    public Wiggler rotateWiggler;
    public BloomPoint bloom;
    public VertexLight light;
    private readonly Vector2 start;
    private bool collected;

    public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset) {
        ID = gid;
        start = Position;
        Golden = data.Name == "goldenBerry" || data.Name == "memorialTextController";
        Winged = data.Bool("winged");
        Moon = data.Bool("moon");
        Collider = new Hitbox(14f, 14f, -7f, -7f);
        Add(Follower = new Follower { OnLoseLeader = OnLoseLeader });
        Add(new PlayerCollider(OnPlayer));
        if (Winged)
            Add(new DashListener { OnDash = OnDash });
        Add(sprite = new Sprite());
        Add(wiggler = new Wiggler());
        Add(rotateWiggler = new Wiggler());
        Add(bloom = new BloomPoint());
        Add(light = new VertexLight());
        if (data.Nodes.Length > 0) {
            Seeds = new List<StrawberrySeed>();
            for (int i = 0; i < data.Nodes.Length; i++)
                Seeds.Add(new StrawberrySeed(this, offset + data.Nodes[i], i, isGhostBerry));
        }
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        if (Seeds != null && Seeds.Count > 0) {
            foreach (StrawberrySeed seed in Seeds)
                scene.Add(seed);
            Visible = Collidable = false;
            WaitingOnSeeds = true;
            bloom.Visible = light.Visible = false;
        }
    }

    private void OnPlayer(Player player) {
        if (!Follower.HasLeader && !WaitingOnSeeds)
            player.Leader.GainFollower(Follower);
    }

    private void OnDash(Vector2 dir) {
        if (!flyingAway && !Follower.HasLeader) {
            flyingAway = true;
            Add(new Coroutine(FlyAwayRoutine()));
        }
    }

    private IEnumerator FlyAwayRoutine() {
        yield return 0.5f;
        RemoveSelf();
    }

    private void OnLoseLeader() {
        if (!collected && ReturnHomeWhenLost)
            Alarm.Set(this, 0.15f, () => Position = start);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollect() {
        if (collected)
            return;
        collected = true;
        Session session = SceneAs<Level>().Session;
        session.Strawberries.Add(ID);
        session.DoNotLoad.Add(ID);
        RemoveSelf();
    }
}

[Tracked]
public class StrawberrySeed : Entity {
    public static ParticleType P_Burst = new ParticleType();

    public Strawberry Strawberry;
    public Follower follower;
    public bool finished;
    public bool losing;
    public bool ghost;
    public int index;
    public Sprite sprite;
    public SineWave sine;
    public Shaker shaker;
    public VertexLight light;
    private readonly Vector2 start;

    public StrawberrySeed(Strawberry strawberry, Vector2 position, int index, bool ghost) : base(position) {
        Strawberry = strawberry;
        this.index = index;
        this.ghost = ghost;
        start = position;
        Depth = -100;
        Collider = new Hitbox(12f, 12f, -6f, -6f);
        Add(follower = new Follower { OnLoseLeader = OnLoseLeader });
        Add(new PlayerCollider(OnPlayer));
        Add(new StaticMover());
        Add(sprite = new Sprite());
        Add(sine = new SineWave());
        Add(shaker = new Shaker());
        Add(light = new VertexLight());
    }

    private void OnPlayer(Player player) {
        player.Leader.GainFollower(follower);
        Collidable = false;
        Depth = -1000000;
    }

    private void OnLoseLeader() {
        if (!finished)
            Add(new Coroutine(ReturnRoutine()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ReturnRoutine() {
        yield return 0.3f;
        Position = start;
        Collidable = true;
    }

    public override void Update() => base.Update();

    public void OnAllCollected() {
        finished = true;
        follower.Leader?.LoseFollower(follower);
        Collidable = false;
    }

    /// <summary>
    /// The seed jumps to the center at once here, while Celeste moves it there over the given time.
    /// </summary>
    public void StartSpinAnimation(Vector2 averagePos, Vector2 centerPos, float angleOffset, float time) => Position = centerPos;

    public void StartCombineAnimation(Vector2 centerPos, float time, ParticleSystem particleSystem) => Position = centerPos;
}

public class StrawberryPoints : Entity {
    public StrawberryPoints(Vector2 position, bool ghostberry, int index, bool moonberry) : base(position) {
    }
}

public class Cassette : Entity {
    public class UnlockedBSide : Entity {
        public string text;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Added(Scene scene) {
            base.Added(scene);
            text = ActiveFont.FontSize.AutoNewline(Dialog.Clean("OVERWORLD_REMIX_UNLOCKED"), 900);
        }
    }
}

public abstract class CutsceneEntity : Entity {
    public bool WasSkipped;
    public Level Level;

    /// <summary>
    /// Both arguments are ignored here, while Celeste stores them to decide the fade on skip and
    /// whether the chapter ends afterwards.
    /// </summary>
    public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) {
    }

    /// <summary>
    /// This calls only OnBegin; Celeste first starts the level's cutscene with this entity's skip
    /// handling.
    /// </summary>
    public override void Added(Scene scene) {
        base.Added(scene);
        Level = scene as Level;
        OnBegin(Level);
    }

    public abstract void OnBegin(Level level);

    public abstract void OnEnd(Level level);

    public void EndCutscene(Level level, bool removeSelf = true) {
        OnEnd(level);
        level.EndCutscene();
        if (removeSelf)
            RemoveSelf();
    }

    public IEnumerator CameraTo(Vector2 target, float duration, Ease.Easer ease = null, float delay = 0f) {
        Vector2 from = Level.Camera.Position;
        for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration) {
            Level.Camera.Position = from + (target - from) * (ease?.Invoke(p) ?? p);
            yield return null;
        }
        Level.Camera.Position = target;
    }
}

}
