// Stand-in for the compiler core of the ahead-of-time compiler: target and code-generation enums.
namespace Burst.Compiler.IL
{
    /// <summary>Floating-point precision requested for generated code.</summary>
    public enum FloatPrecision
    {
        Standard,
        High,
        Medium,
        Low,
    }

    /// <summary>Floating-point mode requested for generated code.</summary>
    public enum FloatMode
    {
        Default,
        Strict,
        Deterministic,
        Fast,
    }

    /// <summary>Operating system a library is built for.</summary>
    public enum TargetPlatform
    {
        Windows,
        macOS,
        Linux,
        iOS,
        Android,
        WebAssembly,
    }

    /// <summary>CPU a library is built for; within one family a later member has more features.</summary>
    public enum TargetCpu
    {
        Auto,
        X86_SSE2,
        X86_SSE4,
        X64_SSE2,
        X64_SSE4,
        AVX,
        AVX2,
        ARMV7A_NEON32,
        ARMV8A_AARCH64,
        WASM32,
    }

    /// <summary>What the compiler dumps while compiling.</summary>
    [System.Flags]
    public enum NativeCompilerDumpFlags
    {
        None = 0,
        IL = 1,
    }

    /// <summary>CPU family tests.</summary>
    public static class TargetCpuExtensions
    {
        /// <summary>True for the 32-bit x86 CPUs.</summary>
        public static bool IsX86(this TargetCpu cpu) => cpu is TargetCpu.X86_SSE2 or TargetCpu.X86_SSE4;

        /// <summary>True for the 64-bit x86 CPUs.</summary>
        public static bool IsX64(this TargetCpu cpu) => cpu is >= TargetCpu.X64_SSE2 and <= TargetCpu.AVX2;

        /// <summary>
        /// True when code that needs <paramref name="cpu"/> can run on <paramref name="target"/>:
        /// Auto or the same CPU, or a CPU of the same family with at least its features.
        /// </summary>
        public static bool IsCompatibleWithCompilationTarget(this TargetCpu cpu, TargetCpu target)
        {
            if (cpu == TargetCpu.Auto || cpu == target)
                return true;
            if (cpu.IsX86())
                return target.IsX86() && target >= cpu;
            return cpu.IsX64() && target.IsX64() && target >= cpu;
        }
    }
}

namespace Burst.Backend
{
    /// <summary>Object file format of the generated code.</summary>
    public enum ObjectFormat
    {
        Elf,
        Coff,
        MachO,
        Wasm,
    }
}
