// Stand-in for the compiler core of the ahead-of-time compiler: modules and the linker. In place
// of a native library, Link writes a plain-text list of the exported symbols per CPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Burst.Backend;
using Burst.Compiler.IL.Syntax;

namespace Burst.Compiler.IL.Aot
{
    /// <summary>A compiled module of some methods for one CPU.</summary>
    public sealed class AotModule
    {
        /// <summary>Wraps <paramref name="module"/>.</summary>
        public AotModule(ExtendedCompilerBackend backend, TargetMachine targetMachine, Module module, AotCompilerOptions options)
        {
            Backend = backend;
            TargetMachine = targetMachine;
            Module = module;
        }

        /// <summary>The backend that made it.</summary>
        public ExtendedCompilerBackend Backend { get; }

        /// <summary>The machine compiled for.</summary>
        public TargetMachine TargetMachine { get; }

        /// <summary>The module.</summary>
        public Module Module { get; }

        /// <summary>The compiled methods.</summary>
        public List<MethodReferenceWithLinkName> Methods { get; } = new List<MethodReferenceWithLinkName>();

        /// <summary>Identifies the module within its library.</summary>
        public string Id { get; set; }

        /// <summary>The group of its CPU.</summary>
        public AotModuleGroup Group { get; set; }

        /// <summary>In a library of several CPUs, gives each function a per-CPU symbol (link name, '_', CPU).</summary>
        public void TransformSingleToMulti(bool isMultiCpu)
        {
            if (!isMultiCpu)
                return;
            foreach (var function in Module.Functions)
                function.Symbol += "_" + TargetMachine.Cpu;
        }

        /// <summary>Writes the module's listing into <paramref name="folder"/>.</summary>
        public void WriteModuleToDisk(string folder)
        {
            Directory.CreateDirectory(folder);
            var text = new StringBuilder();
            foreach (var function in Module.Functions)
            {
                text.AppendLine(function.Symbol + ": " + function.Method.FullName);
                foreach (var line in function.Body)
                    text.AppendLine("    " + line);
            }

            File.WriteAllText(Path.Combine(folder, $"module_{Id}_{TargetMachine.Cpu}.txt"), text.ToString());
        }
    }

    /// <summary>The modules of one CPU in a library.</summary>
    public sealed class AotModuleGroup
    {
        /// <summary>Creates an empty group.</summary>
        public AotModuleGroup(TargetCpu targetCpu)
        {
            TargetCpu = targetCpu;
        }

        /// <summary>The CPU.</summary>
        public TargetCpu TargetCpu { get; }

        /// <summary>Its modules.</summary>
        public List<AotModule> AotModules { get; } = new List<AotModule>();
    }

    /// <summary>Kind of a link output.</summary>
    public enum AotLinkOutputType
    {
        ObjectFile,
        SharedLibrary,
    }

    /// <summary>Whether a link output is a file or a folder holding a static library.</summary>
    public enum AotLinkOutputPathType
    {
        File,
        StaticLibrary,
    }

    /// <summary>A file or folder the linker made.</summary>
    public sealed class AotLinkOutput
    {
        /// <summary>Creates the output.</summary>
        public AotLinkOutput(AotLinkOutputType outputType, string path, AotLinkOutputPathType pathType = AotLinkOutputPathType.File)
        {
            OutputType = outputType;
            Path = path;
            PathType = pathType;
        }

        /// <summary>Kind of output.</summary>
        public AotLinkOutputType OutputType { get; }

        /// <summary>Its path.</summary>
        public string Path { get; }

        /// <summary>File or folder.</summary>
        public AotLinkOutputPathType PathType { get; }

        /// <summary>Extension of the path, with its dot.</summary>
        public string FileExtension => System.IO.Path.GetExtension(Path);

        /// <summary>Copies the file or folder to <paramref name="destination"/>, replacing what is there.</summary>
        public void CopyTo(string destination)
        {
            if (PathType == AotLinkOutputPathType.File)
            {
                File.Copy(Path, destination, true);
                return;
            }

            foreach (var file in Directory.GetFiles(Path, "*", SearchOption.AllDirectories))
            {
                var target = System.IO.Path.Combine(destination, System.IO.Path.GetRelativePath(Path, file));
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <inheritdoc/>
        public override string ToString() => Path;
    }

    /// <summary>Links modules into libraries.</summary>
    public sealed class AotCompiler
    {
        /// <summary>Creates the compiler over <paramref name="backend"/>.</summary>
        public AotCompiler(StandardCompilerBackend backend, AotCompilerOptions options)
        {
            Backend = new ChainCompilerBackend(backend);
            IntermediateOutputFolder = Path.Combine(Path.GetTempPath(), "burst_bcl_" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>The backend chain.</summary>
        public ChainCompilerBackend Backend { get; }

        /// <summary>Folder for module listings, made on first use.</summary>
        public string IntermediateOutputFolder { get; }

        /// <summary>
        /// Writes at <c>options.GetObjectOutputPath(nameSuffix)</c> the symbols every module exports,
        /// per CPU, each with its method (with several CPUs, then the link names that dispatch to
        /// them), and returns that file.
        /// </summary>
        public List<AotLinkOutput> Link(List<AotModuleGroup> groups, string nameSuffix, AotCompilerOptions options, TextWriter output, TextWriter error)
        {
            var path = options.GetObjectOutputPath(nameSuffix);
            var text = new StringBuilder($"# Stand-in library ({options.Platform}, {options.ObjectFormat}): exported symbols per CPU").AppendLine();
            foreach (var group in groups)
            {
                text.AppendLine($"[{group.TargetCpu}]");
                foreach (var function in group.AotModules.SelectMany(m => m.Module.Functions).OrderBy(f => f.Symbol, StringComparer.Ordinal))
                    text.AppendLine(function.Symbol + " " + function.Method.FullName);
            }

            if (groups.Count > 1)
            {
                // The link names dispatch to the symbol of the running CPU.
                text.AppendLine("[dispatch]");
                foreach (var linkName in groups.SelectMany(g => g.AotModules).SelectMany(m => m.Module.Functions).Select(f => f.LinkName).Distinct().OrderBy(n => n, StringComparer.Ordinal))
                    text.AppendLine(linkName);
            }

            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, text.ToString());
            return new List<AotLinkOutput> { new AotLinkOutput(AotLinkOutputType.SharedLibrary, path) };
        }

        /// <summary>Deletes the intermediate folder.</summary>
        public void Cleanup(AotCompilerOptions options)
        {
            if (Directory.Exists(IntermediateOutputFolder))
                Directory.Delete(IntermediateOutputFolder, true);
        }

        /// <summary>Checks that the platform's native linker is on PATH.</summary>
        /// <exception cref="InvalidOperationException">None of the platform's linkers is found.</exception>
        public void ValidateExternalToolChain(AotCompilerOptions options)
        {
            var linkers = options.Platform switch
            {
                TargetPlatform.Windows => new[] { "lld-link", "link" },
                TargetPlatform.macOS or TargetPlatform.iOS => new[] { "ld64.lld", "ld" },
                TargetPlatform.WebAssembly => new[] { "wasm-ld" },
                _ => new[] { "ld", "lld" },
            };
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            var extensions = OperatingSystem.IsWindows() ? new[] { ".exe", "" } : new[] { "" };
            if (!linkers.Any(l => folders.Any(f => extensions.Any(e => File.Exists(Path.Combine(f, l + e))))))
                throw new InvalidOperationException($"No native linker for {options.Platform} on PATH: none of `{string.Join("`, `", linkers)}` was found");
        }

        /// <summary>Names the backend in use.</summary>
        public string DetermineLLVMBackend(AotCompilerOptions options) => $"stand-in backend `{Backend.Name}` (no native code: libraries list their symbols)";
    }
}
