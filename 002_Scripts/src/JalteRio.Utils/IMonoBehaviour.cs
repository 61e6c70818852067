using UnityEngine;

namespace JalteRio.Utils
{
    /// <summary>Lets an interface reach the MonoBehaviour behind it.</summary>
    public interface IMonoBehaviour
    {
        Transform transform { get; }
        GameObject gameObject { get; }
        bool enabled { get; set; }
    }
}
