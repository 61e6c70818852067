/*
 * Shared pool of VFX objects, registered as the static Instance after base initialization in
 * Awake.
 */
using JalteRio.ChefKnight.Pool;

namespace JalteRio.ChefKnight.Visuals
{
    public class VFXPool : MultiPool<VFX>
    {
        public static VFXPool Instance{ get; private set; }
        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }
    }
}
