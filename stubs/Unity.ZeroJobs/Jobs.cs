// Stand-in for the job runtime that job code compiles against: only the types the front end's job
// mode looks up (the job producer of IJob, the delegates it builds, and the attributes it reads).
using System;
using Unity.Jobs.LowLevel.Unsafe;

namespace Unity.Jobs
{
    /// <summary>Marks a static method that native code calls back.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
    }

    /// <summary>A job run once; its producer is <see cref="IJobExtensions.JobStruct{T}"/>.</summary>
    [JobProducerType(typeof(IJobExtensions.JobStruct<>))]
    public interface IJob
    {
        /// <summary>Runs the job.</summary>
        void Execute();
    }

    /// <summary>Holds the producer of <see cref="IJob"/>.</summary>
    public static class IJobExtensions
    {
        /// <summary>The producer: wraps the job data and runs it.</summary>
        public struct JobStruct<T> where T : struct, IJob
        {
            /// <summary>The job itself.</summary>
            public T JobData;

            /// <summary>Entry point that the runtime calls for each job.</summary>
            public static void Execute(ref JobStruct<T> jobStruct, IntPtr additionalPtr, IntPtr bufferRangePatchData, ref JobRanges ranges, int jobIndex)
            {
                jobStruct.JobData.Execute();
            }
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    /// <summary>Names the producer type whose Execute runs the jobs of an interface.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class JobProducerTypeAttribute : Attribute
    {
        /// <summary>Creates the attribute for an (open generic) producer type.</summary>
        public JobProducerTypeAttribute(Type producerType)
        {
            ProducerType = producerType;
        }

        /// <summary>The producer type.</summary>
        public Type ProducerType { get; }
    }

    /// <summary>The ranges a job's Execute works on.</summary>
    public struct JobRanges
    {
    }

    /// <summary>Delegate types for the methods that run and copy jobs.</summary>
    public static class JobsUtility
    {
        /// <summary>Runs a job from its producer's data.</summary>
        public delegate void ManagedJobExecuteDelegate(IntPtr jobData, IntPtr additionalPtr, IntPtr bufferRangePatchData, ref JobRanges ranges, int jobIndex);

        /// <summary>Copies a job to or from its native layout.</summary>
        public unsafe delegate void ManagedJobMarshalDelegate(void* dst, void* src);
    }
}
