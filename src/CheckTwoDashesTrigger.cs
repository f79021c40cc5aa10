/*
 * Changes the room to fit the player's dash count when the level loads, then removes itself. If
 * the player's maximum dashes are not two, it removes BadelineBoostTeleport entities; if they are
 * two, it removes every CrushBlock.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System.Linq;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/checkTwoDashesTrigger")]
    public class CheckTwoDashesTrigger : Trigger
    {
        public CheckTwoDashesTrigger(EntityData data, Vector2 offset) : base(data, offset){
        }
        
        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            Player player = scene.Tracker.GetEntity<Player>();

            if ( player.MaxDashes != 2)
            {
                foreach (Entity entity in  scene.Entities)
                {
                    // The comparison uses the type name only, so it matches any class with that
                    // short name in any namespace.
                    if (entity.GetType().Name == "BadelineBoostTeleport")
                    {
                        entity.RemoveSelf();
                    }
                }
            }
            else
            {
                // OfType also matches subclasses of CrushBlock.
                foreach (var entity in scene.Entities.OfType<CrushBlock>()) entity.RemoveSelf();
            }
                        
            // Removing the trigger means the check runs only once each time the room loads.
            RemoveSelf();
        }
    }
}
