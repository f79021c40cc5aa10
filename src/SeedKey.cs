/*
 * Spawns one seed per map node and, once the seeds are gathered, a Key at the entity's position.
 * Two session flags built from the entity ID remember that progress across reloads. Awake picks
 * the stage from those flags, and Update switches the room's wind while the player carries any
 * seed. A Player.ClimbHopBlockedCheck hook reports climb hops as blocked while a seed follows;
 * Load and Unload add and remove that hook as a pair.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using MonoMod.RuntimeDetour;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.FenriTo;


[CustomEntity("FenriTo/seedKey")]
public class SeedKey : Entity {
    public const string SeedFlagPrefix     = "AlvetecSeedKey_";
    public const string CollectedFlagPrefix= "AlvetecCollectSeedKey_";

    public EntityID ID;
    public List<SeedKeySeed> Seeds;
    private Key key = null;
    private Session session = null;
    /// <summary>
    /// Node positions lack the room offset, so it is kept and added when each seed is placed.
    /// </summary>
    private Vector2[] nodes;
    private Vector2 offset;
    private WindController.Patterns origPattern;
    private WindController.Patterns targetPattern;
    private bool windTriggered;
    private WindController wind;

    public string SeedFlag => SeedFlagPrefix + ID.ToString();
    public string CollectedFlag => CollectedFlagPrefix + ID.ToString();

    public SeedKey(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset) {
        ID = gid;
        Depth = -100;
        nodes = data.Nodes;
        this.offset = offset;
        // This wind pattern applies while a seed is carried; it is None when the map gives no
        // value.
        targetPattern = data.Enum<WindController.Patterns>("pattern", WindController.Patterns.None);
        windTriggered = false;
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        session = (scene as Level).Session;
        wind = Scene.Entities.FindFirst<WindController>();
        if (session.GetFlag(CollectedFlag)) {
            RemoveSelf();
        } else if (!session.GetFlag(SeedFlag) && nodes != null && nodes.Length > 0) {
            Seeds = new List<SeedKeySeed>();
            for (int i = 0; i < nodes.Length; i++) {
              SeedKeySeed seed = new SeedKeySeed(this, offset + nodes[i], i);
              Seeds.Add(seed);
              scene.Add(seed);
            }
        } else {
            MakeKey();
        }
    }

    public override void Update() {
        base.Update();
        Player player = Scene.Tracker.GetEntity<Player>();
        if (player != null) {
            foreach (Follower follower in player.Leader.Followers) {
                // Any SeedKeySeed counts, not only this entity's seeds. With no player or no seed,
                // ResetWind runs each frame and does nothing unless the wind was changed.
                if (follower.Entity is SeedKeySeed) {
                    SetWind();
                    return;
                }
            }
        }
        ResetWind();
    }

    private void MakeKey() {
        key = new Key(Position, ID, null);
        PlayerCollider collider = key.Get<PlayerCollider>();
        // The key keeps its own collision handling; this extra handler only records the pickup and
        // removes this entity.
        collider.OnCollide += KeyOnPlayer;
        Scene.Add(key);
    }

    private void KeyOnPlayer(Player player) {
        if (!session.GetFlag(CollectedFlag)) {
            session.SetFlag(CollectedFlag, true);
            RemoveSelf();
        }
    }

    public void CollectedSeeds() {
        session.SetFlag(SeedFlag, true);
        MakeKey();
        ResetWind();
    }

    public void SetWind() {
        // The guard keeps origPattern from being overwritten by the target pattern on later
        // frames. A room without a wind controller has no wind to change.
        if (windTriggered || wind == null) return;
        origPattern = wind.pattern;
        wind.SetPattern(targetPattern);
        windTriggered = true;
    }

    public void ResetWind() {
        // windTriggered is set only after SetWind has found a controller, so wind is non-null
        // here.
        if (!windTriggered) return;
        wind.SetPattern(origPattern);
        windTriggered = false;
    }

    public static void Load() {
        On.Celeste.Player.ClimbHopBlockedCheck += SeedKeyClimbCheck;
    }

    public static void Unload() {
        On.Celeste.Player.ClimbHopBlockedCheck -= SeedKeyClimbCheck;
    }

    private static bool SeedKeyClimbCheck(On.Celeste.Player.orig_ClimbHopBlockedCheck orig, Player self) {
        bool result = orig(self);
        if (result) return result;
        foreach (Follower follower in self.Leader.Followers) {
            if (follower.Entity is SeedKeySeed) {
                return true;
            }
        }
        return result;
    }
}
