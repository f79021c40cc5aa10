/*
 * Plays the seed-collection cutscene for a seeker berry. It freezes the level, mutes music and
 * pauses gameplay sound buses, moves the berry onto the seeker taken from the first seed, and
 * spins the seeds around that point while the camera pans there. Once the seeds combine, the berry
 * is told they were collected and the camera travels back. OnEnd restores the level at end of
 * frame, and when the cutscene is skipped it also runs the collection steps itself. EndSfx
 * releases the sound buses and the mute snapshot, and both Removed and SceneEnd call it.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;
using System.Collections;
using Celeste.Mod.Entities;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Celeste.Mod;

namespace Celeste.Mod.FenriTo
{
    public class CSGEN_SeekerBerry : CutsceneEntity
    {

        private SeekerBerry berry;
        private Vector2 cameraStart;

        private ParticleSystem system;
        private FMOD.Studio.EventInstance snapshot;
        private FMOD.Studio.EventInstance sfx;

        /// <summary>
        /// Taken from the first seed; the berry, the seed animations and the camera pan all center
        /// on its position.
        /// </summary>
        private Seeker seeker;

        public CSGEN_SeekerBerry(Strawberry berry) : base(true, false)
        {
            this.berry = berry as SeekerBerry;
        }

        public override void OnBegin(Level level)
        {
            cameraStart = level.Camera.Position;
            // Only the first seed is read, so Seeds must be non-empty here.
            seeker = (berry.Seeds[0] as SeekerBerrySeed).seeker;

            Add(new Coroutine(Cutscene(level)));
        }

        private IEnumerator Cutscene(Level level)
        {
            sfx = Audio.Play(SFX.game_general_seedcomplete_main, Position);
            snapshot = Audio.CreateSnapshot(Snapshots.music_mains_mute);
            Player player = base.Scene.Tracker.GetEntity<Player>();
            if (player != null)
            {
                // Replaces the position saved in OnBegin with the player's camera target, which
                // the camera returns to at the end.
                cameraStart = player.CameraTarget;
            }
            foreach (StrawberrySeed seed in berry.Seeds)
            {
                seed.OnAllCollected();
            }

            // FrozenUpdate keeps the berry updating after level.Frozen is set below.
            berry.AddTag(Tags.FrozenUpdate);
            yield return 0.35f;

            //show everything
            Tag = Tags.FrozenUpdate | Tags.HUD;
            level.Frozen = true;
            level.FormationBackdrop.Display = true;
            level.FormationBackdrop.Alpha = 0.5f;
            level.Displacement.Clear();
            level.Displacement.Enabled = false;
            Audio.BusPaused("bus:/gameplay_sfx/ambience", true);
            Audio.BusPaused("bus:/gameplay_sfx/char", true);
            Audio.BusPaused("bus:/gameplay_sfx/game/general/yes_pause", true);
            Audio.BusPaused("bus:/gameplay_sfx/game/chapters", true);

            yield return 0.1f;

            berry.Depth = -1000;
            berry.Position = seeker.Position;

            system = new ParticleSystem(-2000002, 50);
            system.Tag = Tags.FrozenUpdate;
            level.Add(system);

            // Spreads the seeds evenly around a circle starting at π/2; with 4 seeds the step is
            // π/2, giving angles π/2, 0, -π/2 and -π.
            float increment = (float)Math.PI * 2f / berry.Seeds.Count;
            float at = (float)Math.PI / 2f;
            // from becomes the average seed position, the shared start of every spin.
            Vector2 from = Vector2.Zero;
            foreach (StrawberrySeed seed in berry.Seeds)
            {
                from += seed.Position;
            }
            from /= berry.Seeds.Count;
            foreach (StrawberrySeed seed in berry.Seeds)
            {
                seed.StartSpinAnimation(from, seeker.Position, at, 4f);
                at -= increment;
            }

            // Centers a 320x180 view on the seeker, then clamps it inside the level; a seeker at
            // x=100 in a level starting at x=0 gives -60, clamped to 0.
            Vector2 camTo = seeker.Position - new Vector2(320 / 2, 180 / 2);
            camTo = Calc.Clamp(camTo, level.Bounds.Left, level.Bounds.Top,
                level.Bounds.Right - 320, level.Bounds.Bottom - 180);
            // The 3.5 s pan runs alongside this coroutine, which waits 4 s so the pan and the 4 s
            // spin finish before the seeds combine.
            Add(new Coroutine(CameraTo(camTo, 3.5f, Ease.CubeInOut)));
            yield return 4f;

            Input.Rumble(RumbleStrength.Light, RumbleLength.Long);
            Audio.Play(SFX.game_general_seedcomplete_berry, seeker.Position);
            foreach (StrawberrySeed seed in berry.Seeds)
            {           
                seed.StartCombineAnimation(seeker.Position, 0.6f, system);
            }

            yield return 0.6f;

            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            foreach (StrawberrySeed seed2 in berry.Seeds)
            {
                seed2.RemoveSelf();
            }
            berry.SeekerCollectedSeeds();
            berry.OnSeekerSilent(seeker);

            yield return 0.5f;

            // Return time is the distance divided by 180 units per second, so 270 units takes 1.5
            // s; past 80 units a short pause follows.
            float distToPrev = (level.Camera.Position - cameraStart).Length();

            yield return CameraTo(cameraStart, distToPrev / 180f);

            if (distToPrev > 80)
            {
                yield return 0.25f;
            }


            level.EndCutscene();
            this.OnEnd(level);

            yield break;
        }

        /// <summary>
        /// When skipped, the deferred block also does the seed removal, collection calls and camera
        /// reset that the coroutine never reached.
        /// </summary>
        public override void OnEnd(Level level)
        {
            //hide again
            if (WasSkipped)
            {
                Audio.Stop(sfx, true);
            }
            level.OnEndOfFrame += delegate
            {
                if (WasSkipped)
                {
                    foreach (StrawberrySeed seed in berry.Seeds)
                    {
                        seed.RemoveSelf();
                    }
                    berry.Position = seeker.Position;
                    berry.SeekerCollectedSeeds();
                    berry.OnSeekerSilent(seeker);
                    level.Camera.Position = cameraStart;
                }
                berry.RemoveTag(Tags.FrozenUpdate);
                level.Frozen = false;
                level.FormationBackdrop.Display = false;
                level.Displacement.Enabled = true;
            };
            RemoveSelf();
        }

        /// <summary>
        /// Undoes the bus pauses and releases the mute snapshot, whether the cutscene is removed or
        /// the scene ends first.
        /// </summary>
        void EndSfx()
        {
            Audio.BusPaused("bus:/gameplay_sfx/ambience", false);
            Audio.BusPaused("bus:/gameplay_sfx/char", false);
            Audio.BusPaused("bus:/gameplay_sfx/game/general/yes_pause", false);
            Audio.BusPaused("bus:/gameplay_sfx/game/chapters", false);
            Audio.ReleaseSnapshot(snapshot);
        }

        public override void Removed(Scene scene)
        {
            EndSfx();
            base.Removed(scene);
        }

        public override void SceneEnd(Scene scene)
        {
            EndSfx();
            base.SceneEnd(scene);
        }
    }

}
