// Stand-in for Unity.Jobs.JobHandle (Unity jobs system): jobs here run to completion when scheduled, so a handle is always complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
    }
}
