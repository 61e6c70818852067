/*
 * A customer pool that exposes itself as a static Instance, which is set after the base pool's
 * Awake and overwritten by whichever pool awakes last.
 */
using JalteRio.ChefKnight.Pool;

namespace JalteRio.ChefKnight.Visuals
{
	public class CustomersPool : MultiPool<Customer>
	{
		public static CustomersPool Instance { get; private set; }

		protected override void Awake()
		{
			base.Awake();
			Instance = this;
		}
    }
}
