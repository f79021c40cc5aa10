/*
 * Makes a strawberry seed that seekers pick up instead of the player. Each seed follows the seeker
 * that touched it and drops again while that seeker's State is 6. Once every seed of its
 * strawberry follows the same seeker, it adds a CSGEN_SeekerBerry entity. An IL hook on
 * StrawberrySeed.Update runs this class's own update after the Entity update and then returns, so
 * the rest of the vanilla seed logic is skipped for these seeds.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using FMOD.Studio;
using On.Celeste;
using MonoMod.RuntimeDetour;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenriTo
{
    [Tracked(false)]
    public class SeekerBerrySeed : StrawberrySeed
    {
        public Seeker seeker;
        public SeekerBerrySeed(Strawberry strawberry, Vector2 position, int index, bool ghost) : base(strawberry, position, index, ghost)
        {
            // With the StaticMover and PlayerCollider gone, the seed neither rides solids nor
            // reacts to the player. The added SeekerCollider makes OnSeeker the only way to
            // collect it.
            Remove(Get<StaticMover>());
            Remove(Get<PlayerCollider>());
            Add(new SeekerCollider(OnSeeker));
        }
        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            sprite.Color = ghost ? Color.LightPink : Color.Red;
            P_Burst.Color = sprite.Color;
        }
        private void OnSeeker(Seeker seeker)
        {
            Audio.Play("event:/game/general/seed_touch", Position, "count", index);
            this.seeker = seeker;
            Leader leader = seeker.Get<Leader>();
            // A seeker gets a single Leader, 12 pixels above it, added on its first seed; its
            // later seeds join that same Leader.
            if (leader == null)
            {
                leader = new Leader(new Vector2(0f, -12f));
                seeker.Add(leader);
            }
            leader.GainFollower(follower);
            Collidable = false;
            Depth = -1000000;
            // The berry counts as complete only if every seed, this one included, is led by this
            // seeker. Any seed with no leader or another leader ends the check at once.
            bool all = true;
            foreach (StrawberrySeed item in this.Strawberry.Seeds)
            {
                if (!item.follower.HasLeader || (item.follower.Leader.Entity != seeker))
                {
                    all = false;
                    break;
                }
            }
            if (all)
            {
                Scene.Add(new CSGEN_SeekerBerry(this.Strawberry));
                // Marking every seed finished moves OnUpdate into its light fade-out branch.
                foreach (StrawberrySeed seed in this.Strawberry.Seeds)
                {
                    seed.finished = true;
                }
            }

        }
        private void OnUpdate()
        {
            if (!finished)
            {
                // The leader test comes first, so the seeker field is only read while the seed is
                // following something.
                if (follower.HasLeader && seeker.State == 6)
                {
                    losing = true;
                }
                if (losing)
                {
                    Leader leader = seeker.Get<Leader>();
                    leader.LoseFollower(follower);
                    this.seeker = null;
                    losing = false;
                }
                sprite.Position = new Vector2(sine.Value * 2f, sine.ValueOverTwo * 1f) + shaker.Value;
            }
            else
            {
                // The light fades at 4 per second, so an alpha of 1 reaches 0 in a quarter second.
                light.Alpha = Calc.Approach(light.Alpha, 0f, Engine.DeltaTime * 4f);

            }
            
        }

        public static void Load()
        {
            IL.Celeste.StrawberrySeed.Update += SeekerBerryUpdateIL;
        }

        public static void Unload()
        {
            IL.Celeste.StrawberrySeed.Update -= SeekerBerryUpdateIL;
        }

        private static void SeekerBerryUpdateIL(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            cursor.Index = 0;
            ILLabel label = null;
            if (cursor.TryGotoNext(MoveType.After,
                instr => instr.MatchCall<Entity>("Update"))) // find the base.Update() call in StrawberrySeed.Update
            {
                // The label marks the vanilla code after base.Update, and the emitted code goes
                // before it. A false result from SeekerBerryUpdate branches to that label, and a
                // true result reaches the ret.
                label = cursor.MarkLabel();
                cursor.MoveBeforeLabels();
                Logger.Log("FenriToModule", $"Injecting code to apply alvetec seeker berry seed update at {cursor.Index} in IL for {cursor.Method.Name}");
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<StrawberrySeed, bool>>(SeekerBerryUpdate);
                cursor.Emit(OpCodes.Brfalse, label);
                cursor.Emit(OpCodes.Ret);
            }

        }

        private static bool SeekerBerryUpdate(StrawberrySeed seed)
        {
            // Only a SeekerBerrySeed returns true and skips the rest of the update; every other
            // seed runs the vanilla code unchanged.
            if (seed is SeekerBerrySeed s)
            {
                s.OnUpdate();
                return true;
            }
            return false;
        }
    }
}
