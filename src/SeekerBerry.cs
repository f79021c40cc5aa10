/*
 * A strawberry that a Seeker can pick up and carry, and that is collected on the seeker's behalf
 * if the player dashes while it is winged. The constructor saves the strawberry's own dash, touch
 * and lose-leader handlers and puts wrappers in front of them. While a seeker holds the berry,
 * those handlers switch to seeker versions, and they switch back when it is lost. A static IL hook
 * makes a dying seeker drop its followers. Collection records the berry in session and save data,
 * plays the sound and animation, then removes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenriTo;

[RegisterStrawberry(true, false)]
[CustomEntity("FenriTo/seekerBerry")]
public class SeekerBerry : Strawberry {
    private Seeker seeker;
    private Action losePlayerLeader;
    private DashListener dashListener;
    private Action<Vector2> dashPlayer;
    private Action<Player> origOnPlayer;
    private bool seekerCollecting;
    private bool returningHome;
    private bool silentSeeker;
    /// <summary>
    /// Free means no living seeker holds the berry and no seeker collection has started; player
    /// touches and new seekers are ignored otherwise.
    /// </summary>
    public bool Free => (seeker == null || seeker.dead) && !seekerCollecting;
    private static ILHook seekerHook;
    /// <summary>
    /// This shared scratch list lets tweens be removed after the component walk rather than during
    /// it; it is cleared before and after each use.
    /// </summary>
    private static List<Tween> tweenToRemove = new List<Tween>();

    public SeekerBerry(EntityData data, Vector2 offset, EntityID gid) : base(data, offset, gid) {
        seeker = null;
        losePlayerLeader = Follower.OnLoseLeader;
        dashListener = Get<DashListener>();
        if (dashListener != null) {
            dashPlayer = dashListener.OnDash;
            dashListener.OnDash = OnDashPlayer;
        }
        PlayerCollider collider = Get<PlayerCollider>();
        if (collider != null) {
            origOnPlayer = collider.OnCollide;
            collider.OnCollide = NewOnPlayer;
        }
        Add(new SeekerCollider(OnSeeker, null));
        seekerCollecting = false;
        returningHome = false;
        silentSeeker = false;
        // The base seeds are replaced with SeekerBerrySeed ones, one per node, each given its node
        // index.
        if (Seeds != null){
            Seeds.Clear();
            for (int i = 0; i < data.Nodes.Length; i++) {
                Seeds.Add(new SeekerBerrySeed(this, offset + data.Nodes[i], i, isGhostBerry));
            }
        }
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        if (WaitingOnSeeds) return;
        // seekers already touching the berry are handled manually here
        foreach (Seeker seeker in scene.Tracker.GetEntities<Seeker>()) {
            if (seeker.CollideCheck(this)) {
                // Only the first overlapping seeker is taken, and silently, so no touch sound
                // plays when the room wakes.
                OnSeekerSilent(seeker);
                return;
            }
        }
    }

    // on seeker subject to silent seeker setting
    public void OnSeekerSilent(Seeker seeker) {
        bool wasSilent = silentSeeker;
        silentSeeker = true;
        OnSeeker(seeker);
        silentSeeker = wasSilent;
    }

    private void OnSeeker(Seeker seeker) {
        if (Free && !WaitingOnSeeds && !Follower.HasLeader) {
            ClearReturnHome();
            ReturnHomeWhenLost = true;
            this.seeker = seeker;
            Leader leader = seeker.Get<Leader>();
            if (leader == null) {
                leader = new Leader(new Vector2(0, -12));
                seeker.Add(leader);
            }
            Follower.OnLoseLeader = OnLoseSeeker;
            if (!silentSeeker) Audio.Play(isGhostBerry ? "event:/game/general/strawberry_blue_touch" : "event:/game/general/strawberry_touch", Position);
            leader.GainFollower(Follower);
            wiggler.Start();
            Depth = -1000000;
            if (dashListener != null) {
                dashListener.OnDash = OnDashSeeker;
            }
            // A berry that is already flying away when a seeker grabs it has its first Coroutine
            // removed and is collected at once, skipping the laugh.
            if (flyingAway && !seekerCollecting) {
                Remove(Get<Coroutine>());
                Engine.Commands.Log($"Coroutine Count {Components.GetAll<Coroutine>().Count()}");
                StartSeekerCollect(true);
            }
        }
    }

    // lose leader or dies
    private void OnLoseSeeker() {
        seeker = null;
        Follower.OnLoseLeader = losePlayerLeader;
        if (dashListener != null) {
            dashListener.OnDash = OnDashPlayer;
        }
        // Return home starts only once per loss, and never after seeker collection has begun.
        if (!returningHome && !seekerCollecting) {
            returningHome = true;
            losePlayerLeader();
        }
    }

    private void ClearReturnHome() {
        // This acts only while a return home is pending; it cancels it by removing the first Alarm
        // and every one-shot Tween on the berry.
        if (returningHome) {
            returningHome = false;
            Remove(Get<Alarm>());
            tweenToRemove.Clear();
            foreach (Tween tween in Components.GetAll<Tween>()) {
                if (tween.Mode == Tween.TweenMode.Oneshot) tweenToRemove.Add(tween);
            }
            foreach (Tween tween in tweenToRemove) {
                Remove(tween);
            }
            tweenToRemove.Clear();
        }
    }

    // player dash listener
    private void OnDashPlayer(Vector2 dir) {
        ClearReturnHome();
        dashPlayer(dir);
    }

    // seeker dash listener
    private void OnDashSeeker(Vector2 dir) {
        // While a seeker carries a winged berry, a player dash starts seeker collection.
        // flyingAway is then set, so later dashes do nothing.
        if (Winged && !WaitingOnSeeds) {
            if (!flyingAway) {
                StartSeekerCollect(false);
                flyingAway = true;
            }
        }
    }

    private void StartSeekerCollect(bool skipLaugh = false) {
        // GetIndex runs before seekerCollecting is set, so this berry does not count itself.
        Add(new Coroutine(SeekerCollectRoutine(GetIndex(), skipLaugh), true));
        seekerCollecting = true;
    }

    // get strawberry index for sound effect
    private int GetIndex() {
        // Counts the berries on the same seeker that are already collecting. With two ahead of it,
        // this berry gets 2, which is used as the sound's count and passed to StrawberryPoints.
        Leader leader = seeker.Get<Leader>();
        int index = 0;
        foreach (Follower follower in leader.Followers) {
            SeekerBerry berry = follower.Entity as SeekerBerry;
            if (berry != null && berry.seekerCollecting) {
                index++;
            }
        }
        return index;
    }

    private void NewOnPlayer(Player player) {
        if (!Free) return;
        ClearReturnHome(); // if it is possible to get wingified while returning home
        if (origOnPlayer != null) {
            origOnPlayer(player);
        }
    }

    private IEnumerator SeekerCollectRoutine(int collectIndex, bool skipLaugh = false) {
        if (Winged && !skipLaugh) {
            rotateWiggler.Start();
            Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeOut, 0.25f, true);
            Add(tween);
            yield return 0.1f;
            Audio.Play("event:/game/general/strawberry_laugh", Position);
            yield return 0.2f;
        }
        Depth = -2000010;
        // Recorded as collected, in the save and the session, so it counts and does not come back.
        Session session = SceneAs<Level>().Session;
        session.Strawberries.Add(ID);
        session.DoNotLoad.Add(ID);
        SaveData.Instance.AddStrawberry(session.Area, ID, Golden);
        // Moon is checked first, so a moon berry uses 3 even if it is also ghost or golden; a
        // plain berry uses 0.
        int index = 0;
        if (Moon) { index = 3; }
        else if (isGhostBerry) { index = 1; }
        else if (Golden) { index = 2; }
        Audio.Play("event:/game/general/strawberry_get", Position, "colour", index, "count", collectIndex);
        sprite.Play("collect", false, false);
        while (sprite.Animating) {
            yield return null;
        }
        Scene.Add(new StrawberryPoints(Position, isGhostBerry, collectIndex, Moon));
        RemoveSelf();
    }

    public void SeekerCollectedSeeds() {
        WaitingOnSeeds = false;
        Visible = Collidable = true;
        bloom.Visible = light.Visible = true;
    }

    // make the seeker drop its followers right before it is removed on death
    public static void Load() {
        // The target is a non-public instance method of Seeker found by this exact name; Unload
        // disposes the hook.
        seekerHook = new ILHook(typeof(Seeker).GetMethod("<.ctor>b__58_2", BindingFlags.Instance | BindingFlags.NonPublic), SeekerDiedIL);
    }

    public static void Unload() {
        seekerHook.Dispose();
    }

    private static void SeekerDiedIL(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        cursor.Index = 0;
        // Matches a pop followed by ldarg.0 and a call to Entity.RemoveSelf. AfterLabel puts the
        // new code before the pop and moves branch targets onto it, so jumps to the pop also run
        // the injected call. If nothing matches, no code is injected and nothing is logged.
        if (cursor.TryGotoNext(MoveType.AfterLabel, instr => instr.MatchPop() && instr.Next.MatchLdarg0() &&  instr.Next.Next.MatchCall<Entity>("RemoveSelf"))) {
            Logger.Log("FenriToModule", $"Injecting code to apply alvetec seeker berry at {cursor.Index} in IL for {cursor.Method.Name}");
            cursor.Emit(OpCodes.Ldarg_0);
            // ldarg.0 pushes the seeker and the delegate consumes it, so the stack is unchanged
            // for the pop that follows.
            cursor.EmitDelegate<Action<Seeker>>(BeforeSeekerDied);
        }
    }

    public static void BeforeSeekerDied(Seeker seeker) {
        Leader leader = seeker.Get<Leader>();
        // Every follower is dropped, so a held SeekerBerry goes through OnLoseSeeker before the
        // seeker is removed.
        if (leader != null) leader.LoseFollowers();
    }
}
