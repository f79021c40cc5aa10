/*
 * Camera offset trigger that does nothing on entry unless something sets the public Working flag
 * to true; the constructor leaves it false.
 */
using Microsoft.Xna.Framework;
using MMHOOK_Celeste = On.Celeste;
using Celeste.Mod.Entities;
using Celeste.Mod;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/alvetecCameraOffsetTrigger")]
    public class AlvetecCameraOffsetTrigger : CameraOffsetTrigger
    {
        public bool Working;
        public AlvetecCameraOffsetTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            Working = false;
        }

        public override void OnEnter(Player player)
        {
            if (Working) base.OnEnter(player);
        }
    }
}
