// Stand-in for Unity.Burst.BurstCompileAttribute (Burst compiler): a marker; code runs as plain C# here.
using System;

namespace Unity.Burst
{
    /// <summary>
    /// Takes no options here, unlike Burst's attribute, which has FloatMode and
    /// CompileSynchronously.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute { }
}
