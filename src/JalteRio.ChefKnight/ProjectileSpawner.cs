/*
 * A projectile pool whose most recently awakened instance becomes the static Instance.
 */
using JalteRio.ChefKnight.Pool;

namespace JalteRio.ChefKnight
{
    public class ProjectileSpawner : MultiPool<Projectile>
    {
        public static ProjectileSpawner Instance { get; private set; }

        protected override void Awake()
        {
            base.Awake();

            Instance = this;
        }
    }
}
