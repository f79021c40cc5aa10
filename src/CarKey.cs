/*
 * Spawns a collectible key at this entity's position once the player has every non-golden berry,
 * and records the key's pickup in a session flag. In Awake it either removes itself or creates a
 * standard Key, hooks the key's player collider, and adds the key to the scene. Other code, such
 * as the car key dialog trigger, reads the flag through CollectedKey.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/carKey")]
    public class CarKey : Entity
    {
        private const string CollectedKeyFlag = "AlvetecCarKeyCollected";
        
        private Key key;
        private Session session;

        public CarKey(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            Level level = scene as Level;
            session = level.Session;

            // Once the flag is set the key is not spawned again for the rest of the session, even
            // when the room reloads.
            if (CollectedKey(level.Session))
            {
                Clean();
            }
            else
            {
                if (Util.HasCollectedAllBerryExceptGolden(level.Session))
                    MakeKey();
                else
                    Clean();
            }
        }

        private void MakeKey()
        {
            // The key's identity is the current room name with ID 0.
            key = new Key(Position, new EntityID(session.Level, 0), null);
            PlayerCollider collider = key.Get<PlayerCollider>();
            // Using += adds this handler next to whatever collision handler the Key already has.
            collider.OnCollide += KeyOnPlayer;
            Scene.Add(key);
        }

        private void KeyOnPlayer(Player player)
        {
            // Setting the flag only when unset makes repeated touches harmless.
            if (!session.GetFlag(CollectedKeyFlag))
            {
                session.SetFlag(CollectedKeyFlag, true);
            }
        }

        private void Clean()
        {
            RemoveSelf();
        }

        public static bool CollectedKey(Session session)
        {
            return session.GetFlag(CollectedKeyFlag);
        }
    }
}
