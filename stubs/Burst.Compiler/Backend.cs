// Stand-in for the compiler core of the ahead-of-time compiler: the native code generator backends.
// No machine code is made: a module is a list of functions holding their IL listing.
using System.Collections.Concurrent;
using System.Collections.Generic;
using Burst.Compiler.IL;
using Mono.Cecil;

namespace Burst.Backend
{
    /// <summary>A code generator backend.</summary>
    public abstract class ExtendedCompilerBackend
    {
        /// <summary>Name of the backend.</summary>
        public abstract string Name { get; }
    }

    /// <summary>A backend handing its work on to the next one.</summary>
    public sealed class ChainCompilerBackend : ExtendedCompilerBackend
    {
        /// <summary>Chains in front of <paramref name="nextBackend"/>.</summary>
        public ChainCompilerBackend(ExtendedCompilerBackend nextBackend)
        {
            NextBackend = nextBackend;
        }

        /// <summary>The backend doing the work.</summary>
        public ExtendedCompilerBackend NextBackend { get; }

        /// <inheritdoc/>
        public override string Name => NextBackend.Name;
    }

    /// <summary>The standard backend, one per name.</summary>
    public sealed class StandardCompilerBackend : ExtendedCompilerBackend
    {
        private static readonly ConcurrentDictionary<string, StandardCompilerBackend> Backends = new();

        private StandardCompilerBackend(string name)
        {
            Name = name;
        }

        /// <inheritdoc/>
        public override string Name { get; }

        /// <summary>The backend of the given name (null: the default one).</summary>
        public static StandardCompilerBackend GetSingleton(string name) =>
            Backends.GetOrAdd(name ?? "standard", n => new StandardCompilerBackend(n));

        /// <summary>Describes the machine code is generated for.</summary>
        public TargetMachine CreateTargetMachine(TargetPlatform platform, TargetCpu cpu, bool isForJit, ObjectFormat objectFormat,
            FloatPrecision floatPrecision, int nativeOptimizationLevel, FloatMode floatMode) => new TargetMachine(platform, cpu);

        /// <summary>A context modules are made in.</summary>
        public BackendContext CreateContext() => new BackendContext();

        /// <summary>Starts an empty module.</summary>
        public Module BeginModule(BackendContext context, string name)
        {
            var module = new Module(name);
            context.Modules.Add(module);
            return module;
        }

        /// <summary>Ends a module.</summary>
        public void EndModule(Module module)
        {
            module.IsEnded = true;
        }

        /// <summary>Drops the context and its modules.</summary>
        public void DestroyContext(BackendContext context)
        {
            context.Modules.Clear();
        }
    }

    /// <summary>Modules made by a backend.</summary>
    public sealed class BackendContext
    {
        /// <summary>Modules begun in this context.</summary>
        public List<Module> Modules { get; } = new List<Module>();
    }

    /// <summary>The machine code is generated for.</summary>
    public sealed class TargetMachine
    {
        /// <summary>Creates the machine.</summary>
        public TargetMachine(TargetPlatform platform, TargetCpu cpu)
        {
            Platform = platform;
            Cpu = cpu;
        }

        /// <summary>Operating system.</summary>
        public TargetPlatform Platform { get; }

        /// <summary>CPU.</summary>
        public TargetCpu Cpu { get; }

        /// <summary>Size of a pointer in bytes.</summary>
        public int PointerSize => Cpu.IsX86() || Cpu is TargetCpu.ARMV7A_NEON32 or TargetCpu.WASM32 ? 4 : 8;
    }

    /// <summary>A compiled module: its functions.</summary>
    public sealed class Module
    {
        /// <summary>Creates an empty module.</summary>
        public Module(string name)
        {
            Name = name;
        }

        /// <summary>Module name.</summary>
        public string Name { get; }

        /// <summary>Functions of the module.</summary>
        public List<Function> Functions { get; } = new List<Function>();

        /// <summary>Whether the module is complete.</summary>
        public bool IsEnded { get; set; }
    }

    /// <summary>A function of a module: symbol, source method and IL listing.</summary>
    public sealed class Function
    {
        /// <summary>Creates the function.</summary>
        public Function(string linkName, MethodReference method, IReadOnlyList<string> body)
        {
            LinkName = linkName;
            Symbol = linkName;
            Method = method;
            Body = body;
        }

        /// <summary>Link name of the method.</summary>
        public string LinkName { get; }

        /// <summary>Exported symbol: the link name, with the CPU appended in a library of several CPUs.</summary>
        public string Symbol { get; set; }

        /// <summary>The method it is compiled from.</summary>
        public MethodReference Method { get; }

        /// <summary>IL listing, one instruction a line.</summary>
        public IReadOnlyList<string> Body { get; }
    }
}
