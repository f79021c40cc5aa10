/*
 * Spawns a key only on a dashless run, and otherwise removes the room's touch switches and switch
 * gates. Awake picks the path: a key already collected this session, or a run that does not
 * qualify, leads to Clean. Zero dashes with a start from the beginning or a golden restart leads
 * to MakeKey. Touching the key sets a session flag, which CollectedKey reads.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.CodeDom;
using System.Linq;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/goldenDashlessKey")]
    [Tracked(false)]
    public class GoldenDashlessKey : Entity
    {
        /// <summary>
        /// Session flag shared by KeyOnPlayer, which sets it, and CollectedKey, which reads it.
        /// </summary>
        private const string CollectedKeyFlag = "AlvetecDashlessKeyCollected";
        private Key key;
        private Session session;
        /// <summary>
        /// Null until MakeKey has run.
        /// </summary>
        public Follower follower => key?.follower;

        public GoldenDashlessKey(EntityData data, Vector2 offset) : base(data.Position + offset)
        {

        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            Level level = scene as Level;
            session = level.Session;
            if (CollectedKey(level.Session))
                Clean(scene);
            else if (level.Session.Dashes == 0 && (level.Session.StartedFromBeginning || level.Session.RestartedFromGolden))
                MakeKey();
            else
                Clean(scene);
        }

        private void MakeKey()
        {
            // The key's ID uses the current room name with index 0.
            key = new Key(Position, new EntityID(session.Level, 0), null);
            PlayerCollider playerCollider = key.Get<PlayerCollider>();
            // Adds a handler alongside the key's existing collision behaviour, so the flag is set
            // on the first touch.
            playerCollider.OnCollide += KeyOnPlayer;
            Scene.Add(key);
        }
        private void KeyOnPlayer(Player player)
        {
            if(!session.GetFlag(CollectedKeyFlag))
            {
                session.SetFlag(CollectedKeyFlag, true);
            }

        }

        private void Clean(Scene scene)
        {
            foreach (TouchSwitch touchSwitch in scene.Tracker.GetEntities<TouchSwitch>())
            {
                touchSwitch.RemoveSelf();
            }
            // Each gate is awakened before DestroyStaticMovers is called, so its attached movers
            // are found and destroyed with it.
            foreach (SwitchGate switchGate in scene.Entities.OfType<SwitchGate>())
            {
                switchGate.Awake(scene);
                switchGate.DestroyStaticMovers();
                switchGate.RemoveSelf();
            }
            RemoveSelf();
        }
        /// <summary>
        /// Static, so other code can test the flag with only a session.
        /// </summary>
        public static bool CollectedKey(Session session)
        {
            return session.GetFlag(CollectedKeyFlag);
        }
    }
}
