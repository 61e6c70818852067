/*
 * Lets interfaces reach a component's transform and enabled flag.
 */
using UnityEngine;

namespace JalteRio.Utils
{
    public interface IMonoBehaviour
    {
        Transform transform { get; }
        bool enabled { get; set; }
    }
}
