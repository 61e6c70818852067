// Stand-in for Unity.Mathematics.Random (Unity.Mathematics package): the type exists so that files importing both
// Unity.Mathematics and UnityEngine see the same `Random` name clash as in Unity; no game file calls its members.
namespace Unity.Mathematics
{
    public struct Random
    {
        public uint state;
    }
}
