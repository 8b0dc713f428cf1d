// Stand-in for the compiler core of the ahead-of-time compiler: assembly loading and debug symbols.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst.Compiler.IL.DebugInfo;
using Burst.Compiler.IL.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Burst.Compiler.IL.DebugInfo
{
    /// <summary>Finds portable pdbs beside an assembly or in search folders.</summary>
    public sealed class PortablePdbCache
    {
        private readonly List<string> _searchPaths;

        /// <summary>Creates the cache over <paramref name="searchPaths"/> (may be null).</summary>
        public PortablePdbCache(IEnumerable<string> searchPaths)
        {
            _searchPaths = searchPaths?.ToList() ?? new List<string>();
        }

        /// <summary>The pdb of <paramref name="assemblyPath"/>: beside it, else in the first search path holding one; null when none.</summary>
        public string FindPdb(string assemblyPath)
        {
            var fileName = Path.GetFileNameWithoutExtension(assemblyPath) + ".pdb";
            return new[] { Path.GetDirectoryName(assemblyPath) }.Concat(_searchPaths)
                .Select(folder => Path.Combine(folder, fileName))
                .FirstOrDefault(File.Exists);
        }
    }
}

namespace Burst.Compiler.IL.Helpers
{
    /// <summary>
    /// Loads assemblies from files and resolves references by simple name, one definition per
    /// name: first in the search directories, then among the running runtime's assemblies.
    /// </summary>
    public sealed class AssemblyLoader : IAssemblyResolver
    {
        private static readonly Lazy<Dictionary<string, string>> PlatformAssemblies = new(() =>
            ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));

        private readonly PortablePdbCache _pdbCache;
        private readonly List<string> _searchDirectories = new List<string>();
        private readonly Dictionary<string, AssemblyDefinition> _assemblies = new Dictionary<string, AssemblyDefinition>();

        /// <summary>Creates a loader taking pdbs from <paramref name="pdbCache"/>.</summary>
        public AssemblyLoader(PortablePdbCache pdbCache)
        {
            _pdbCache = pdbCache;
        }

        /// <summary>Whether debug symbols are read with the assemblies.</summary>
        public bool LoadDebugSymbols { get; set; }

        /// <summary>Adds a folder to search references in.</summary>
        public void AddSearchDirectory(string directory)
        {
            lock (_assemblies)
            {
                if (!_searchDirectories.Contains(directory))
                    _searchDirectories.Add(directory);
            }
        }

        /// <summary>The search folders in order.</summary>
        public string[] GetSearchDirectories()
        {
            lock (_assemblies)
                return _searchDirectories.ToArray();
        }

        /// <summary>Loads the assembly at <paramref name="path"/>, or returns the one already loaded under its name.</summary>
        public AssemblyDefinition LoadFromFile(string path)
        {
            lock (_assemblies)
            {
                var parameters = new ReaderParameters { AssemblyResolver = this, InMemory = true };
                var pdb = LoadDebugSymbols ? _pdbCache.FindPdb(path) : null;
                if (pdb != null)
                {
                    parameters.ReadSymbols = true;
                    parameters.SymbolReaderProvider = new PortablePdbReaderProvider();
                    parameters.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
                }

                var assembly = AssemblyDefinition.ReadAssembly(path, parameters);
                if (_assemblies.TryGetValue(assembly.Name.Name, out var loaded))
                {
                    assembly.Dispose();
                    return loaded;
                }

                _assemblies.Add(assembly.Name.Name, assembly);
                return assembly;
            }
        }

        /// <summary>The assembly named <paramref name="name"/> (its simple name only counts).</summary>
        /// <exception cref="AssemblyResolutionException">No such assembly is found.</exception>
        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            lock (_assemblies)
            {
                if (_assemblies.TryGetValue(name.Name, out var loaded))
                    return loaded;

                var path = _searchDirectories
                    .SelectMany(folder => new[] { ".dll", ".exe" }.Select(extension => Path.Combine(folder, name.Name + extension)))
                    .FirstOrDefault(File.Exists);
                if (path == null && !PlatformAssemblies.Value.TryGetValue(name.Name, out path))
                    throw new AssemblyResolutionException(name);
                return LoadFromFile(path);
            }
        }

        /// <summary>As <see cref="Resolve(AssemblyNameReference)"/>; the loader's own reading parameters are used.</summary>
        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters) => Resolve(name);

        /// <summary>A reference to the method <paramref name="method"/> names, in this loader's assemblies.</summary>
        public MethodReference Resolve(DecodedMethod method)
        {
            var declaringType = ResolveType(method.DeclaringType);
            var resolver = Unity.IL2CPP.ILPreProcessor.TypeResolver.For(declaringType);
            var parameters = method.Parameters.Select(p => MethodText.EncodeType(ResolveType(p))).ToList();
            var match = declaringType.StrictResolve().Methods.FirstOrDefault(m => m.Name == method.Name && !m.HasGenericParameters &&
                m.Parameters.Select(p => MethodText.EncodeType(resolver.Resolve(p.ParameterType))).SequenceEqual(parameters));
            return resolver.Resolve(match) ?? throw new CompilerException($"The method `{method}` was not found");
        }

        private TypeReference ResolveType(DecodedType type)
        {
            switch (type.Wrapper)
            {
                case "ref":
                    return new ByReferenceType(ResolveType(type.Element));
                case "ptr":
                    return new PointerType(ResolveType(type.Element));
                case "arr":
                    return new ArrayType(ResolveType(type.Element));
            }

            var module = Resolve(new AssemblyNameReference(type.Assembly, null)).MainModule;
            var definition = type.Arguments.Count == 0
                ? CecilExtensions.FindType(module, type.Name)
                : module.GetTypes().FirstOrDefault(t => t.GenericParameters.Count == type.Arguments.Count && MethodText.StripArity(t.FullName) == type.Name);
            if (definition == null)
                throw new CompilerException($"The type `{type}` was not found");
            if (type.Arguments.Count == 0)
                return definition;

            var instance = new GenericInstanceType(definition);
            foreach (var argument in type.Arguments)
                instance.GenericArguments.Add(ResolveType(argument));
            return instance;
        }

        /// <summary>Disposes the loaded assemblies.</summary>
        public void Dispose()
        {
            lock (_assemblies)
            {
                foreach (var assembly in _assemblies.Values)
                    assembly.Dispose();
                _assemblies.Clear();
            }
        }
    }
}
