/*
 * On first entry, plays one of two dialog cutscenes, chosen by whether the saved count of
 * registered intro cars reaches Util.CarCount, and stores that result through
 * Util.SetFoundAllCars. The triggered field stops repeats for this instance. With onlyOnce, a
 * session flag keyed to the entity ID also blocks it for the rest of the session, even after the
 * room reloads.
 */
using Celeste;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.FenriTo;

[CustomEntity("FenriTo/introCarDialogTrigger")]
public class IntroCarDialogTrigger : Trigger
{
    string allCarEntry;
    string normalEntry;
    bool triggered;
    EntityID id;
    bool onlyOnce;
    bool endLevel;
    public IntroCarDialogTrigger(EntityData data, Microsoft.Xna.Framework.Vector2 offset, EntityID entId) : base(data, offset)
    {
        this.normalEntry = data.Attr("normalId");
        this.allCarEntry = data.Attr("allCarId");
        // onlyOnce defaults to true when the attribute is absent.
        this.onlyOnce = data.Bool("onlyOnce", true);
        this.endLevel = data.Bool("endLevel", false);
        this.triggered = false;
        this.id = entId;
    }

    public override void OnEnter(Player player)
    {
        if (!triggered)
        {
            if (Scene is Level level)
            {
                Session session = level.Session;
                // Adding the entity ID gives each placed trigger its own flag.
                string flag = "DonNotLoad" + id.ToString();
                if (!session.GetFlag(flag))
                {
                    triggered = true;
                    if (onlyOnce)
                    {
                        session.SetFlag(flag, true);
                    }
                    // With CarCount 5, five or more registered cars pick allCarEntry, and four
                    // pick normalEntry.
                    if (FenriToModule.AlvetecSaveData.RegisteredIntroCars >= Util.CarCount)
                    {
                        Util.SetFoundAllCars(SaveData.Instance, true);
                        Scene.Add(new DialogCutscene(allCarEntry, player, endLevel));
                    }
                    else
                    {
                        Util.SetFoundAllCars(SaveData.Instance, false);
                        Scene.Add(new DialogCutscene(normalEntry, player, endLevel));
                    }
                }
            }
        }
    }
}
