// Stand-in for the compiler core of the ahead-of-time compiler: the options it reads.
using Burst.Backend;

namespace Burst.Compiler.IL.Aot
{
    /// <summary>Options the compiler core reads; front ends derive from it.</summary>
    public class AotCompilerOptions
    {
        /// <summary>Target operating system.</summary>
        public TargetPlatform Platform { get; set; } = TargetPlatform.Linux;

        /// <summary>The one CPU a compilation is for.</summary>
        public TargetCpu Target { get; set; } = TargetCpu.Auto;

        /// <summary>Object format, see <see cref="UpdateObjectFormatFromPlatform"/>.</summary>
        public ObjectFormat ObjectFormat { get; set; }

        /// <summary>Floating-point precision.</summary>
        public FloatPrecision FloatPrecision { get; set; }

        /// <summary>Floating-point mode.</summary>
        public FloatMode FloatMode { get; set; }

        /// <summary>Native optimisation level.</summary>
        public int NativeOptimizationLevel { get; set; }

        /// <summary>Whether the code is for a just-in-time use.</summary>
        public bool IsForJit { get; set; }

        /// <summary>Whether debug information is wanted.</summary>
        public bool EnableDebugMode { get; set; }

        /// <summary>What to dump while compiling.</summary>
        public NativeCompilerDumpFlags DumpFlags { get; set; }

        /// <summary>Library path without extension.</summary>
        public string OutputPath { get; set; } = "lib_burst_generated";

        /// <summary>A shallow copy.</summary>
        public virtual AotCompilerOptions Clone() => (AotCompilerOptions)MemberwiseClone();

        /// <summary>Sets <see cref="ObjectFormat"/> from <see cref="Platform"/>.</summary>
        public void UpdateObjectFormatFromPlatform()
        {
            ObjectFormat = Platform switch
            {
                TargetPlatform.Windows => ObjectFormat.Coff,
                TargetPlatform.macOS or TargetPlatform.iOS => ObjectFormat.MachO,
                TargetPlatform.WebAssembly => ObjectFormat.Wasm,
                _ => ObjectFormat.Elf,
            };
        }

        /// <summary>The output path plus the suffix plus the platform's library extension.</summary>
        public string GetObjectOutputPath(string nameSuffix)
        {
            var extension = Platform switch
            {
                TargetPlatform.Windows => ".dll",
                TargetPlatform.macOS or TargetPlatform.iOS => ".dylib",
                TargetPlatform.WebAssembly => ".wasm",
                _ => ".so",
            };
            return OutputPath + nameSuffix + extension;
        }
    }
}
