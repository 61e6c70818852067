// Stand-in for UnityEngine.LayerMask (Unity engine): a 32-bit layer bit mask, set from an int and read through value.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int intVal) => new() { m_Mask = intVal };
    }
}
