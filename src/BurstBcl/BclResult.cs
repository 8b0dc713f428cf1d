using System;
using System.Collections.Generic;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;

namespace Burst.Bcl
{
    /// <summary>How compiled methods are split into libraries.</summary>
    public enum BclOutputMode
    {
        /// <summary>All methods in one library.</summary>
        SingleLibrary,

        /// <summary>One library per link name, its name suffixed with "_" and the link name.</summary>
        LibraryPerJob,
    }

    /// <summary>Result of a compile-and-link run: one entry per library.</summary>
    public class BclResult
    {
        /// <summary>Creates an empty result for a run that used the given number of threads.</summary>
        public BclResult(int threadCount)
        {
            ThreadCount = threadCount;
            LibraryResults = new List<BclLibraryResult>();
        }

        /// <summary>Library threads plus their compiler threads.</summary>
        public int ThreadCount { get; }

        /// <summary>The libraries, in the order they completed.</summary>
        public List<BclLibraryResult> LibraryResults { get; }
    }

    /// <summary>One linked (or cached) library.</summary>
    public class BclLibraryResult
    {
        /// <summary>Creates the result of one library request.</summary>
        public BclLibraryResult(BclApp.LibraryCompilationRequest request, List<AotLinkOutput> outputs, TimeSpan backendTime, TimeSpan linkTime, TimeSpan totalTime, bool fromCache, NativeCompilerTimings timings)
        {
            Request = request;
            Outputs = outputs;
            BackendTime = backendTime;
            LinkTime = linkTime;
            TotalTime = totalTime;
            FromCache = fromCache;
            Timings = timings;
        }

        /// <summary>The request this library was made for.</summary>
        public BclApp.LibraryCompilationRequest Request { get; }

        /// <summary>Files written for the library.</summary>
        public List<AotLinkOutput> Outputs { get; }

        /// <summary>Time until all methods were compiled.</summary>
        public TimeSpan BackendTime { get; }

        /// <summary>Time spent linking.</summary>
        public TimeSpan LinkTime { get; }

        /// <summary>Whole time for the library.</summary>
        public TimeSpan TotalTime { get; }

        /// <summary>True when the outputs were copied from the cache instead of linked.</summary>
        public bool FromCache { get; }

        /// <summary>Summed compiler timings, when timings are logged and the library was linked.</summary>
        public NativeCompilerTimings Timings { get; }
    }
}
