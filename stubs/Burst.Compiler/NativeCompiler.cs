// Stand-in for the compiler core of the ahead-of-time compiler: the method compiler. It makes no
// machine code: each method becomes a module function holding its IL listing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Burst.Backend;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Diagnostics;
using Burst.Compiler.IL.Helpers;
using Burst.Compiler.IL.Syntax;
using Mono.Cecil;
using Smash;

namespace Burst.Compiler.IL.Syntax
{
    /// <summary>A method with the symbol it is exported under.</summary>
    public sealed class MethodReferenceWithLinkName
    {
        /// <summary>Creates the pair; <paramref name="typeRef"/> is the job type a producer method comes from, if any.</summary>
        public MethodReferenceWithLinkName(MethodReference methodRef, string linkName, TypeReference typeRef)
        {
            MethodReference = methodRef;
            LinkName = linkName;
            TypeReference = typeRef;
        }

        /// <summary>The method.</summary>
        public MethodReference MethodReference { get; }

        /// <summary>The exported symbol.</summary>
        public string LinkName { get; }

        /// <summary>The job type, or null.</summary>
        public TypeReference TypeReference { get; }
    }

    /// <summary>A function a module exports.</summary>
    public sealed class FunctionExport
    {
        /// <summary>Creates the export.</summary>
        public FunctionExport(string linkName, MethodReference method)
        {
            LinkName = linkName;
            Method = method;
        }

        /// <summary>The exported symbol.</summary>
        public string LinkName { get; }

        /// <summary>The method it comes from.</summary>
        public MethodReference Method { get; set; }
    }
}

namespace Burst.Compiler.IL
{
    /// <summary>Time spent in each compiler stage.</summary>
    public sealed class NativeCompilerTimings
    {
#pragma warning disable CS1591 // stage names speak for themselves
        public TimeSpan Initialize, ILCreateModule, ILTransform, ILAnalyzer, ILHash, IL2Module, TargetModule, StaticModule,
            OptimizeModule, CleanupModule, PrintBackend, PrintModule, VerifyModule, AsmDump, ILDump;
#pragma warning restore CS1591
    }

    /// <summary>Compiles methods into one module.</summary>
    public sealed class NativeCompiler
    {
        private readonly MethodReferenceWithLinkName[] _methods;
        private readonly AotCompilerOptions _options;

        /// <summary>Prepares the compilation of <paramref name="methods"/>.</summary>
        public NativeCompiler(MethodReferenceWithLinkName[] methods, AotCompilerOptions options, ExtendedCompilerBackend backend)
        {
            var watch = Stopwatch.StartNew();
            _methods = methods;
            _options = options;
            Backend = backend;
            TargetMachine = new TargetMachine(options.Platform, options.Target);
            Timings.Initialize = watch.Elapsed;
        }

        /// <summary>The backend.</summary>
        public ExtendedCompilerBackend Backend { get; }

        /// <summary>The machine compiled for.</summary>
        public TargetMachine TargetMachine { get; }

        /// <summary>Measured stage times.</summary>
        public NativeCompilerTimings Timings { get; } = new NativeCompilerTimings();

        /// <summary>One export per method, filled by <see cref="Compile"/>.</summary>
        public List<FunctionExport> ExportedFunctions { get; } = new List<FunctionExport>();

        /// <summary>A module with one function per method.</summary>
        /// <exception cref="CompilerException">A method has no IL body.</exception>
        public Module Compile()
        {
            var watch = Stopwatch.StartNew();
            var module = new Module(_methods.Length > 0 ? _methods[0].LinkName : "empty");
            Timings.ILCreateModule = watch.Elapsed;
            foreach (var method in _methods)
            {
                module.Functions.Add(new Function(method.LinkName, method.MethodReference, GetIL(method.MethodReference)));
                ExportedFunctions.Add(new FunctionExport(method.LinkName, method.MethodReference));
            }

            Timings.IL2Module = watch.Elapsed - Timings.ILCreateModule;
            return module;
        }

        /// <summary>Hash of the methods' link names, signatures and IL, and of the code-generation options.</summary>
        public Hash128 ComputeHash()
        {
            var watch = Stopwatch.StartNew();
            var text = new StringBuilder();
            text.AppendLine(string.Join(" ", _options.Platform, _options.Target, _options.ObjectFormat, _options.FloatPrecision, _options.FloatMode,
                _options.NativeOptimizationLevel, _options.IsForJit, _options.EnableDebugMode));
            foreach (var method in _methods)
            {
                text.AppendLine(method.LinkName).AppendLine(method.MethodReference.EncodeMethodToString());
                foreach (var line in GetIL(method.MethodReference))
                    text.AppendLine(line);
            }

            var hash = Hash128.Compute(text.ToString());
            Timings.ILHash = watch.Elapsed;
            return hash;
        }

        /// <summary>Prints each method's IL to the console.</summary>
        public void DumpIL()
        {
            var watch = Stopwatch.StartNew();
            foreach (var method in _methods)
            {
                Console.WriteLine($"// {method.LinkName}: {method.MethodReference.FullName}");
                foreach (var line in GetIL(method.MethodReference))
                    Console.WriteLine("    " + line);
            }

            Timings.ILDump = watch.Elapsed;
        }

        private static IReadOnlyList<string> GetIL(MethodReference method)
        {
            var definition = method.Resolve();
            if (definition == null || !definition.HasBody)
                throw new CompilerException($"The method `{method.FullName}` has no IL body to compile");
            return definition.Body.Instructions.Select(i => i.ToString()).ToList();
        }
    }
}
