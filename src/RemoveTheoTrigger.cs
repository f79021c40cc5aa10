/*
 * Clears or moves entities once, when the scene wakes, and then removes itself, so the trigger
 * area never reacts to the player. When TheoManager.Is5BEasyMode() returns true, every entity is
 * tested against a chain of type and room-name checks. Otherwise only some CoverupWall entities
 * and one JumpThru in rooms "c-13" and "c-10" are removed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenriTo;


[CustomEntity("FenriTo/removeTheoTrigger")]
public class RemoveTheoTrigger : Trigger {
    private bool keepBarrier;
    public RemoveTheoTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        keepBarrier = data.Bool("keepBarrier", false);
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        if (TheoManager.Is5BEasyMode()) {
            FieldInfo infoCache = null;
            string level = (scene as Level).Session.Level;
            foreach (Entity entity in scene.Entities) {
                // Because && binds tighter than ||, barriers are removed only when keepBarrier is
                // false. The chain is else-if, so each entity takes only its first matching
                // branch.
                if (entity is TheoCrystal or MiniTextboxTrigger || entity is InvisibleBarrier && !keepBarrier) { entity.RemoveSelf(); }
                else if (entity.GetType().Name == "TempleGateReversed") {
                    // The gate is matched by type name, and its non-public "type" field is read by
                    // reflection; the FieldInfo is fetched once and reused for later gates. If the
                    // field is missing, no gate is removed.
                    if (infoCache == null) infoCache = entity.GetType().GetField("type", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (infoCache != null && (int)infoCache.GetValue(entity) == 2) entity.RemoveSelf();
                    else if (infoCache != null && (int)infoCache.GetValue(entity) == 0 && level is "a-01" or "a-00" or "st") entity.RemoveSelf();
                } else if (entity is HeartGem heart) {
                    // This branch is not tied to a room, so every HeartGem in easy mode is shifted
                    // 152 right and 32 down.
                    heart.Position += new Vector2(152, 32);
                } else if (level == "c-13") {
                    if (entity is TouchSwitch) entity.RemoveSelf();
                    else if (entity is TempleGate gate && gate.Type == TempleGate.Types.TouchSwitches) entity.RemoveSelf();
                } else if (level == "c-10") {
                    if (entity is TouchSwitch) entity.RemoveSelf();
                    else if (entity is TempleGate gate && gate.Type == TempleGate.Types.TouchSwitches) entity.RemoveSelf();
                    else if (entity is CoverupWall wall && wall.Width == 40) entity.RemoveSelf();
                    else if (entity is ExitBlock) entity.RemoveSelf();
                    else if (entity is SwapBlock) entity.RemoveSelf();
                } else if (level == "st") {
                    if (entity is Booster booster) {
                        // Only boosters left of the room's right edge move 168 to the left.
                        if (booster.X < (scene as Level).Bounds.Right) booster.Position.X -= 168;
                    } else if (entity is CrystalStaticSpinner) entity.RemoveSelf();
                    else if (entity is Entities.DialogCutsceneTrigger) entity.RemoveSelf();
                }
            }
        } else {
            string level = (scene as Level).Session.Level;
            if (level == "c-13") {
                CoverupWall wall = scene.Entities.FindFirst<CoverupWall>();
                if (wall != null) wall.RemoveSelf();
            } else if (level == "c-10") {
                List<CoverupWall> walls = scene.Entities.FindAll<CoverupWall>();
                foreach (CoverupWall wall in walls) {
                    if (wall.Width == 120) wall.RemoveSelf();
                }
                JumpThru jumpthru = scene.Tracker.GetEntity<JumpThru>();
                if (jumpthru != null) jumpthru.RemoveSelf();
            }
        }
        RemoveSelf();
    }
}
