// Job structs for the front end's job mode. Each has the four _Gen methods that the job runtime's
// code generator adds, with the default bodies that the patcher replaces.
using Unity.Burst;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using MarshalDelegate = Unity.Jobs.LowLevel.Unsafe.JobsUtility.ManagedJobMarshalDelegate;

namespace ExampleJobs
{
    /// <summary>
    /// A second interface with the producer of <see cref="IJob"/>: a job implementing it is found
    /// through both interfaces, with the same Execute and link name.
    /// </summary>
    [JobProducerType(typeof(IJobExtensions.JobStruct<>))]
    public interface IJobAlias : IJob
    {
    }

    /// <summary>Plain fields only: needs no marshalling.</summary>
    [BurstCompile]
    public struct SumJob : IJobAlias
    {
        /// <summary>Input.</summary>
        public int Count;
        /// <summary>Input.</summary>
        public float Scale;
        /// <summary>Output.</summary>
        public double Total;

        /// <summary>Runs the job.</summary>
        public void Execute() { Total = Count * Scale; }
        /// <summary>Generated.</summary>
        public JobsUtility.ManagedJobExecuteDelegate GetExecuteMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public int GetUnmanagedJobSize_Gen() { return -1; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalToBurstMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalFromBurstMethod_Gen() { return null; }
    }

    /// <summary>A nested struct with a bool.</summary>
    public struct Settings
    {
        /// <summary>Lowered to a byte when marshalled.</summary>
        public bool Enabled;
        /// <summary>Copied as is.</summary>
        public float Step;
    }

    /// <summary>A bool field and a nested struct field: marshalled.</summary>
    [BurstCompile]
    public struct FlagJob : IJob
    {
        /// <summary>Output.</summary>
        public float Value;
        /// <summary>Input.</summary>
        public bool Invert;
        /// <summary>Input.</summary>
        public Settings Settings;

        /// <summary>Runs the job.</summary>
        public void Execute() { Value += Settings.Enabled != Invert ? Settings.Step : 0; }
        /// <summary>Generated.</summary>
        public JobsUtility.ManagedJobExecuteDelegate GetExecuteMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public int GetUnmanagedJobSize_Gen() { return -1; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalToBurstMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalFromBurstMethod_Gen() { return null; }
    }

    /// <summary>Generic and marshalled: its _Gen methods get one branch per type argument.</summary>
    [BurstCompile]
    public struct GenericJob<T> : IJob where T : struct
    {
        /// <summary>Input.</summary>
        public T Value;
        /// <summary>Output.</summary>
        public bool Done;

        /// <summary>Runs the job.</summary>
        public void Execute() { Done = true; }
        /// <summary>Generated.</summary>
        public JobsUtility.ManagedJobExecuteDelegate GetExecuteMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public int GetUnmanagedJobSize_Gen() { return -1; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalToBurstMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalFromBurstMethod_Gen() { return null; }
    }

    /// <summary>Not marked for compilation: yields no method.</summary>
    public struct ManagedJob : IJob
    {
        /// <summary>Output.</summary>
        public int Count;

        /// <summary>Runs the job.</summary>
        public void Execute() { Count++; }
        /// <summary>Generated.</summary>
        public JobsUtility.ManagedJobExecuteDelegate GetExecuteMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public int GetUnmanagedJobSize_Gen() { return -1; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalToBurstMethod_Gen() { return null; }
        /// <summary>Generated.</summary>
        public MarshalDelegate GetMarshalFromBurstMethod_Gen() { return null; }
    }

    /// <summary>Runs each job once; its uses of <see cref="GenericJob{T}"/> are the instances the scan finds.</summary>
    public static class Runner
    {
        /// <summary>Runs all jobs.</summary>
        public static void RunAll()
        {
            new SumJob().Execute();
            new FlagJob().Execute();
            new GenericJob<int>().Execute();
            new GenericJob<double>().Execute();
            new GenericJob<byte>().Execute();
            new ManagedJob().Execute();
        }
    }
}
