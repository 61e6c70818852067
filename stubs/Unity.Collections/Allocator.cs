// Stand-in for Unity.Collections.Allocator and WriteOnlyAttribute (Unity.Collections package): allocator labels (managed memory here) and the job-field marker.
using System;

namespace Unity.Collections
{
    public enum Allocator { Persistent = 4 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }
}
