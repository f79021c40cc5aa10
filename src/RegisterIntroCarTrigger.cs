/*
 * On the first frame the player is inside, registers this entity ID in save data. It plays a
 * double beep when RegisterIntroCar returns true and a single beep otherwise, then removes itself
 * and records the ID in the session.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo;

[CustomEntity("FenriTo/registerIntroCarTrigger")]
public class RegisterIntroCarTrigger : Trigger {
    EntityID ID;
    public RegisterIntroCarTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset) {
        this.ID = id;
    }

    public override void OnStay(Player player) {
        base.OnStay(player);
        if (FenriToModule.AlvetecSaveData.RegisterIntroCar(ref ID)) {
            Audio.Play("event:/Alvetec/beep_twice", player.Position);
        } else {
            Audio.Play("event:/Alvetec/beep_once", player.Position);
        }
        RemoveSelf();

        Session session = SceneAs<Level>().Session;
        // DoNotLoad keeps this trigger from spawning again on reload, and the prefixed flag marks
        // this car for other code.
        session.DoNotLoad.Add(ID);
        session.SetFlag(Util.IntroCarPrefix + ID.ToString());
    }
}
