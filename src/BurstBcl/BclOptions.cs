using System;
using System.Collections.Generic;
using System.IO;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;

namespace Burst.Bcl
{
    /// <summary>
    /// Options of the command-line compiler. Each option a user sets is written <c>--name=value</c>
    /// (or a bare <c>--name</c> switch), named after its member in kebab case.
    /// </summary>
    public class BclOptions : AotCompilerOptions
    {
        private string _pinvokeNameToPatch;

        /// <summary>Creates the default options: target Auto, one thread per core.</summary>
        public BclOptions()
        {
            Targets = new List<TargetCpu> { TargetCpu.Auto };
            Groups = new List<BclOptions>();
            Methods = new List<string>();
            Types = new List<string>();
            Assemblies = new List<string>();
            AssemblyFolders = new List<string>();
            RootAssemblies = new List<string>();
            PdbSearchPaths = new List<string>();
            Threads = Environment.ProcessorCount;
            ChunkSize = 4;
            MethodPrefix = "burst_";
            ExecuteMethodNameToFind = "Execute";
        }

        /// <summary>CPUs to compile for (<c>--target</c>, may repeat); each group is split per CPU.</summary>
        public List<TargetCpu> Targets { get; private set; }

        /// <summary>Method groups (<c>--group</c>), each with its own methods, types and code options.</summary>
        public List<BclOptions> Groups { get; private set; }

        /// <summary>Encoded methods, optionally followed by <c>--linkname</c> (<c>--method</c>).</summary>
        public List<string> Methods { get; private set; }

        /// <summary>Types whose public static methods are compiled (<c>--type</c>).</summary>
        public List<string> Types { get; private set; }

        /// <summary>Assemblies loaded at start (<c>--assembly</c>).</summary>
        public List<string> Assemblies { get; private set; }

        /// <summary>Folders searched for assemblies (<c>--assembly-folder</c>).</summary>
        public List<string> AssemblyFolders { get; private set; }

        /// <summary>Assemblies scanned for methods to compile (<c>--root-assembly</c>).</summary>
        public List<string> RootAssemblies { get; private set; }

        /// <summary>Folders searched for debug symbols (<c>--pdb-search-path</c>).</summary>
        public List<string> PdbSearchPaths { get; private set; }

        /// <summary>Also scans the assemblies the roots reference (<c>--include-root-assembly-references</c>).</summary>
        public bool IncludeRootAssemblyReferences { get; set; }

        /// <summary>Scans static methods only, no jobs (<c>--only-static-methods</c>).</summary>
        public bool OnlyStaticMethods { get; set; }

        /// <summary>One library, or one per link name (<c>--output-mode</c>).</summary>
        public BclOutputMode OutputMode { get; set; }

        /// <summary>Folder of cached single-method libraries (<c>--cache-directory</c>).</summary>
        public string CacheDirectory { get; set; }

        /// <summary>Folder for the patched assemblies (<c>--patch-assemblies-into</c>).</summary>
        public string PatchedAssembliesOutputFolder { get; set; }

        /// <summary>Library name the patched P/Invokes call (<c>--pinvoke-name</c>); defaults to the output library's file name.</summary>
        public string PinvokeNameToPatch
        {
            get => _pinvokeNameToPatch ?? Path.GetFileName(GetObjectOutputPath(string.Empty));
            set => _pinvokeNameToPatch = value;
        }

        /// <summary>Number of threads (<c>--threads</c>).</summary>
        public int Threads { get; set; }

        /// <summary>Methods per compiler request (<c>--chunk-size</c>).</summary>
        public int ChunkSize { get; set; }

        /// <summary>Prints timings (<c>--log-timings</c>).</summary>
        public bool LogTimings { get; set; }

        /// <summary>Prefix of generated link names (<c>--method-prefix</c>).</summary>
        public string MethodPrefix { get; set; }

        /// <summary>Name of the compiler backend (<c>--backend</c>).</summary>
        public string BackendName { get; set; }

        /// <summary>Name of a job producer's entry method (<c>--execute-method-name</c>).</summary>
        public string ExecuteMethodNameToFind { get; set; }

        /// <summary>Generates job marshalling code when patching (<c>--enable-job-marshalling</c>).</summary>
        public bool EnableJobMarshalling { get; set; }

        /// <summary>Makes an output even when a scan finds nothing (<c>--always-create-output</c>).</summary>
        public bool AlwaysCreateOutput { get; set; }

        /// <summary>
        /// Applies command-line style options. After <c>--group</c>, code options and
        /// <c>--method</c>/<c>--type</c> go into that group, which starts from the top-level options;
        /// the others stay on the top level. The first <c>--target</c> replaces the inherited targets.
        /// Options not known are added to <paramref name="unknownOptions"/>, or throw when it is null.
        /// </summary>
        public void Configure(string[] args, ICollection<string> unknownOptions)
        {
            var groupArgs = new List<List<string>>();
            var targetsGiven = false;
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                var name = separator < 0 ? arg : arg.Substring(0, separator);
                var value = separator < 0 ? null : arg.Substring(separator + 1);
                if (name == "--group")
                {
                    groupArgs.Add(new List<string>());
                }
                else if (groupArgs.Count > 0 && IsGroupOption(name))
                {
                    groupArgs[groupArgs.Count - 1].Add(arg);
                }
                else
                {
                    if (name == "--target" && !targetsGiven)
                    {
                        Targets.Clear();
                        targetsGiven = true;
                    }

                    if (!Set(name, value))
                    {
                        if (unknownOptions == null)
                        {
                            throw new BclAppException($"Unknown option `{arg}`");
                        }

                        unknownOptions.Add(arg);
                    }
                }
            }

            Target = Targets.Count > 0 ? Targets[0] : TargetCpu.Auto;
            foreach (var oneGroupArgs in groupArgs)
            {
                var group = (BclOptions)Clone();
                group.Groups.Clear();
                group.Methods.Clear();
                group.Types.Clear();
                group.Configure(oneGroupArgs.ToArray(), null);
                Groups.Add(group);
            }
        }

        private static bool IsGroupOption(string name)
        {
            return name is "--method" or "--type" or "--target" or "--float-mode" or "--float-precision"
                or "--debug" or "--dump" or "--native-optimization-level";
        }

        private bool Set(string name, string value)
        {
            switch (name)
            {
                case "--target": Targets.Add(ParseEnum<TargetCpu>(name, value)); break;
                case "--method": Methods.Add(Required(name, value)); break;
                case "--type": Types.Add(Required(name, value)); break;
                case "--assembly": Assemblies.Add(Required(name, value)); break;
                case "--assembly-folder": AssemblyFolders.Add(Required(name, value)); break;
                case "--root-assembly": RootAssemblies.Add(Required(name, value)); break;
                case "--pdb-search-path": PdbSearchPaths.Add(Required(name, value)); break;
                case "--include-root-assembly-references": IncludeRootAssemblyReferences = ParseBool(name, value); break;
                case "--only-static-methods": OnlyStaticMethods = ParseBool(name, value); break;
                case "--output": OutputPath = Required(name, value); break;
                case "--output-mode": OutputMode = ParseEnum<BclOutputMode>(name, value); break;
                case "--cache-directory": CacheDirectory = Required(name, value); break;
                case "--patch-assemblies-into": PatchedAssembliesOutputFolder = Required(name, value); break;
                case "--pinvoke-name": PinvokeNameToPatch = Required(name, value); break;
                case "--platform": Platform = ParseEnum<TargetPlatform>(name, value); break;
                case "--threads": Threads = ParsePositive(name, value); break;
                case "--chunk-size": ChunkSize = ParsePositive(name, value); break;
                case "--native-optimization-level": NativeOptimizationLevel = ParseInt(name, value); break;
                case "--log-timings": LogTimings = ParseBool(name, value); break;
                case "--dump": DumpFlags = ParseEnum<NativeCompilerDumpFlags>(name, value); break;
                case "--method-prefix": MethodPrefix = value ?? string.Empty; break;
                case "--float-mode": FloatMode = ParseEnum<FloatMode>(name, value); break;
                case "--float-precision": FloatPrecision = ParseEnum<FloatPrecision>(name, value); break;
                case "--debug": EnableDebugMode = ParseBool(name, value); break;
                case "--backend": BackendName = Required(name, value); break;
                case "--execute-method-name": ExecuteMethodNameToFind = Required(name, value); break;
                case "--enable-job-marshalling": EnableJobMarshalling = ParseBool(name, value); break;
                case "--always-create-output": AlwaysCreateOutput = ParseBool(name, value); break;
                default: return false;
            }

            return true;
        }

        private static string Required(string name, string value)
        {
            return string.IsNullOrEmpty(value) ? throw new BclAppException($"The option `{name}` needs a value: `{name}=...`") : value;
        }

        private static bool ParseBool(string name, string value)
        {
            return value == null || (bool.TryParse(value, out var result) ? result : throw new BclAppException($"The option `{name}` takes true or false, not `{value}`"));
        }

        private static int ParseInt(string name, string value)
        {
            return int.TryParse(Required(name, value), out var result) ? result : throw new BclAppException($"The option `{name}` takes a number, not `{value}`");
        }

        private static int ParsePositive(string name, string value)
        {
            var result = ParseInt(name, value);
            return result > 0 ? result : throw new BclAppException($"The option `{name}` must be above zero");
        }

        private static T ParseEnum<T>(string name, string value) where T : struct, Enum
        {
            return Enum.TryParse<T>(Required(name, value), true, out var result) && !int.TryParse(value, out _)
                ? result
                : throw new BclAppException($"The option `{name}` takes one of {string.Join(", ", Enum.GetNames<T>())}, not `{value}`");
        }

        /// <summary>Copies the options, with copies of their lists.</summary>
        public override AotCompilerOptions Clone()
        {
            var clone = (BclOptions)base.Clone();
            clone.Targets = new List<TargetCpu>(Targets);
            clone.Groups = new List<BclOptions>(Groups);
            clone.Methods = new List<string>(Methods);
            clone.Types = new List<string>(Types);
            clone.Assemblies = new List<string>(Assemblies);
            clone.AssemblyFolders = new List<string>(AssemblyFolders);
            clone.RootAssemblies = new List<string>(RootAssemblies);
            clone.PdbSearchPaths = new List<string>(PdbSearchPaths);
            return clone;
        }

        /// <summary>Writes every option that changes the generated code, one per line in option form.</summary>
        public void DumpTo(TextWriter writer)
        {
            writer.WriteLine($"--platform={Platform}");
            foreach (var target in Targets)
            {
                writer.WriteLine($"--target={target}");
            }

            writer.WriteLine($"--float-precision={FloatPrecision}");
            writer.WriteLine($"--float-mode={FloatMode}");
            writer.WriteLine($"--debug={EnableDebugMode}");
            writer.WriteLine($"--dump={DumpFlags}");
            writer.WriteLine($"--native-optimization-level={NativeOptimizationLevel}");
        }
    }
}
