using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.FenriTo
{
    /// <summary>
    /// A touch switch that also sets the session flag named by its "flag" attribute when it turns on.
    /// TouchSwitch.TurnOn is not virtual, so the flag is set from a hook on it.
    /// </summary>
    [CustomEntity("FenriTo/flagSwitch")]
    [TrackedAs(typeof(TouchSwitch))]
    public class FlagSwitch : TouchSwitch
    {
        private string flag;

        public FlagSwitch(EntityData data, Vector2 offset) : base(data, offset)
        {
            flag = data.Attr("flag", "");
        }

        public static void Load()
        {
            On.Celeste.TouchSwitch.TurnOn += FlagSwitchTurnOn;
        }

        public static void Unload()
        {
            On.Celeste.TouchSwitch.TurnOn -= FlagSwitchTurnOn;
        }

        private static void FlagSwitchTurnOn(On.Celeste.TouchSwitch.orig_TurnOn orig, TouchSwitch self)
        {
            orig(self);
            if (self is FlagSwitch flagSwitch)
                flagSwitch.SceneAs<Level>().Session.SetFlag(flagSwitch.flag, true);
        }
    }
}
