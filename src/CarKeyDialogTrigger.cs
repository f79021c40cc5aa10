/*
 * Shows one of two dialog cutscenes the first time the player enters the trigger, depending on
 * whether the car key is being carried. The car key version plays only when a Key is following the
 * player and the CarKey session flag is set; otherwise the normal entry plays. Either way the
 * outcome is passed to Util.SetFoundCarKey in the save data. The triggered field stops repeats for
 * this instance, and with onlyOnce a session flag built from the entity ID blocks it for the rest
 * of the session.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Linq;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/carKeyDialogTrigger")]
    public class CarKeyDialogTrigger : Trigger
    {
        private string carKeyEntry;
        private string normalEntry;

        private bool triggered;
        private EntityID id;
        private bool onlyOnce;
        private bool endLevel;

        public CarKeyDialogTrigger(EntityData data, Vector2 offset, EntityID entId)
            : base(data, offset)
        {
            normalEntry = data.Attr("normalId", "");
            carKeyEntry = data.Attr("carKeyId", "");
            // onlyOnce defaults to true, so the dialog normally plays once per session.
            onlyOnce = data.Bool("onlyOnce", true);
            endLevel = data.Bool("endLevel", false);

            triggered = false;
            id = entId;
        }

        public override void OnEnter(Player player)
        {
            if (!triggered)
            {
                Session session = (base.Scene as Level).Session;
                // The flag name includes the entity ID, so each trigger placed in the map has its
                // own flag.
                String key = "DonNotLoad" + id.ToString();
                
                if (!session.GetFlag(key))
                {
                    // Set even when onlyOnce is false, so this instance fires only once until it
                    // is reloaded.
                    triggered = true;
                    if (onlyOnce)
                    {
                        session.SetFlag(key, true);
                    }

                    // Both checks are needed: any Key follower counts, but only the car key sets
                    // the session flag.
                    if (player.Leader.Followers.Any((Follower follower) => follower.Entity is Key) && CarKey.CollectedKey(session))
                    {
                        Util.SetFoundCarKey(SaveData.Instance, true);
                        // endLevel is passed through to the cutscene.
                        base.Scene.Add(new DialogCutscene(carKeyEntry, player, endLevel));
                    }
                    else
                    {
                        Util.SetFoundCarKey(SaveData.Instance, false);
                        base.Scene.Add(new DialogCutscene(normalEntry, player, endLevel));
                    }
                }
            }
        }
    }
}
