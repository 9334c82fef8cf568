// Stand-in for Unity.Jobs' JobHandle and Unity.Burst's BurstCompile: jobs here run at once on the calling
// thread (see Unity.Entities.JobForEachExtensions), so every handle is complete.
using System;

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete() { }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
    }
}

namespace Unity.Burst
{
    /// <summary>Marks a job for the Burst compiler; the stand-in compiles nothing.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute { }
}
