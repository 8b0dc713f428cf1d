/*
 * Compiles .NET methods ahead of time into native libraries. The constructor loads the input
 * assemblies. GetMethodsToCompile gathers methods either from explicit options or by scanning root
 * assemblies for BurstCompile-marked static methods and job-producer Execute methods, and splits
 * them into one method group per target CPU. CompileAndLink hands each library request to a pool
 * of LibraryThread workers; each worker cuts its groups into CompilerRequest chunks for its own
 * CompilerThread pool, then links the resulting modules. Methods cross thread boundaries as
 * encoded strings with link names and are resolved again in each thread's own assembly loader.
 * ProducePatchedAssemblies then rewrites the compiled methods in the loaded assemblies into cdecl
 * P/Invoke stubs that call the native symbols by link name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Burst.Backend;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.DebugInfo;
using Burst.Compiler.IL.Diagnostics;
using Burst.Compiler.IL.Syntax;
using Burst.Compiler.IL.Helpers;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using ParameterAttributes = Mono.Cecil.ParameterAttributes;
using Smash;
using Unity.IL2CPP.ILPreProcessor;
using MethodImplAttributes = Mono.Cecil.MethodImplAttributes;
using ParameterDefinition = Mono.Cecil.ParameterDefinition;
using Instruction = Mono.Cecil.Cil.Instruction;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace Burst.Bcl
{
    /// <summary>
    /// Holds the loaded assemblies and the shared backend, AOT compiler and PDB cache for one run.
    /// All loading happens in the constructor, so an instance can gather and compile methods as
    /// soon as it exists.
    /// </summary>
    public class BclApp
    {
        /// <summary>
        /// Root loader shared with every CompilerThread. Each compiler thread copies its search
        /// directories and locks on it when mapping exports back to root-side method references.
        /// </summary>
        private readonly AssemblyLoader _assemblyLoader;
        /// <summary>
        /// Assemblies searched by FindMethods and ProducePatchedAssemblies. The constructor fills
        /// it from Options.Assemblies, but FindExecuteMethods clears and refills it with the root
        /// assemblies and everything they reference.
        /// </summary>
        private readonly List<AssemblyDefinition> _loadedAssemblies;
        /// <summary>
        /// Backend picked by name as a singleton. ProducePatchedAssemblies also uses it directly to
        /// build a target machine and a temporary backend module.
        /// </summary>
        private readonly StandardCompilerBackend _backend;
        private readonly AotCompiler _aotCompiler;
        /// <summary>
        /// Handed to the root loader and to every compiler thread's own loader, so all loaders
        /// share one source of debug information.
        /// </summary>
        private readonly PortablePdbCache _pdbCache;

        public BclApp(BclOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            Options = options;

            _backend = StandardCompilerBackend.GetSingleton(options.BackendName);
            _aotCompiler = new AotCompiler(_backend, options);
            _pdbCache = new PortablePdbCache(options.PdbSearchPaths);

            _assemblyLoader = new AssemblyLoader(_pdbCache);
            _loadedAssemblies = new List<AssemblyDefinition>();

            // Debug symbols are read only when patched assemblies will be written.
            // ProducePatchedAssemblies writes symbols exactly when this flag is set and the module
            // has symbols.
            if (Options.PatchedAssembliesOutputFolder != null)
            {
                _assemblyLoader.LoadDebugSymbols = true;
            }

            foreach (var folder in Options.AssemblyFolders)
            {
                // Relative folders are resolved against the working directory. Path.Combine
                // returns the second path unchanged when it is rooted, so absolute folders pass
                // through as given.
                var fullPath = Path.GetFullPath(SafePathCombine(Environment.CurrentDirectory, folder));
                _assemblyLoader.AddSearchDirectory(fullPath);
            }

            foreach (var asm in Options.Assemblies)
            {
                // Loading an assembly also registers its own folder as a search directory, so
                // references stored next to an input assembly resolve without an explicit folder
                // option.
                LoadAssembly(asm, _loadedAssemblies);
            }

            Options.UpdateObjectFormatFromPlatform();
        }

        /// <summary>
        /// Resolves the path against the working directory and registers its folder before loading,
        /// so sibling assemblies can be resolved. It then appends the definition to the given list
        /// and also returns it. Example: with working directory W and input lib/A.dll, W/lib
        /// becomes a search directory and W/lib/A.dll is loaded.
        /// </summary>
        private AssemblyDefinition LoadAssembly(string assembly, List<AssemblyDefinition> destination)
        {
            var combinedPath = Path.GetFullPath(SafePathCombine(Environment.CurrentDirectory, assembly));

            // Update loader search path
            var folder = Path.GetDirectoryName(combinedPath);
            _assemblyLoader.AddSearchDirectory(folder);

            var asmDef = _assemblyLoader.LoadFromFile(combinedPath);
            destination.Add(asmDef);
            return asmDef;
        }

        /// <summary>
        /// Depth-first walk over every module's assembly references, filling visited keyed by
        /// simple assembly name, so each name is resolved once even when many assemblies reference
        /// it. Windows Runtime references are skipped. FindExecuteMethods passes one dictionary
        /// across all roots, and afterwards adds every assembly it reached to the loaded list.
        /// </summary>
        private void LoadAllAssemblyReferences(AssemblyDefinition asmDef, Dictionary<string, AssemblyDefinition> visited)
        {
            foreach (var module in asmDef.Modules)
            {
                if (!module.HasAssemblyReferences)
                    continue;

                foreach (var assemblyRef in module.AssemblyReferences)
                {
                    if (assemblyRef.IsWindowsRuntime)
                        continue;

                    AssemblyDefinition resolved;
                    if (visited.TryGetValue(assemblyRef.Name, out resolved))
                    {
                        // On a repeat visit, the reference is rewritten in memory to carry the
                        // version of the assembly actually loaded for that name. If the module is
                        // later written out, it carries that version.
                        assemblyRef.Version = resolved.Name.Version;
                        continue;
                    }

                    try
                    {
                        // The name is recorded before recursing, so a reference cycle ends at the
                        // second visit instead of looping.
                        var refDef = _assemblyLoader.Resolve(assemblyRef);
                        visited.Add(assemblyRef.Name, refDef);
                        LoadAllAssemblyReferences(refDef, visited);
                    }
                    catch (AssemblyResolutionException ex)
                    {
                        // An unresolved reference is reported and skipped. It is not recorded in
                        // visited, so every later assembly that references it tries again and
                        // prints the warning again.
                        Console.WriteLine("Warning: " + ex.Message);
                        continue;
                    }
                }
            }
        }
        
        /// <summary>
        /// App-wide options. Per-group and per-target options are clones of this object made with
        /// Clone, so changes to a clone are not seen here.
        /// </summary>
        public BclOptions Options { get; }

        /// <summary>
        /// One native library to produce: its method groups are compiled together and linked into
        /// one output whose path depends on NameSuffix. NameSuffix is null in single-library mode
        /// and is "_" plus the method's link name in library-per-job mode.
        /// </summary>
        public sealed class LibraryCompilationRequest
        {
            public readonly string NameSuffix;
            
            public readonly List<MethodGroup> MethodGroups;

            public LibraryCompilationRequest(string nameSuffix = null)
            {
                NameSuffix = nameSuffix;
                MethodGroups = new List<MethodGroup>();
            }
        }

        /// <summary>
        /// Mutable form used while scanning. Groups are keyed by the printed text of their options,
        /// so methods whose attribute-derived options print the same share one group.
        /// FindExecuteMethods turns each builder into a request by taking the dictionary values in
        /// order.
        /// </summary>
        private sealed class LibraryCompilationRequestBuilder
        {
            public readonly string NameSuffix;

            public readonly Dictionary<string, MethodGroup> MethodGroups;

            public LibraryCompilationRequestBuilder(string nameSuffix = null)
            {
                NameSuffix = nameSuffix;
                MethodGroups = new Dictionary<string, MethodGroup>();
            }
        }

        /// <summary>
        /// Gathers methods before they are split per target CPU. Root-assembly mode returns
        /// whatever libraries the scan of the roots produces. Otherwise the explicit methods and
        /// types are gathered per option group into a single library that holds one group per
        /// option set.
        /// </summary>
        private List<LibraryCompilationRequest> GetMethodsToCompileBeforeDynamicDispatch()
        {
            if (Options.RootAssemblies.Count > 0)
            {
                // Root scanning decides on its own which methods to build, so combining it with
                // explicit groups, assemblies, methods or types is rejected rather than merged.
                if (Options.Groups.Count > 0 || Options.Assemblies.Count > 0 || Options.Methods.Count > 0 || Options.Types.Count > 0)
                {
                    throw new BclAppException(
                        "Specifying both assembly roots and explicit methods/types at the same time is not allowed.");
                }

                var allMethodRequests = FindExecuteMethods(Options.RootAssemblies, Options.IncludeRootAssemblyReferences);

                // Dump the list of Resolved compiled methods
                try
                {
                    // The dump is written only when this environment variable exists, whatever its
                    // value. It holds the option dump followed by the resolved methods.
                    var isDebug = Environment.GetEnvironmentVariable("UNITY_BURST_DEBUG") != null;
                    if (isDebug)
                    {
                        var logFolder = Path.Combine(Environment.CurrentDirectory, "Logs");
                        var logFile = Path.Combine(logFolder, "burst_bcl.log");
                        if (!Directory.Exists(logFolder))
                        {
                            Directory.CreateDirectory(logFolder);
                        }

                        var builder = new StringWriter();
                        Options.DumpTo(builder);
                        builder.WriteLine();
                        builder.WriteLine("Resolved methods:");
                        // Each line is the fully resolved encoded method, then "--", then the link
                        // name, and the lines are sorted. This is the same shape DecodeMethod
                        // splits, so a line can be passed back as an explicit method and keep its
                        // link name.
                        foreach (var resolvedMethods in allMethodRequests.SelectMany(l => l.MethodGroups.SelectMany(g => g.Methods)).Select(m => FullyResolve(m.MethodReference).EncodeMethodToString() + "--" + m.LinkName).OrderBy(x => x))
                        {
                            builder.WriteLine(resolvedMethods);
                        }

                        File.WriteAllText(logFile, builder.ToString());
                    }
                }
                catch (Exception)
                {
                }

                // Reached whether or not the dump succeeded. The empty catch drops any exception
                // from resolving, formatting or writing the log.
                return allMethodRequests;
            }

            var nonDynamicDispatch = new LibraryCompilationRequest();

            // Without explicit groups, the app-wide options act as the only group. Example: two
            // groups give one library with two MethodGroups, each built from its group's own
            // methods and types.
            var groups = Options.Groups.Count > 0 ? new List<BclOptions>(Options.Groups) : new List<BclOptions> {Options};
            foreach (var group in groups)
            {
                var methodGroup = FindMethods(group);
                var nonDynamicDispatchGroup = new MethodGroup(group);
                // AddMethods drops repeated link names within the group and keeps the first
                // occurrence.
                nonDynamicDispatchGroup.AddMethods(methodGroup);
                nonDynamicDispatch.MethodGroups.Add(nonDynamicDispatchGroup);
            }

            return new List<LibraryCompilationRequest> { nonDynamicDispatch };
        }

        /// <summary>
        /// Expands each input group into one group per target CPU, each with cloned options whose
        /// Target is set, while keeping the library split unchanged. Example: a library with two
        /// groups and targets {A, B} comes out with four groups, ordered group first, then target.
        /// Test-namespace methods can be dropped per target, so an output group may be empty.
        /// </summary>
        public List<LibraryCompilationRequest> GetMethodsToCompile()
        {
            var libs = GetMethodsToCompileBeforeDynamicDispatch();

            var result = new List<LibraryCompilationRequest>();
            foreach (var inputLib in libs)
            {
                var libOutput = new LibraryCompilationRequest(inputLib.NameSuffix);
                result.Add(libOutput);

                foreach (var inputGroup in inputLib.MethodGroups)
                {
                    foreach (var target in GetTargetCpus(inputGroup.Options))
                    {
                        // Remove methods that are not supported by current target
                        var options = (BclOptions)inputGroup.Options.Clone();
                        options.Target = target;
                        var group = new MethodGroup(options);

                        foreach (var method in inputGroup.Methods)
                        {
                            // HACK: skip filtering methods in the "user" assemblies (for backwards-compatibility with tests and
                            // might be needed for SIMD jobs for some users)
                            bool shouldInclude = true;
                            // Only methods on types whose full name starts with the test namespace
                            // are filtered; every other method is kept for every target.
                            if (method.MethodReference.DeclaringType.FullName.StartsWith(
                                "Burst.Compiler.IL.Tests."))
                            {
                                var methodDef = method.MethodReference.Resolve();
                                bool hasTestCpuAttribute = false;
                                bool matchingTestCpu = false;
                                // A method with one or more TestCpu attributes is kept only if at
                                // least one of their TargetCpu fields is compatible with this
                                // target. A method without the attribute is kept. An attribute
                                // with no TargetCpu field counts as present but not matching.
                                foreach (var customAttribute in methodDef.CustomAttributes.Where(a =>
                                    a.AttributeType.FullName == "Burst.Compiler.IL.Tests.TestCpuAttribute"))
                                {
                                    hasTestCpuAttribute = true;
                                    foreach (var field in customAttribute.Fields)
                                    {
                                        if (field.Name == "TargetCpu")
                                        {
                                            var fieldValue = field.Argument;
                                            var testTargetCpu = (TargetCpu)fieldValue.Value;
                                            if (testTargetCpu.IsCompatibleWithCompilationTarget(target))
                                            {
                                                matchingTestCpu = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (hasTestCpuAttribute && !matchingTestCpu)
                                {
                                    shouldInclude = false;
                                }
                            }

                            if (shouldInclude)
                                group.AddMethod(method);
                        }

                        libOutput.MethodGroups.Add(group);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the configured targets in order. On Windows, macOS and Linux, an empty target
        /// list or one containing Auto throws. Because this is an iterator, that check runs when
        /// enumeration starts, not when the method is called.
        /// </summary>
        private static IEnumerable<TargetCpu> GetTargetCpus(BclOptions options)
        {
            if (options.Platform is TargetPlatform.Windows or TargetPlatform.macOS or TargetPlatform.Linux)
            {
                if (options.Targets.Count == 0 || options.Targets.Contains(TargetCpu.Auto))
                {
                    throw new InvalidOperationException(
                        "The CPU option --target=auto is not supported for Windows/macOS/Linux platforms");
                }
            }

            foreach (var target in options.Targets)
            {
                yield return target;
            }
        }

        /// <summary>
        /// Collects the explicit methods plus every public static method of the named types. An
        /// explicit entry keeps its given link name or gets a hashed one. Type members get this
        /// app's MethodPrefix plus HashMethod; the prefix comes from the app options, not from the
        /// group passed in.
        /// </summary>
        private List<MethodReferenceWithLinkName> FindMethods(BclOptions options)
        {
            var methods = new List<MethodReferenceWithLinkName>();

            foreach (var method in options.Methods)
            {
                methods.Add(DecodeMethod(method));
            }

            foreach (var type in options.Types)
            {
                bool findType = false;
                bool foundMethod = false;
                foreach (var assembly in _loadedAssemblies)
                {
                    // Cecil names nested types with '/', so the '+' separator is converted; for
                    // example Outer+Inner becomes Outer/Inner. Only each assembly's main module is
                    // searched, and the first assembly that has the type wins.
                    var typeDef = assembly.MainModule.GetType(type.Replace('+', '/'));
                    if (typeDef != null)
                    {
                        findType = true;
                        foreach (var method in typeDef.GetMethods().Where(m => m.IsStatic && m.IsPublic))
                        {
                            methods.Add(new MethodReferenceWithLinkName(method, Options.MethodPrefix + HashMethod(method), null));
                            foundMethod = true;
                        }
                        break;
                    }
                }

                // A type found in no loaded assembly is fatal, while a type without public static
                // methods only produces a warning.
                if (!findType)
                {
                    throw new BclAppException($"The type `{type}` was not find in assemblies `{String.Join(", ", _loadedAssemblies.Select(x => $"({x.FullName})"))}`");
                }

                if (!foundMethod)
                {
                    Console.WriteLine($"Warning, The type `{type}` does not contain any static methods that can be compiled");
                }
            }

            return methods;
        }

        /// <summary>
        /// Starts from a clone of the app options and overlays settings from a BurstCompile
        /// attribute. Any other attribute type, such as the test-compiler attribute that
        /// GetBurstCompileAttribute can return, yields the plain clone. Named properties are
        /// applied after the constructor arguments, so a property overrides the positional value.
        /// </summary>
        private BclOptions GetOptionsFromAttribute(CustomAttribute attr)
        {
            var options = (BclOptions)Options.Clone();
            // Patch options with attributes
            if (attr.AttributeType.FullName == "Unity.Burst.BurstCompileAttribute")
            {
                if (attr.HasConstructorArguments)
                {
                    // When there are constructor arguments, the first is read as the float
                    // precision and the second as the float mode.
                    options.FloatPrecision = (FloatPrecision)attr.ConstructorArguments[0].Value;
                    options.FloatMode = (FloatMode)attr.ConstructorArguments[1].Value;
                }

                foreach (var prop in attr.Properties)
                {
                    switch (prop.Name)
                    {
                        case "FloatMode":
                            options.FloatMode = (FloatMode) prop.Argument.Value;
                            break;
                        case "FloatPrecision":
                            options.FloatPrecision = (FloatPrecision) prop.Argument.Value;
                            break;
                        case "Options":
                            // The property holds an array of attribute arguments. Their string
                            // values are passed to Configure together as one array.
                            options.Configure(((CustomAttributeArgument[])prop.Argument.Value).Select(a => (string)a.Value).ToArray(), null);
                            break;
                        case "Debug":
                            options.EnableDebugMode = (bool)prop.Argument.Value;
                            break;
                    }
                }
            }

            return options;
        }

        /// <summary>
        /// Puts a method into the library and group chosen by the output mode and by its
        /// attribute-derived options. The options are printed with DumpTo and that text is the
        /// group key, so two methods share a group exactly when their printed options match.
        /// Example in single-library mode: two methods with default options and one with a
        /// different float mode give one library with two groups.
        /// </summary>
        private void AddMethodToGroup(List<LibraryCompilationRequestBuilder> libraryCompilationRequests, MethodReferenceWithLinkName method, CustomAttribute attr)
        {
            var options = GetOptionsFromAttribute(attr);

            using var builder = new StringWriter();
            options.DumpTo(builder);
            var optionKey = builder.ToString();

            LibraryCompilationRequestBuilder libraryRequest;

            switch (Options.OutputMode)
            {
                case BclOutputMode.SingleLibrary:
                    // Single-library mode creates its only builder on the first call and reuses it
                    // for every later method.
                    if (libraryCompilationRequests.Count == 0)
                    {
                        libraryRequest = new LibraryCompilationRequestBuilder();
                        libraryCompilationRequests.Add(libraryRequest);
                    }
                    else
                    {
                        libraryRequest = libraryCompilationRequests[0];
                    }

                    break;

                case BclOutputMode.LibraryPerJob:
                    // no point in making multiple different libraries with the same name
                    // so let's just skip them. they have already been compiled anyway
                    if (libraryCompilationRequests.Any(x =>
                        x.MethodGroups.First().Value.Methods.Any(y => y.LinkName == method.LinkName))) return;

                    // Example: link name X gives suffix _X, so each job's library gets its own
                    // object output path.
                    libraryRequest = new LibraryCompilationRequestBuilder("_" + method.LinkName);
                    libraryCompilationRequests.Add(libraryRequest);
                    break;

                default:
                    throw new InvalidOperationException();
            }

            if (!libraryRequest.MethodGroups.TryGetValue(optionKey, out var group))
            {
                group = new MethodGroup(options);
                libraryRequest.MethodGroups.Add(optionKey, group);
            }
            group.AddMethod(method);
        }

        // Find all unique callee methods by looking for all Execute methods
        private List<LibraryCompilationRequest> FindExecuteMethods(List<string> rootAssemblyPaths, bool includeRootAssemblyReferences)
        {
            // Works in three phases. It loads the roots and their references, then walks every
            // type to pick candidates, including nested types and closed generic instances found
            // in metadata, and finally turns the candidates into methods. Builders collect the
            // methods and are turned into requests at the end.
            var libraryCompilationRequests = new List<LibraryCompilationRequestBuilder>();

            // The constructor's assemblies are dropped. From here the loaded list holds only the
            // roots plus everything reachable through their references, and FindMethods and
            // ProducePatchedAssemblies search only that list.
            _loadedAssemblies.Clear();
            var typesToVisit = new List<TypeToVisit>();
            var producers = new Dictionary<string, TypeReference>();
            var visited = new Dictionary<string, AssemblyDefinition>();
            var rootAssemblies = new List<AssemblyDefinition>();
            foreach (var rootAssemblyPath in rootAssemblyPaths)
            {
                var assembly = LoadAssembly(rootAssemblyPath, _loadedAssemblies);
                rootAssemblies.Add(assembly);
                LoadAllAssemblyReferences(assembly, visited);
            }

            _loadedAssemblies.AddRange(visited.Values);

            // visitedTypes guards the classification pass, visitedGenericInstances guards
            // nested-type expansion, and uniqueNestedTypes is the dedup set for generic-instance
            // collection, seeded with the module's own type names. All three live across modules
            // and assemblies, so a type name handled once is never handled again.
            var visitedTypes = new HashSet<string>();
            var visitedGenericInstances = new HashSet<string>();
            var uniqueNestedTypes = new HashSet<string>();
            foreach (var assemblyDef in _loadedAssemblies)
            {
                foreach (var moduleDef in assemblyDef.Modules.ToList())
                {
                    List<TypeReference> types = new List<TypeReference>();
                    try
                    {
                        var assemblyTypes = moduleDef.GetTypes();
                        types.AddRange(assemblyTypes);

                        foreach (var assemblyType in assemblyTypes)
                            uniqueNestedTypes.Add(assemblyType.FullName);

                        // Appends closed generic instances found in this assembly's TypeSpec,
                        // MethodSpec and field rows. Concrete instantiations, such as a generic
                        // job struct over a concrete type, thus become candidates even though they
                        // are not type definitions.
                        CollectGenericTypeInstances(assemblyDef, types, uniqueNestedTypes);
                    }
                    catch (Exception ex)
                    {
                        throw new BclAppException($"Unexpected exception while collecting types in assembly `{assemblyDef.FullName}`", ex);
                    }

                    // An index loop is used because the list grows while it is walked: each
                    // processed type appends its nested types, and those are expanded in turn.
                    for (int i = 0; i < types.Count; i++)
                    {
                        var type = types[i];
                        if (!visitedGenericInstances.Add(type.FullName))
                            continue;

                        TypeDefinition resolvedType;
                        GenericInstanceType genericInstanceType;
                        try
                        {
                            resolvedType = type.StrictResolve();
                        }
                        catch (Exception ex)
                        {
                            EmitWarningForUnresolvedType(type, ex);
                            continue;
                        }

                        // we've got nested types of a generic declaration type
                        if ((genericInstanceType = type as GenericInstanceType) != null)
                        {
                            foreach (var nested in resolvedType.NestedTypes)
                            {
                                if (nested.GenericParameters.Count != genericInstanceType.GenericArguments.Count)
                                    continue;

                                var nestedGenericInstanceType = new GenericInstanceType(nested);
                                foreach (var genericArgument in genericInstanceType.GenericArguments)
                                    nestedGenericInstanceType.GenericArguments.Add(genericArgument);
                                
                                types.Add(nestedGenericInstanceType);
                            }
                        }
                        else
                        {
                            // Non-generic nested types are already in the list from GetTypes; the
                            // repeats are dropped by visitedGenericInstances when the loop reaches
                            // them.
                            types.AddRange(resolvedType.NestedTypes);
                        }
                    }

                    foreach (var type in types)
                    {
                        TypeDefinition resolvedType;
                        try
                        {
                            resolvedType = type.StrictResolve();
                        }
                        catch (Exception ex)
                        {
                            EmitWarningForUnresolvedType(type, ex);
                            continue;
                        }

                        // Deduplication happens after resolution, so a type that cannot be
                        // resolved prints its warning every time it appears.
                        if (!visitedTypes.Add(type.FullName)) continue;

                        // Open generic types are dropped unless they are interfaces, because
                        // job-producer interfaces must still be registered below.
                        if (type.HasGenericParameters)
                        {
                            if (!resolvedType.IsInterface) continue;
                        }

                        try
                        {
                            // A type counts as Burst if it lives in the test namespace or carries
                            // the BurstCompile attribute itself. Only Burst types have their
                            // static methods scanned later.
                            var isBurstType = resolvedType.FullName.StartsWith("Burst.Compiler.IL.Tests") || resolvedType.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Unity.Burst.BurstCompileAttribute") != null;
                            // Checks the app-level targets, not a group's, so x86 intrinsic types
                            // are kept whenever any configured target is x86 or x64.
                            var isX86HardwareIntrinsics = Options.Targets.Any(target => target.IsX86()) ||
                                                          Options.Targets.Any(target => target.IsX64());
                            // Filter out all X86 intrinsics if the current target doesn't support them
                            if (!isX86HardwareIntrinsics && resolvedType.Namespace ==
                                "Unity.Burst.Intrinsics" && resolvedType.FullName.Contains("X86"))
                            {
                                isBurstType = false;
                            }

                            var collectJobProducerImplementations = false;
                            // In job mode, every interface either registers its producer or is
                            // skipped. The producer type is read from the attribute's first
                            // constructor argument and keyed by the interface's full name. The
                            // later lookup resolves implemented generic interfaces to their
                            // definitions before matching.
                            if (resolvedType.IsInterface && !Options.OnlyStaticMethods)
                            {
                                // Handle JobProducers specifically
                                var jobProducerTypeAttribute = resolvedType.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Unity.Jobs.LowLevel.Unsafe.JobProducerTypeAttribute");
                                if (jobProducerTypeAttribute == null)
                                    continue;

                                // Map all producer types of `Execute` method
                                producers.Add(type.FullName, (TypeReference)jobProducerTypeAttribute.ConstructorArguments[0].Value);
                            }
                            else if (resolvedType.IsValueType() && !type.HasGenericParameters)
                            {
                                // Value types that are not open generics become candidates for
                                // producer-based Execute methods, whether or not they carry the
                                // attribute.
                                collectJobProducerImplementations = true;
                            }

                            // Only collect static methods from assemblies we selected as root explicitly. Otherwise, we'd get all the junk in the assemblies loaded into the runtime domain.
                            var isRootAssembly = rootAssemblies.Contains(type.Module.Assembly);
                            var collectFromAssembly = includeRootAssemblyReferences || isRootAssembly;

                            // A candidate is kept only from a collected assembly, and only if it
                            // may implement a job interface or is a Burst type. The stored flag
                            // records whether its static methods should be scanned.
                            if (collectFromAssembly && (collectJobProducerImplementations || isBurstType))
                            {
                                typesToVisit.Add(new TypeToVisit(type, isBurstType));
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new BclAppException($"Unexpected exception while inspecting type `{type.FullName}`", ex);
                        }
                    }
                }
            }

            // Foreach type that has methods to collect
            foreach (var typeToVisit in typesToVisit)
            {
                var typeRef = typeToVisit.Type;
                TypeDefinition resolvedType;
                try
                {
                    resolvedType = typeRef.StrictResolve();
                }
                catch (Exception ex)
                {
                    EmitWarningForUnresolvedType(typeRef, ex);
                    continue;
                }

                // Static methods are scanned only for Burst types; value types picked only as job
                // candidates skip this step.
                if (typeToVisit.CollectStaticMethods)
                {
                    try
                    {
                        var methodsToCheck = resolvedType.Methods.Where(m => m.IsStatic);
                        foreach (var method in methodsToCheck)
                        {
                            // GetBurstCompileAttribute also returns null for methods whose
                            // attributes mark them as ignored or as handled elsewhere, so those
                            // methods are not collected.
                            var burstCompileAttr = GetBurstCompileAttribute(method.CustomAttributes);
                            if (burstCompileAttr != null)
                            {
                                try
                                {
                                    // Generic methods are skipped, since there is no concrete
                                    // instantiation to compile.
                                    if (!method.HasGenericParameters)
                                    {
                                        // The reference is rebuilt on typeRef rather than taken
                                        // from the definition. For a closed generic type it keeps
                                        // the concrete declaring type, so each instantiation
                                        // hashes to its own link name.
                                        var methodRef = ResolveMethod(typeRef, method);
                                        var methodToCompile = new MethodReferenceWithLinkName(methodRef,
                                            Options.MethodPrefix + HashMethod(methodRef), null);
                                        AddMethodToGroup(libraryCompilationRequests, methodToCompile, burstCompileAttr);
                                    }
                                }
                                catch (CompilerExceptionAssemblyResolution e)
                                {
                                    Console.WriteLine(string.Format("Warning: {0}. in {1} ", string.Format(DiagnosticFacts.GetMessageFormat(e.DiagnosticId), e.MessageArgs), typeRef));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new BclAppException($"Unexpected exception while collecting static methods for `{typeRef.FullName}`", ex);
                    }
                }

                if (resolvedType.IsValueType())
                {
                    // Maps the struct's own generic parameters to typeRef's arguments, so a
                    // generic interface's arguments can be made concrete below.
                    var genericContext = GenericContext.From(typeRef);

                    foreach (var interfaceImpl in resolvedType.Interfaces)
                    {
                        var interfaceType = interfaceImpl.InterfaceType;
                        var intType = interfaceType;
                        // Generic interfaces are looked up by their definition, because producers
                        // are keyed by the interface definition's name.
                        if (interfaceType.IsGenericInstance)
                        {
                            intType = interfaceType.StrictResolve();
                        }

                        if (producers.TryGetValue(intType.FullName, out var executeProducerForJobType))
                        {
                            try
                            {
                                // The producer is instantiated with the job struct as its first
                                // argument, followed by the interface's arguments. Example: struct
                                // S implementing I<float>, whose producer is P, gives P<S, float>.
                                var execType = new GenericInstanceType(executeProducerForJobType);
                                execType.GenericArguments.Add(typeRef); // Add the base class to this JobProducer<T>

                                // Copy all generic arguments for the interface
                                if (interfaceType is GenericInstanceType git)
                                {
                                    // Get the underlying producer for the generic instance of the interface
                                    foreach (var a in git.GenericArguments)
                                    {
                                        execType.GenericArguments.Add(genericContext.Resolve(a));
                                    }
                                }

                                var jobProducerTypeDefinition = executeProducerForJobType.StrictResolve();
                                // Only the first producer method with the configured Execute name
                                // is used. It must exist and must not have generic parameters of
                                // its own.
                                var jobProducerExecuteMethod = jobProducerTypeDefinition.Methods.FirstOrDefault(m => m.Name == Options.ExecuteMethodNameToFind);
                                if (jobProducerExecuteMethod == null)
                                {
                                    throw new BclAppException($"The type `{execType}` does not contain an `Execute` method");
                                }

                                if (jobProducerExecuteMethod.HasGenericParameters)
                                {
                                    throw new BclAppException($"`Execute` method of type `{execType}` has unresolved generic parameters: `{jobProducerExecuteMethod.FullName}`");
                                }

                                // A new reference is built on the closed producer type from the
                                // definition's return and parameter types. Those types are left as
                                // declared; FullyResolve later substitutes the producer's
                                // arguments using the declaring type's context.
                                var newMethod = new MethodReference(jobProducerExecuteMethod.Name, jobProducerExecuteMethod.ReturnType, execType);

                                foreach (var p in jobProducerExecuteMethod.Parameters)
                                {
                                    newMethod.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, p.ParameterType));
                                }

                                var burstCompileAttr = resolvedType.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Unity.Burst.BurstCompileAttribute");
                                if (burstCompileAttr == null) continue; // If Execute method is not burst-compiled, it won't be patched, thus no reason to this check

                                // The job struct's definition travels with the method, as the
                                // third constructor argument, alongside the hashed link name.
                                var methodToCompile = new MethodReferenceWithLinkName(newMethod, Options.MethodPrefix + HashMethod(newMethod), resolvedType);
                                AddMethodToGroup(libraryCompilationRequests, methodToCompile, burstCompileAttr);
                            }
                            catch (Exception ex)
                            {
                                throw new BclAppException($"Unexpected exception while processing type `{typeRef.FullName}`", ex);
                            }
                        }
                    }
                }
            }
            
            // Builders become requests in creation order, with their groups in dictionary order.
            var result = libraryCompilationRequests.Select(x =>
            {
                var l = new LibraryCompilationRequest(x.NameSuffix);
                l.MethodGroups.AddRange(x.MethodGroups.Values);
                return l;
            }).ToList();
            
            // When nothing is found and AlwaysCreateOutput is set, one library with one empty
            // group is returned. LibraryThread.Process then sends no compiler requests and still
            // runs the link step with no modules.
            if(result.Count == 0 && Options.AlwaysCreateOutput)
            {
                var lib = new LibraryCompilationRequest();
                result.Add(lib);
                lib.MethodGroups.Add(new MethodGroup((BclOptions)Options.Clone()));
            }

            return result;
        }

        /// <summary>
        /// Methods compiled with one set of options. Methods is a read-only view of the same list
        /// that AddMethod fills, so it shows later additions. ExportedFunctions is filled by
        /// LibraryThread.Process from compiler results.
        /// </summary>
        public class MethodGroup
        {
            private readonly List<MethodReferenceWithLinkName> _methods;
            private readonly HashSet<string> _hashMethods;
            public readonly BclOptions Options;
            public readonly IReadOnlyList<MethodReferenceWithLinkName> Methods;
            public readonly List<FunctionExport> ExportedFunctions;

            public MethodGroup(BclOptions options)
            {
                Options = options;
                _methods = new List<MethodReferenceWithLinkName>();
                _hashMethods = new HashSet<string>();
                Methods = _methods;
                ExportedFunctions = new List<FunctionExport>();
            }

            /// <summary>
            /// Link names must be non-null and unique within the group. A method whose link name
            /// was already seen is silently ignored, and the first one is kept.
            /// </summary>
            public void AddMethod(MethodReferenceWithLinkName method)
            {
                Guard.Assert(method.LinkName != null);
                if (_hashMethods.Add(method.LinkName))
                {
                    _methods.Add(method);
                }
            }

            public void AddMethods(IEnumerable<MethodReferenceWithLinkName> methods)
            {
                foreach (var method in methods)
                {
                    AddMethod(method);
                }
            }
        }

        /// <summary>
        /// Prints the warning in yellow and restores the previous console colour in finally, even
        /// if writing throws.
        /// </summary>
        private static void EmitWarningForUnresolvedType(TypeReference type, Exception ex)
        {
            var save = Console.ForegroundColor;
            try
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine($"Warning, Unable to load definition for type {type}. Skipping it. Reason: {ex.Message}");
            }
            finally
            {
                Console.ForegroundColor = save;
            }
        }

        /// <summary>
        /// Builds a standalone MethodReference on the given declaring type, copying the
        /// definition's generic parameters, parameters, instance flag and metadata token. The
        /// return and parameter type objects are the same objects the definition uses.
        /// </summary>
        private MethodReference ResolveMethod(TypeReference declaringType, MethodDefinition method)
        {
            var methodRef = new MethodReference(method.Name, method.ReturnType, declaringType);

            foreach (var genericParameter in method.GenericParameters)
            {
                methodRef.GenericParameters.Add(new GenericParameter(genericParameter.Name, methodRef));
            }

            foreach (var @param in method.Parameters)
            {
                methodRef.Parameters.Add(new ParameterDefinition(@param.Name, @param.Attributes, @param.ParameterType));
            }

            methodRef.HasThis = method.HasThis;
            methodRef.MetadataToken = method.MetadataToken;

            return methodRef;
        }

        /// <summary>
        /// Scans each module's metadata tables by token: TypeSpec rows, then MethodSpec rows, then
        /// Field rows, each from row 1 upward. Each scan stops at the first row for which
        /// LookupToken returns null. The 1 &lt;&lt; 24 limit is the largest row index that the
        /// 24-bit row part of a metadata token can hold.
        /// </summary>
        private static void CollectGenericTypeInstances(AssemblyDefinition assembly, List<TypeReference> types, HashSet<string> visited)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));

            foreach (var moduleDef in assembly.Modules.ToList())
            {
                // Collect all generic instance types
                for (int i = 1; i < (1 << 24); i++)
                {
                    var token = moduleDef.LookupToken((int)TokenType.TypeSpec | i);
                    if (token is GenericInstanceType git)
                    {
                        // early-exit out of perf sensitive nested loops as many times as possible
                        if (!git.IsGenericInstance || git.ContainsGenericParameter)
                            continue;
                        
                        CollectGenericTypeInstances(git, types, visited);
                    }
                    else if (token == null)
                    {
                        break;
                    }
                }

                // Collect all methods generic instance types
                for (int i = 1; i < (1 << 24); i++)
                {
                    var method = moduleDef.LookupToken((int)TokenType.MethodSpec | i);
                    if (method is GenericInstanceMethod gim)
                    {
                        // Only the generic arguments of a generic method instance are inspected; a
                        // call like M<List<int>>() records List<int>.
                        foreach (var arg in gim.GenericArguments)
                        {
                            if (arg.IsGenericInstance && !arg.ContainsGenericParameter)
                            {
                                CollectGenericTypeInstances(arg, types, visited);
                            }
                        }
                    }
                    else if (method == null)
                    {
                        break;
                    }
                }

                // Collect all field types
                for (int i = 1; i < (1 << 24); i++)
                {
                    var field = moduleDef.LookupToken((int)TokenType.Field | i);
                    if (field is FieldReference fieldRef)
                    {
                        var fieldType = fieldRef.FieldType;
                        // A field's type is collected only when it is a closed generic instance,
                        // for example a field of type List<int>.
                        if (fieldType.IsGenericInstance && !fieldType.ContainsGenericParameter)
                        {
                            CollectGenericTypeInstances(fieldType, types, visited);
                        }
                    }
                    else if (field == null)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the type if it is a closed generic instance, then recurses into its generic
        /// arguments, skipping primitives. A name already in visited stops the walk, including the
        /// plain type names seeded by the caller. Example: Dictionary&lt;int, List&lt;float&gt;&gt;
        /// adds itself and then List&lt;float&gt;; int and float are skipped.
        /// </summary>
        private static void CollectGenericTypeInstances(TypeReference type, List<TypeReference> types, HashSet<string> visited)
        {
            if (type.IsPrimitive)
                return;

            if (!visited.Add(type.FullName))
                return;

            if (type.IsGenericInstance && !type.ContainsGenericParameter)
            {
                types.Add(type);
            }

            if (type is GenericInstanceType gitr)
            {
                foreach (var arg in gitr.GenericArguments)
                {
                    if (!arg.IsPrimitive)
                    {
                        CollectGenericTypeInstances(arg, types, visited);
                    }
                }
            }
        }

        /// <summary>
        /// Sends library requests to library threads through a blocking queue and collects one
        /// result per request. The first result carrying an exception is rethrown, and results not
        /// yet received are dropped; in every case each library thread is disposed in finally. With
        /// LogTimings, each phase prints a left-aligned 40-character label and a 7-wide millisecond
        /// count.
        /// </summary>
        public BclResult CompileAndLink(List<LibraryCompilationRequest> libraryCompilationRequests)
        {
            var totalStopwatch = Stopwatch.StartNew();
            var intermediateStopwatch = Stopwatch.StartNew();
            
            if (libraryCompilationRequests == null)
                throw new ArgumentNullException(nameof(libraryCompilationRequests));

            var input = new BlockingCollection<LibraryCompilationRequest>();
            var results = new BlockingCollection<LibraryCompilationResult>();

            // At most one library thread per request. An empty request list starts no threads,
            // skips the wait loop and returns an empty result.
            var threadCount = Math.Min(Options.Threads, libraryCompilationRequests.Count);

            var libraryThreads = new LibraryThread[threadCount]; 
            for (int i = 0; i < threadCount; i++)
            {
                // Chunking is turned off when only one thread is configured, so each group becomes
                // a single compiler request.
                var thread = new LibraryThread(i, input, results, Options, _assemblyLoader, _pdbCache, _aotCompiler.Backend, Options.Threads == 1);
                thread.Start();
                libraryThreads[i] = thread;
            }

            if (Options.LogTimings)
            {
                Console.WriteLine($"    {"Create Threads:",-40}{intermediateStopwatch.ElapsedMilliseconds,7:0}ms");
                intermediateStopwatch = Stopwatch.StartNew();
            }
            
            var pending = new HashSet<LibraryCompilationRequest>();
            
            foreach (var libraryCompilationRequest in libraryCompilationRequests)
            {
                pending.Add(libraryCompilationRequest);
                input.Add(libraryCompilationRequest);
            }

            // Completing the queue lets each library thread's consuming loop finish once the queue
            // is drained.
            input.CompleteAdding();

            if (Options.LogTimings)
            {
                Console.WriteLine($"    {"Schedule Compilations:",-40}{intermediateStopwatch.ElapsedMilliseconds,7:0}ms");
                intermediateStopwatch = Stopwatch.StartNew();
            }
            
            // Built with the total count of threads started: library threads plus all their
            // compiler threads.
            var result = new BclResult(threadCount + libraryThreads.Sum(x => x.NumCompilerThreads));
            try
            {
                while (pending.Count > 0)
                {
                    // Wait for jobs to complete
                    var libraryCompilationResult = results.Take();
                    // Results arrive in completion order, not request order; the pending set
                    // tracks which requests are still outstanding.
                    pending.Remove(libraryCompilationResult.Request);
                    if (libraryCompilationResult.CompilerException != null)
                    {
                        throw libraryCompilationResult.CompilerException;
                    }

                    result.LibraryResults.Add(libraryCompilationResult.LibraryResult);
                }
            }
            finally
            {
                foreach (var libraryThread in libraryThreads)
                {
                    libraryThread.Dispose();
                }
            }

            if (Options.LogTimings)
            {
                Console.WriteLine($"    {"Received Results:",-40}{intermediateStopwatch.ElapsedMilliseconds,7:0}ms");
                Console.WriteLine($"    {"Total:",-40}{totalStopwatch.ElapsedMilliseconds,7:0}ms");
            }

            return result;
        }

        /// <summary>
        /// Rewrites the compiled methods in the loaded assemblies so they call the native library,
        /// then writes the touched modules and their same-folder dependencies to the output folder.
        /// Plain methods lose their body and become cdecl P/Invoke stubs bound to their link name.
        /// In job mode, generic producer Execute methods instead get a new P/Invoke method plus a
        /// branch in the job struct's GetExecuteMethod, and optional marshalling patches. Nothing
        /// happens without an output folder.
        /// </summary>
        public void ProducePatchedAssemblies(List<MethodGroup> listOfMethodGroups)
        {
            if (Options.PatchedAssembliesOutputFolder == null)
                return;

            string referenceModuleName;
            // On Windows the module reference drops the extension, while other platforms keep the
            // whole file name. Example: lib.dll becomes lib on Windows, while lib.so stays lib.so
            // elsewhere.
            if(Options.Platform == TargetPlatform.Windows)
            {
                referenceModuleName = Path.GetFileNameWithoutExtension(Options.PinvokeNameToPatch);
            }
            else
            {
                referenceModuleName = Path.GetFileName(Options.PinvokeNameToPatch);
            }
            
            var referenceModule = new ModuleReference(referenceModuleName);
            AssemblyDefinition zeroJobsAssembly = null;
            TypeDefinition jobsUtility = null;
            if (!Options.OnlyStaticMethods)
            {
                // Job mode needs the jobs runtime assembly and its JobsUtility type among the
                // loaded assemblies; First throws if either is missing.
                zeroJobsAssembly = _loadedAssemblies.First(asm => asm.Name.Name == "Unity.ZeroJobs");
                jobsUtility = zeroJobsAssembly.MainModule.Types.First(i => i.FullName == "Unity.Jobs.LowLevel.Unsafe.JobsUtility");
            }

            var diagnostics = new DiagnosticBag();
            
            // The target machine and IL compiler are used only to compute job struct sizes for
            // marshalling. The backend module opened below is ended, and the context destroyed,
            // after all modules are written.
            var targetMachine = _backend.CreateTargetMachine(Options.Platform, Options.Target, Options.IsForJit, Options.ObjectFormat, Options.FloatPrecision, Options.NativeOptimizationLevel, Options.FloatMode);
            var ilCompiler = new ILCompiler(_aotCompiler.Backend, targetMachine, diagnostics);

            // Create a backend context
            var context = _backend.CreateContext();
            var backendModule = _backend.BeginModule(context, "ManagedJobTypes");

            if (!Options.OnlyStaticMethods)
            {
                MarshallingForDotsRuntime.Initialize(_loadedAssemblies);
            }
            
            foreach (var methodGroup in listOfMethodGroups)
            {
                foreach (var methodRef in methodGroup.Methods)
                {
                    MethodDefinition methodDef;
                    if (!Options.OnlyStaticMethods)
                    {
                        // In job mode, a method that is generic, or sits on a generic or
                        // generic-instance type, is treated as a producer Execute method. Only
                        // other methods are converted in place further down.
                        if (methodRef.MethodReference.HasGenericParameters ||
                            methodRef.MethodReference.DeclaringType.HasGenericParameters ||
                            methodRef.MethodReference.DeclaringType.IsGenericInstance)
                        {
                            PatchGetExecuteMethod(zeroJobsAssembly, jobsUtility, referenceModule, methodRef);

                            // Without job marshalling, adding the P/Invoke path is the only change
                            // made for a producer method.
                            if (!Options.EnableJobMarshalling)
                                continue;

                            var jobType = GetJobTypeFromJobProducerExecute(methodRef);
                            if (!MarshallingForDotsRuntime.GenerateMarshalJobType(jobType.Module, jobType, out var jobMarshalType))
                                continue;

                            var underlyingJobType = ilCompiler.CompileType(jobType, TypeUsage.Value);
                            // The job struct is compiled as a value type for this target, and its
                            // size, cast to int, is passed to the size patch.
                            MarshallingForDotsRuntime.PatchGetUnmanagedJobSize(jobType, (int)underlyingJobType.Size);
                            MarshallingForDotsRuntime.PatchMarshalJob(jobsUtility, jobType, jobMarshalType);

                            continue;
                        }
                    }
                    
                    // The existing method becomes an extern P/Invoke with no body, PreserveSig,
                    // the cdecl convention, the link name as entry point and the native library as
                    // module.
                    methodDef = methodRef.MethodReference.Resolve();
                    methodDef.Body = null;
                    methodDef.Attributes |= MethodAttributes.PInvokeImpl;
                    methodDef.ImplAttributes |= MethodImplAttributes.PreserveSig;
                    methodDef.PInvokeInfo = new PInvokeInfo(PInvokeAttributes.CallConvCdecl, methodRef.LinkName, referenceModule);
                }
            }

            // Add references to burst pinvoke module to all modules
            var writtenModules = new HashSet<ModuleReference>();
            // Use comparer in case we compile on Windows
            var assemblyFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var writerParams = new WriterParameters
            {
                WriteSymbols = _assemblyLoader.LoadDebugSymbols
            };

            foreach (var methodGroup in listOfMethodGroups)
            {
                foreach (var method in methodGroup.Methods)
                {
                    var module = method.MethodReference.Module;
                    // Each module holding a compiled method gets the native library as a module
                    // reference and is written once. Its folder is remembered so dependencies from
                    // the same folder are copied below.
                    if (!writtenModules.Contains(module))
                    {
                        writtenModules.Add(module);
                        module.ModuleReferences.Add(referenceModule);
                        assemblyFolders.Add(Path.GetDirectoryName(module.FileName));
                        // The output path is working directory, then output folder, then module
                        // name. Symbols are written only when debug symbols were loaded and this
                        // module has them.
                        module.Write(Path.Combine(Path.Combine(Environment.CurrentDirectory, Options.PatchedAssembliesOutputFolder), module.Name),
                            module.HasSymbols ? writerParams : new WriterParameters { WriteSymbols = false });
                    }
                }
            }

            // Copy assemblies referenced by above assemblies into
            foreach (var resolveAssembly in _loadedAssemblies)
            {
                var module = resolveAssembly.MainModule;
                
                // CommonLanguageRuntimeLibrary is windows fake module that aslo exists on Unix but doesn't correspond to a real DLL
                if (module.Name == "CommonLanguageRuntimeLibrary" || writtenModules.Contains(module))
                    continue;

                // Use same folder as original module
                if (!assemblyFolders.Contains(Path.GetDirectoryName(module.FileName)))
                    continue;

                // Other loaded assemblies are written only when their main module comes from a
                // folder that held a patched module, using the same symbol rule, so those
                // dependencies sit beside the patched files.
                module.Write(Path.Combine(Path.Combine(Environment.CurrentDirectory, Options.PatchedAssembliesOutputFolder), module.Name),
                    module.HasSymbols ? writerParams : new WriterParameters {WriteSymbols = false });
            }
            
            _backend.EndModule(backendModule);

            _backend.DestroyContext(context);
        }

        /// <summary>
        /// Finds the job struct type that a producer's Execute works on. It resolves the producer
        /// type through the method's context, then looks for an Execute with five parameters whose
        /// second and third are IntPtr and whose fourth is a by-ref JobRanges. It takes the first
        /// parameter's type, removing one by-ref layer, and re-creates it as an imported type in
        /// its own module.
        /// </summary>
        private TypeReference GetJobTypeFromJobProducerExecute(MethodReferenceWithLinkName methodRef)
        {
            var producerTypeResolver = TypeResolver.For(methodRef.TypeReference, methodRef.MethodReference);
            var producerType = producerTypeResolver.Resolve(methodRef.MethodReference.DeclaringType);
            var executeMethodResolver = TypeResolver.For(producerType);
            var executeMethod = executeMethodResolver.Resolve(producerType.Resolve().Methods.FirstOrDefault(m =>
                m.Parameters.Count == 5 &&
                m.Parameters[1].ParameterType.MetadataType == MetadataType.IntPtr &&
                m.Parameters[2].ParameterType.MetadataType == MetadataType.IntPtr &&
                m.Parameters[3].ParameterType.Name == "JobRanges&" &&
                m.Name == "Execute"));
            if (executeMethod == null)
            {
                // A missing match is reported as an assertion failure that names the expected
                // signature.
                throw new AssertionException($"JobProducer '{producerType.FullName}' is missing an Execute function of the form: Execute(ref JobStruct<T> jobStruct, System.IntPtr additionalPtr, System.IntPtr bufferRangePatchData, ref JobRanges ranges, int jobIndex)");
            }
            
            var executeJobStructByRefParam = executeMethod.Parameters[0].ParameterType;
            var executeJobStructType = executeMethodResolver.Resolve(executeJobStructByRefParam.IsByReference ? executeJobStructByRefParam.GetElementType() : executeJobStructByRefParam);

            // Copy type to import it properly into the module we are patching    
            executeJobStructType = CecilExtensions.CreateImportedType(executeJobStructType.Module, executeJobStructType);
            return executeJobStructType;
        }

        /// <summary>
        /// Adds a public static cdecl P/Invoke named after the link name to the type that encloses
        /// the producer type. Its parameter types are made concrete over the producer's generic
        /// arguments and imported into that module, and it is tagged with the MonoPInvokeCallback
        /// attribute from the jobs runtime assembly. The job struct, which FindExecuteMethods
        /// placed as the producer's first generic argument, then gets a path in its
        /// GetExecuteMethod that returns a delegate to this method.
        /// </summary>
        private void PatchGetExecuteMethod(AssemblyDefinition zeroJobsAssembly, TypeDefinition jobUtilityDef, ModuleReference moduleRef, MethodReferenceWithLinkName m)
        {
            var newJobPinvokeToCall = new MethodDefinition(m.LinkName, MethodAttributes.Static | MethodAttributes.PInvokeImpl | MethodAttributes.Public, m.MethodReference.ReturnType);
            foreach (var p in m.MethodReference.Parameters)
            {
                newJobPinvokeToCall.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, TypeResolver.For(m.MethodReference.DeclaringType).Resolve(p.ParameterType).CreateImportedType(m.MethodReference.DeclaringType.Resolve().Module)));
            }
            newJobPinvokeToCall.ImplAttributes |= MethodImplAttributes.PreserveSig;
            newJobPinvokeToCall.PInvokeInfo = new PInvokeInfo(PInvokeAttributes.CallConvCdecl, m.LinkName, moduleRef);
            
            // Add MonoPInvokeCallback attribute to raw pinvoke, to allow overload to call it directly
            var burstPinvokeDef = m.MethodReference.DeclaringType.DeclaringType.Resolve();
            newJobPinvokeToCall.CustomAttributes.Add(new CustomAttribute(burstPinvokeDef.Module.ImportReference(zeroJobsAssembly.MainModule.Types.First(t => t.FullName == "Unity.Jobs.MonoPInvokeCallbackAttribute").GetConstructors().First())));
            burstPinvokeDef.Methods.Add(newJobPinvokeToCall);

            AddPinvokeToGetExecuteMethod(((GenericInstanceType)m.MethodReference.DeclaringType).GenericArguments.First(), jobUtilityDef, newJobPinvokeToCall);
        }

        /// <summary>
        /// Emits IL that creates a delegate to the new P/Invoke: ldnull as the target, because the
        /// method is static, then ldftn for its pointer, newobj on the delegate type's first method
        /// used as constructor, and ret. The delegate type is the first JobsUtility nested type
        /// named ManagedJobForEachDelegate or ManagedJobExecuteDelegate. The IL goes to the first
        /// struct method whose full name contains GetExecuteMethod_Gen, through
        /// IterativelyAddOrExpandIfElse.
        /// </summary>
        private void AddPinvokeToGetExecuteMethod(TypeReference userJobStructRef, TypeDefinition jobUtilityDef, MethodDefinition newPinvoke)
        {
            var userJobStructDef = userJobStructRef.Resolve();
            var userAssembly = userJobStructRef.Module;
            
            // Import nested method pointer type (since we access it by explicitly providing our delegate as argument)
            var nestedPinvokeMethodPointerInUtilRef = userAssembly.ImportReference(jobUtilityDef.NestedTypes.First(i => i.Name == "ManagedJobForEachDelegate" || i.Name == "ManagedJobExecuteDelegate")
                .Resolve());
            // Import constructor for inner struct, and specialize it to match declaring type
            var methodPointerConstructorInOriginalJobUtil = userAssembly.ImportReference(nestedPinvokeMethodPointerInUtilRef.Resolve().Methods[0]);
            
            var getExecuteMethodDef =
                userJobStructDef.Methods.First(mdef => mdef.FullName.Contains("GetExecuteMethod_Gen"));

            var codeSeq = new List<Instruction>();
            codeSeq.Add(Instruction.Create(OpCodes.Ldnull));
            codeSeq.Add(Instruction.Create(OpCodes.Ldftn, userAssembly.ImportReference(newPinvoke)));
            codeSeq.Add(Instruction.Create(OpCodes.Newobj, methodPointerConstructorInOriginalJobUtil));
            codeSeq.Add(Instruction.Create(OpCodes.Ret));

            MarshallingForDotsRuntime.IterativelyAddOrExpandIfElse(getExecuteMethodDef, userJobStructRef, codeSeq);
        }


        /// <summary>
        /// Takes an encoded method, optionally followed by "--" and a link name. Example: "E--L"
        /// gives encoded E and link L, while plain "E" gives MethodPrefix plus HashMethodName("E").
        /// A separator at index 0 is not treated as one, so the whole string is decoded and hashed.
        /// The method is resolved through the root loader.
        /// </summary>
        private MethodReferenceWithLinkName DecodeMethod(string methodAndHash)
        {
            var encodedMethodReference = methodAndHash;
            string linkName = null;

            var separatorIndex = encodedMethodReference.IndexOf("--", StringComparison.Ordinal);
            if (separatorIndex > 0)
            {
                encodedMethodReference = methodAndHash.Substring(0, separatorIndex);
                linkName =  methodAndHash.Substring(separatorIndex + 2);
            }
            else
            {
                linkName = Options.MethodPrefix + HashMethodName(encodedMethodReference);
            }
            
            var methodReferenceString = encodedMethodReference.DecodeMethodFromString();
            var methodReference = _assemblyLoader.Resolve(methodReferenceString);
            
            return new MethodReferenceWithLinkName(methodReference, linkName, null);
        }
        
        /// <summary>
        /// Hashes the encoded text exactly as given and prints it as 16 uppercase hex digits using
        /// "X16". By contrast, HashMethod hashes the fully resolved method with Hash128, so the two
        /// schemes give different link names for the same method.
        /// </summary>
        private static string HashMethodName(string methodName)
        {
            var hash = xxHash.Create64(0);
            hash.Write(methodName);
            return hash.Compute().ToString("X16");
        }

        /// <summary>
        /// Rebuilds a method reference whose declaring, return and parameter types are all
        /// concrete, substituting the declaring type's generic arguments. The return type comes
        /// from the resolved definition; parameter names and types come from the reference. Its
        /// encoded form is what HashMethod hashes and what is sent between threads.
        /// </summary>
        public static MethodReference FullyResolve(MethodReference methodRef)
        {
            var context = GenericContext.From(methodRef.DeclaringType);

            var resolvedMethod = methodRef.Resolve();
            var resDeclaringType = FullyResolve(methodRef.DeclaringType, context);
            var resReturnType = FullyResolve(resolvedMethod.ReturnType, context);
            var savedMethodRef = new MethodReference(resolvedMethod.Name, resReturnType, resDeclaringType);

            foreach (var methodRefParameter in methodRef.Parameters)
            {
                var resType = FullyResolve(methodRefParameter.ParameterType, context);
                savedMethodRef.Parameters.Add(new ParameterDefinition(methodRefParameter.Name, methodRefParameter.Attributes, resType));
            }

            return savedMethodRef;
        }

        // Another small Cecil hack to perform a full resolve of a type
        private static TypeReference FullyResolve(TypeReference tyRef, GenericContext ctx)
        {
            // Re-applies the pointer and by-ref layers of the original reference, innermost first,
            // on top of the rebuilt element type. Example: T*& with T resolved to int gives int*&.
            TypeReference MakeTypeSpecification(TypeReference typeRef, TypeReference rootElementType)
            {
                if (typeRef is PointerType pointerType)
                {
                    return MakeTypeSpecification(pointerType.ElementType, rootElementType).MakePointerType();
                }

                if (typeRef is ByReferenceType rt)
                {
                    return MakeTypeSpecification(rt.ElementType, rootElementType).MakeByReferenceType();
                }

                return rootElementType;
            }

            var resolvedType = ctx.Resolve(tyRef);
            var resolvedTypeDef = resolvedType.StrictResolve();

            // Built fresh from the definition's namespace, name, module and scope. Nested types
            // keep their declaring type so that their full name comes out right.
            var savedTypeRef = new TypeReference(resolvedTypeDef.Namespace, resolvedTypeDef.Name, resolvedTypeDef.Module, resolvedTypeDef.Scope)
            {
                DeclaringType = resolvedTypeDef.IsNested ? resolvedTypeDef.DeclaringType : null
            };

            // Generic arguments are taken from the type itself or from one specification layer
            // below it, and each is resolved recursively. Example: List<T> with T mapped to float
            // becomes List<float>.
            var resGenericType = resolvedType as GenericInstanceType ?? (resolvedType as TypeSpecification)?.ElementType as GenericInstanceType;
            if (resGenericType != null)
            {
                var traceType = new GenericInstanceType(savedTypeRef);
                foreach (var a in resGenericType.GenericArguments)
                {
                    traceType.GenericArguments.Add(FullyResolve(a, ctx));
                }

                savedTypeRef = traceType;
            }

            savedTypeRef = MakeTypeSpecification(tyRef, savedTypeRef);

            return savedTypeRef;
        }

        /// <summary>
        /// Link-name hash: the fully resolved method is encoded to a string and hashed with
        /// Hash128. Different references to the same concrete method give the same hash, and
        /// different closed instantiations give different hashes.
        /// </summary>
        private string HashMethod(MethodReference methodRef)
        {
            var methodReference = BclApp.FullyResolve(methodRef);
            var encodedMethodReference = methodReference.EncodeMethodToString();
            return Hash128.Compute(encodedMethodReference).ToString();
        }
        
        /// <summary>
        /// Wraps any Path.Combine failure in an InvalidOperationException that names both inputs.
        /// </summary>
        private static string SafePathCombine(string path, string path2)
        {
            try
            {
                return Path.Combine(path, path2);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Unable to combine path `{path}` with `{path2}`. Reason: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Returns the BurstCompile or test-compiler attribute to use, or null when any attribute
        /// excludes the method. Exclusions are NUnit Ignore, TestCpu, LLVMMinimumVersion,
        /// OptimizationsOnly, and a test-compiler attribute with ExpectCompilerException true or
        /// any TargetCpu property. An exclusion wins wherever it appears in the list; if several
        /// usable attributes appear, the last one is returned.
        /// </summary>
        private static CustomAttribute GetBurstCompileAttribute(Mono.Collections.Generic.Collection<CustomAttribute> attributes)
        {
            CustomAttribute burstCompileAttr = null;
            // Accept all methods with a BurstCompile typeless attribute. 
            foreach (var attr in attributes)
            {
                switch (attr.AttributeType.FullName)
                {
                    case "Unity.Burst.BurstCompileAttribute":
                        burstCompileAttr = attr;
                        break;

                    case "NUnit.Framework.IgnoreAttribute":
                        return null;

                    case "Burst.Compiler.IL.Tests.TestCpuAttribute":
                        // If the test is targeting a particular Cpu, then we are going to compile as we want to handle them in the compiler
                        return null;

                    case "Burst.Compiler.IL.Tests.TestCompilerAttribute":
                        foreach (var field in attr.Properties)
                        {
                            switch (field.Name)
                            {
                                case "ExpectCompilerException":
                                    var expectCompilerException = (bool)field.Argument.Value;
                                    if (expectCompilerException)
                                    {
                                        // If the test expects a compiler exception, then we want to handle them in the compiler
                                        return null;
                                    }
                                    break;
                                case "TargetCpu":
                                    // If the test is targeting a particular Cpu, then we are going to compile as we want to handle them in the compiler
                                    return null;
                            }
                        }

                        burstCompileAttr = attr;
                        break;
                    
                    case "Burst.Compiler.IL.Tests.LLVMMinimumVersionAttribute":
                        // If the test requires a particular LLVM version use the compiler
                        return null;

                    case "Burst.Compiler.IL.Tests.OptimizationsOnlyAttribute":
                        // If the test is running with optimizations only and not debug, skip it
                        return null;
                    default:
                        continue;
                }
            }

            return burstCompileAttr;
        }

        /// <summary>
        /// A candidate from the classification pass. CollectStaticMethods is true for Burst types,
        /// whose marked static methods are gathered. Every candidate that is a value type is also
        /// checked for job interfaces.
        /// </summary>
        private readonly struct TypeToVisit
        {
            public readonly TypeReference Type;
            public readonly bool CollectStaticMethods;

            public TypeToVisit(TypeReference type, bool collectStaticMethods)
            {
                Type = type;
                CollectStaticMethods = collectStaticMethods;
            }
        }

        public void ValidateExternalToolChain()
        {
            // Delegates to the AOT compiler with the app options.
            _aotCompiler.ValidateExternalToolChain(Options);
        }

        public string DetermineLLVMBackend()
        {
            // Delegates to the AOT compiler with the app options and returns its answer.
            return _aotCompiler.DetermineLLVMBackend(Options);
        }

        /// <summary>
        /// Worker that turns library requests into linked outputs. It owns a private compiler
        /// queue, a result queue and a pool of CompilerThreads reading from them, all started in
        /// the constructor; Start only starts the thread that pulls library requests.
        /// </summary>
        private sealed class LibraryThread : IDisposable
        {
            private readonly BlockingCollection<LibraryCompilationRequest> _input;
            private readonly BlockingCollection<LibraryCompilationResult> _results;
            private readonly BlockingCollection<CompilerRequest> _compilerInput;
            private readonly BlockingCollection<CompilerResult> _compilerResults;

            private readonly int _threadId;
            private readonly Thread _thread;
            private readonly BclOptions _options;

            private readonly AssemblyLoader _rootAssemblyLoader;
            private readonly AotCompiler _aotCompiler;
            private readonly PortablePdbCache _pdbCache;
            private readonly bool _disableChunk;

            private readonly CompilerThread[] _compilerThreads;

            public readonly int NumCompilerThreads;

            public LibraryThread(int id, BlockingCollection<LibraryCompilationRequest> input, BlockingCollection<LibraryCompilationResult> results, BclOptions options, AssemblyLoader rootAssemblyLoader, PortablePdbCache pdbCache, ExtendedCompilerBackend sharedBackend, bool disableChunk)
            {
                _threadId = id;
                _options = options;
                _rootAssemblyLoader = rootAssemblyLoader;
                _pdbCache = pdbCache;
                _disableChunk = disableChunk;

                _input = input;
                _results = results;
                _compilerInput = new BlockingCollection<CompilerRequest>();
                _compilerResults = new BlockingCollection<CompilerResult>();

                // The shared backend is cast to a chain backend and its next backend to the
                // standard backend. This worker builds its own AOT compiler on that next backend.
                _aotCompiler = new AotCompiler((StandardCompilerBackend)((ChainCompilerBackend)sharedBackend).NextBackend, options);
                _thread = new Thread(Run)
                {
                    IsBackground = true,
                    Name = $"Burst AOT Compiler Thread #{_threadId}"
                };

                // Both ways of gathering methods produce a single library in single-library mode,
                // so its only library thread gets the full thread count for compiling. Per-job
                // mode spreads threads across library threads instead.
                NumCompilerThreads = _options.OutputMode == BclOutputMode.SingleLibrary ? _options.Threads : 1;
                _compilerThreads = new CompilerThread[NumCompilerThreads];
                for (int i = 0; i < NumCompilerThreads; i++)
                {
                    var t = new CompilerThread($"{_threadId}_{i}", _aotCompiler.Backend, _rootAssemblyLoader, _compilerInput, _compilerResults, _options, _aotCompiler.IntermediateOutputFolder, _pdbCache);
                    t.Start();
                    _compilerThreads[i] = t;
                }
            }

            public void Start()
            {
                _thread.Start();
            }

            void Run()
            {
                // Drains the shared library queue until it is completed and empty, posting one
                // result per request.
                foreach (var libraryRequest in _input.GetConsumingEnumerable())
                {
                    var result = Process(libraryRequest);
                    _results.Add(result);
                }
            }

            /// <summary>
            /// Splits the library's groups into compiler requests, waits for a result for each,
            /// then links the modules grouped by target CPU. It returns early with the first
            /// failure's exception, or with copied cache files when a request hits the cache.
            /// Otherwise, when a cache directory and hash exist, the link outputs are also stored
            /// in the cache.
            /// </summary>
            private LibraryCompilationResult Process(LibraryCompilationRequest libraryRequest)
            {
                var totalStopwatch = Stopwatch.StartNew();
                
                // Keep track of all the compiler requests, so we know when we're done sending data to the jobs
                var requests = new HashSet<CompilerRequest>();

                // Split up method name list into evenly sized chunks per thread
                int chunkSize = _options.ChunkSize;

                // Off Windows, the chunk size becomes the larger of the configured size and the
                // largest group's method count divided by that size. Example: configured 4 with
                // 100 methods gives max(25, 4) = 25; with 8 methods it stays max(2, 4) = 4.
                if (_options.Platform != TargetPlatform.Windows)
                {
                    int maxMethodCount = 0;
                    foreach (var group in libraryRequest.MethodGroups)
                    {
                        if (group.Methods.Count > maxMethodCount)
                        {
                            maxMethodCount = group.Methods.Count;
                        }
                    }

                    // Make sure the chunks don't get overly small when there are very few methods (for webgl: 8 methods = 4 threads x 2 chunks x 2 exported methods per chunk)
                    chunkSize = Math.Max(maxMethodCount / chunkSize, chunkSize);
                }

                // Determine whether we need to check whether the objects are cached
                var totalMethodCount = libraryRequest.MethodGroups.SelectMany(x => x.Methods.Select(y => y.LinkName)).Distinct().Count();
                // Distinct link names are counted across all groups, so one method compiled for
                // several targets still counts as one.
                var checkCache = totalMethodCount == 1; // only cache blobs that consist of just a single burst method

                var compilerRequestId = 0;
                var compilerRequests = new List<CompilerRequest>();
                var moduleGroups = new List<AotModuleGroup>();
                foreach (var group in libraryRequest.MethodGroups)
                {
                    // With chunking off, each group becomes one request; otherwise there is one
                    // request per chunk that Chunked produces with chunkSize.
                    var methodChunks = _disableChunk ? new[] { group.Methods.ToList() } : group.Methods.Chunked(chunkSize).ToArray();
                    foreach (var methodChunk in methodChunks)
                    {
                        // Requests for the same target CPU share one AotModuleGroup, so linking
                        // sees one group per CPU however many method groups or chunks feed it.
                        var moduleGroup =
                            moduleGroups.FirstOrDefault(m => m.TargetCpu == group.Options.Target);
                        if (moduleGroup == null)
                        {
                            moduleGroup = new AotModuleGroup(group.Options.Target);
                            moduleGroups.Add(moduleGroup);
                        }

                        // Request ids count up from zero across all groups of this library and
                        // later become the compiled modules' ids.
                        var request = new CompilerRequest(compilerRequestId, group, moduleGroup, group.Options, checkCache);
                        compilerRequestId++;
                        requests.Add(request);

                        foreach (var methodRef in methodChunk)
                        {
                            // Fully resolve method reference for crossing thread boundaries
                            var resolved = BclApp.FullyResolve(methodRef.MethodReference);
                            // Only the encoded string and link name are sent; the compiler thread
                            // resolves them in its own loader.
                            request.Methods.Add(new MethodReferenceNameWithLinkName(resolved.EncodeMethodToString(), methodRef.LinkName));
                        }

                        compilerRequests.Add(request);
                    }
                }

                // Set on the requests only after all are built, because the count of distinct
                // target CPUs is known only then.
                var isMultiCpu = moduleGroups.Count > 1;

                // Send requests to child threads for small modules
                foreach (var request in compilerRequests)
                {
                    request.IsMultiCpu = isMultiCpu;
                    _compilerInput.Add(request);
                }

                string moduleHash = null;
                var timings = new List<NativeCompilerTimings>();

                while (requests.Count > 0)
                {
                    // Wait for jobs to complete
                    var compilerResult = _compilerResults.Take();
                    if (_options.LogTimings)
                    {
                        timings.Add(compilerResult.Timings);
                    }

                    requests.Remove(compilerResult.Request);
                    if (compilerResult.CompilerException != null)
                    {
                        // The first failure ends processing. Its exception is returned to
                        // CompileAndLink, which rethrows it.
                        return new LibraryCompilationResult(libraryRequest, null) {CompilerException = compilerResult.CompilerException};
                    }

                    if (compilerResult.ModuleHash != null)
                    {
                        // The last non-null hash wins. Only requests that checked the cache set
                        // it.
                        moduleHash = compilerResult.ModuleHash;
                    }

                    var group = compilerResult.Request.Group;

                    // Exports collect on the method group, including those from cache hits.
                    group.ExportedFunctions.AddRange(compilerResult.Exports);

                    // Everything was cached, no need to link
                    if (compilerResult.CacheEntries.Count > 0)
                    {
                        var cacheEntries = new List<AotLinkOutput>();

                        foreach (var entry in compilerResult.CacheEntries)
                        {
                            // Cached files are copied to the library's object output path with
                            // each entry's extension and returned without linking. Backend time
                            // and total time are equal, and link time is zero.
                            var newPath =
                                Path.ChangeExtension(_options.GetObjectOutputPath(libraryRequest.NameSuffix), entry.FileExtension);
                            entry.CopyTo(newPath);
                            cacheEntries.Add(new AotLinkOutput(entry.OutputType, newPath, entry.PathType));
                        }

                        var totalTime = totalStopwatch.Elapsed;
                        
                        return new LibraryCompilationResult(libraryRequest, new BclLibraryResult(libraryRequest, cacheEntries, totalTime, TimeSpan.Zero, totalTime, true, null));
                    }

                    var aotModule = compilerResult.AotModule;
                    var moduleGroup = aotModule.Group;
                    // Each compiled module joins its CPU group for the link step.
                    moduleGroup.AotModules.Add(aotModule);
                }

                var backendTime = totalStopwatch.Elapsed;
                var linkTime = Stopwatch.StartNew();
                
                // Link the bitcode, create object file, and link native object files using archiver/linker
                var outputs = _aotCompiler.Link(moduleGroups, libraryRequest.NameSuffix, _options, Console.Out, Console.Error);

                var linkElapsed = linkTime.Elapsed;
                
                // If there is a cache directory store objects and the bitcode in the
                if (_options.CacheDirectory != null && moduleHash != null)
                {
                    foreach (var output in outputs)
                    {
                        // Each output is stored as the module hash plus its own extension, which
                        // is the hash.* pattern GetCacheEntries searches for.
                        var linkCachePath = Path.Combine(_options.CacheDirectory, moduleHash + output.FileExtension);
                        output.CopyTo(linkCachePath);
                    }
                }

                var elapsed = totalStopwatch.Elapsed;

                // The timings list is filled only with LogTimings on; otherwise the sum keeps its
                // initial values.
                var timingsSum = new NativeCompilerTimings();
                
                // Copy timings back to result
                foreach (var t in timings)
                {
                    timingsSum.ILCreateModule += t.ILCreateModule;
                    timingsSum.ILTransform += t.ILTransform;
                    timingsSum.ILAnalyzer += t.ILAnalyzer;
                    timingsSum.ILHash += t.ILHash;
                    timingsSum.IL2Module += t.IL2Module;
                    timingsSum.TargetModule += t.TargetModule;
                    timingsSum.StaticModule += t.StaticModule;
                    timingsSum.OptimizeModule += t.OptimizeModule;
                    timingsSum.CleanupModule += t.CleanupModule;
                    timingsSum.PrintBackend += t.PrintBackend; 
                    timingsSum.PrintModule += t.PrintModule;
                    timingsSum.VerifyModule += t.VerifyModule;
                    timingsSum.AsmDump += t.AsmDump;
                    timingsSum.ILDump += t.ILDump;
                    timingsSum.Initialize += t.Initialize;
                }

                var bclResult = new BclLibraryResult(libraryRequest, outputs, backendTime, linkElapsed, elapsed, false, timingsSum);
                            
                return new LibraryCompilationResult(libraryRequest, bclResult);
            }

            public void Dispose()
            {
                // Completing the compiler queue lets this worker's compiler threads finish their
                // loops; after that the AOT compiler is cleaned up.
                _compilerInput.CompleteAdding();
                _aotCompiler.Cleanup(_options);
            }
        }

        /// <summary>
        /// Request lets CompileAndLink remove the matching pending entry. LibraryResult is null
        /// when CompilerException is set.
        /// </summary>
        private class LibraryCompilationResult
        {
            public readonly LibraryCompilationRequest Request;
            public readonly BclLibraryResult LibraryResult;

            public LibraryCompilationResult(LibraryCompilationRequest request, BclLibraryResult libraryResult)
            {
                Request = request;
                LibraryResult = libraryResult;
            }
            public Exception CompilerException { get; set; }
        }

        /// <summary>
        /// Compiles one chunk of methods per request. It has its own assembly loader with the root
        /// loader's search directories, so it resolves encoded methods into its own Cecil objects.
        /// Only the final export remapping touches the shared root loader, and it does so under a
        /// lock.
        /// </summary>
        private sealed class CompilerThread
        {
            private readonly ExtendedCompilerBackend _sharedBackend;
            private readonly BlockingCollection<CompilerRequest> _input;
            private readonly BlockingCollection<CompilerResult> _results;
            private readonly AotCompilerOptions _options;
            private readonly string _intermediateOutputFolder;

            private readonly Thread _thread;

            private readonly AssemblyLoader _rootAssemblyLoader;
            private readonly AssemblyLoader _assemblyLoader;

            private AotCompiler _aotCompiler;
            
            public CompilerThread(string id, ExtendedCompilerBackend sharedBackend, AssemblyLoader rootAssemblyLoader, BlockingCollection<CompilerRequest> input, BlockingCollection<CompilerResult> results, AotCompilerOptions sharedOptions, string intermediateOutputFolder, PortablePdbCache pdbCacheReference)
            {
                _sharedBackend = sharedBackend;
                _input = input;
                _results = results;
                _options = sharedOptions;
                _intermediateOutputFolder = intermediateOutputFolder;
                _rootAssemblyLoader = rootAssemblyLoader;
                _assemblyLoader = new AssemblyLoader(pdbCacheReference);
                foreach (var searchDirectory in rootAssemblyLoader.GetSearchDirectories())
                {
                    _assemblyLoader.AddSearchDirectory(searchDirectory);
                }

                _thread = new Thread(Run) {IsBackground = true, Name = "Burst AOT Compiler Thread #" + id};
            }

            public void Start()
            {
                _thread.Start();
            }

            /// <summary>
            /// Exactly one result is posted per request taken, which the library thread's counting
            /// wait relies on.
            /// </summary>
            void Run()
            {
                foreach (var request in _input.GetConsumingEnumerable())
                {
                    var result = Compile(request);
                    _results.Add(result);
                }
            }

            /// <summary>
            /// Decodes and resolves the request's methods. Then, under a lock on the backend, it
            /// either returns cache hits or compiles the methods into an AotModule written to the
            /// intermediate folder. Any exception is stored in the result instead of being thrown,
            /// so the library thread always gets a result back.
            /// </summary>
            private CompilerResult Compile(CompilerRequest request)
            {
                // Created on this worker's first request and reused afterwards.
                if (_aotCompiler == null)
                {
                    _aotCompiler = new AotCompiler((StandardCompilerBackend)((ChainCompilerBackend)_sharedBackend).NextBackend, _options);
                }

                var result = new CompilerResult(request);

                try
                {
                    var methodRefs = new List<MethodReferenceWithLinkName>();
                    foreach (var method in request.Methods)
                    {
                        var methodReferenceString = method.EncodedMethodReference.DecodeMethodFromString();
                        methodRefs.Add(new MethodReferenceWithLinkName(_assemblyLoader.Resolve(methodReferenceString), method.LinkName, null));
                    }

                    // Lock on the backend in case any backends are constructing types
                    lock (_aotCompiler.Backend)
                    {
                        // Update object type
                        request.Options.UpdateObjectFormatFromPlatform();

                        // I got so close to not having to instantiate this thing per thread, but LLVM isn't thread-safe
                        var nativeCompiler = new NativeCompiler(methodRefs.ToArray(), request.Options, _aotCompiler.Backend);

                        // The request's options object belongs to its method group and is shared
                        // by every chunk of that group, so it is updated inside the lock.
                        if ((request.Options.DumpFlags & NativeCompilerDumpFlags.IL) != 0)
                        {
                            nativeCompiler.DumpIL();
                        }

                        Burst.Backend.Module module;
                        // The cache is consulted only for single-method libraries with a cache
                        // directory set; the hash is computed before any compilation.
                        if (request.CheckCache && request.Options.CacheDirectory != null)
                        {
                            var hash = nativeCompiler.ComputeHash();
                            result.CacheEntries.AddRange(GetCacheEntries(request.Options, hash));
                            result.ModuleHash = hash.ToString();
                            if (result.CacheEntries.Count > 0)
                            {
                                // If we got a module, let's dump the functions inside..
                                // We need to be able to dump functions, otherwise the LTO will
                                // remove the code because it assumes it is never called
                                foreach (var m in methodRefs)
                                {
                                    result.Exports.Add(new FunctionExport(m.LinkName, m.MethodReference));
                                }

                                // Everything was in the cache, we can return immediately.
                                return result;
                            }
                        }

                        // Compile IL to object or bitcode (later linked with compiler)
                        module = nativeCompiler.Compile();

                        result.Exports.AddRange(nativeCompiler.ExportedFunctions);

                        // The module records its methods, request id and CPU group, gets the
                        // library's multi-CPU flag through TransformSingleToMulti, and is written
                        // to the intermediate folder before the result is posted.
                        var aotModule = new AotModule(nativeCompiler.Backend, nativeCompiler.TargetMachine, module, request.Options);
                        aotModule.Methods.AddRange(methodRefs);
                        aotModule.Id = request.Id.ToString();
                        aotModule.Group = request.ModuleGroup;
                        aotModule.TransformSingleToMulti(request.IsMultiCpu);
                        aotModule.WriteModuleToDisk(_intermediateOutputFolder);

                        result.AotModule = aotModule;

                        // Due to LLVM's non-threadsafe nature, synchronize access to the rootAssemblyLoader
                        lock (_rootAssemblyLoader)
                        {
                            // Exports refer to methods from this thread's loader, so each is
                            // re-encoded and resolved in the root loader. The result then refers
                            // to the root loader's objects.
                            foreach (var export in result.Exports)
                            {
                                var resMethod = BclApp.FullyResolve(export.Method);
                                var methodRef = resMethod.EncodeMethodToString().DecodeMethodFromString();
                                export.Method = _rootAssemblyLoader.Resolve(methodRef);
                            }
                        }
                        
                        result.Timings = nativeCompiler.Timings;
                    }
                }
                catch (Exception ex)
                {
                    result.CompilerException = ex;
                }

                return result;
            }

            /// <summary>
            /// Looks for files and directories named after the hash with any extension, creating
            /// the cache folder if needed. Example: hash H matches a file H.o as an object file and
            /// a directory H.lib as a static-library path. An empty list means a miss.
            /// </summary>
            private static List<AotLinkOutput> GetCacheEntries(BclOptions options, Hash128 moduleHash)
            {
                var cacheFolder = Path.Combine(Environment.CurrentDirectory, options.CacheDirectory);
                if (!Directory.Exists(cacheFolder))
                {
                    Directory.CreateDirectory(cacheFolder);
                }

                var results = new List<AotLinkOutput>();

                // We need to support multiple extensions, so we just search for the beginning
                var searchPattern = moduleHash + ".*";
                var cacheFiles = Directory.GetFiles(cacheFolder, searchPattern);
                results.AddRange(cacheFiles.Select(x => new AotLinkOutput(AotLinkOutputType.ObjectFile, x)));
                
                var folders = Directory.GetDirectories(cacheFolder, searchPattern);
                results.AddRange(folders.Select(x => new AotLinkOutput(AotLinkOutputType.ObjectFile, x, AotLinkOutputPathType.StaticLibrary)));

                return results;
            }
        }

        /// <summary>
        /// One chunk of one method group for one CPU: Group receives the exports and ModuleGroup
        /// the compiled module. Options is the group's own options object, not a copy.
        /// </summary>
        private class CompilerRequest
        {
            public CompilerRequest(int id, MethodGroup group, AotModuleGroup moduleGroup, BclOptions options, bool checkCache)
            {
                Id = id;
                Group = group;
                ModuleGroup = moduleGroup;
                Options = options;
                Methods = new List<MethodReferenceNameWithLinkName>();
                CheckCache = checkCache;
            }

            public int Id { get; }

            public List<MethodReferenceNameWithLinkName> Methods { get; }

            public MethodGroup Group { get; }

            public bool IsMultiCpu { get; set; }

            public AotModuleGroup ModuleGroup { get; }

            public BclOptions Options { get; }

            public bool CheckCache { get; }
        }

        /// <summary>
        /// Exactly one is produced per request. A non-empty CacheEntries means a cache hit with no
        /// AotModule; otherwise AotModule holds the compiled module unless CompilerException is
        /// set.
        /// </summary>
        private class CompilerResult
        {
            public readonly CompilerRequest Request;

            public readonly List<FunctionExport> Exports;

            public CompilerResult(CompilerRequest request)
            {
                Request = request;
                Exports = new List<FunctionExport>();
                CacheEntries = new List<AotLinkOutput>();
            }

            public AotModule AotModule { get; set; }

            public Exception CompilerException { get; set; }

            public List<AotLinkOutput> CacheEntries { get; }

            public string ModuleHash { get; set; }

            public NativeCompilerTimings Timings { get; set; }
        }

        /// <summary>
        /// Holds a method reference along with its desired link name for the linker.
        /// </summary>
        private readonly struct MethodReferenceNameWithLinkName
        {
            /// <summary>
            /// Encoded string form, which each compiler thread decodes and resolves in its own
            /// loader.
            /// </summary>
            public readonly string EncodedMethodReference;
            public readonly string LinkName;

            public MethodReferenceNameWithLinkName(string encodedMethodReference, string linkName)
            {
                EncodedMethodReference = encodedMethodReference;
                LinkName = linkName;
            }

            public override string ToString()
            {
                return $"EncodedMethodReference: {EncodedMethodReference}, LinkName: {LinkName}";
            }
        }
    }
}
