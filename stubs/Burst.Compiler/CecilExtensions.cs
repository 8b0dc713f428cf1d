// Stand-in for the compiler core of the ahead-of-time compiler: Cecil helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Burst.Compiler.IL.Diagnostics;
using Mono.Cecil;

namespace Burst.Compiler.IL.Helpers
{
    /// <summary>Helpers over Cecil references.</summary>
    public static class CecilExtensions
    {
        /// <summary>The definition of <paramref name="type"/>, or a <see cref="CompilerExceptionAssemblyResolution"/>.</summary>
        public static TypeDefinition StrictResolve(this TypeReference type)
        {
            try
            {
                return type.Resolve() ?? throw new CompilerExceptionAssemblyResolution(DiagnosticId.ERR_UnableToResolveType,
                    new object[] { type.FullName, "not found in its assembly" });
            }
            catch (AssemblyResolutionException ex)
            {
                throw new CompilerExceptionAssemblyResolution(DiagnosticId.ERR_UnableToResolveType, new object[] { type.FullName, ex.Message }, ex);
            }
        }

        /// <summary>Whether the resolved type is a value type (false for pointers, by-refs, arrays and generic parameters).</summary>
        public static bool IsValueType(this TypeReference type) =>
            !(type.IsGenericParameter || type.IsPointer || type.IsByReference || type.IsArray) && type.StrictResolve().IsValueType;

        /// <summary><paramref name="type"/> with every part imported into <paramref name="module"/>.</summary>
        public static TypeReference CreateImportedType(ModuleDefinition module, TypeReference type)
        {
            switch (type)
            {
                case GenericInstanceType git:
                    var result = new GenericInstanceType(CreateImportedType(module, git.ElementType));
                    foreach (var argument in git.GenericArguments)
                        result.GenericArguments.Add(CreateImportedType(module, argument));
                    return result;
                case ByReferenceType byRef:
                    return new ByReferenceType(CreateImportedType(module, byRef.ElementType));
                case PointerType pointer:
                    return new PointerType(CreateImportedType(module, pointer.ElementType));
                case ArrayType array:
                    return new ArrayType(CreateImportedType(module, array.ElementType), array.Rank);
                case GenericParameter:
                    return type;
                default:
                    return module.ImportReference(type);
            }
        }

        /// <summary><paramref name="type"/> with every part imported into <paramref name="module"/>.</summary>
        public static TypeReference CreateImportedType(this TypeReference type, ModuleDefinition module) => CreateImportedType(module, type);

        /// <summary>A reference to <paramref name="field"/> with its types imported into <paramref name="module"/>.</summary>
        public static FieldReference CreateImportedType(this FieldReference field, ModuleDefinition module) =>
            new FieldReference(field.Name, CreateImportedType(module, field.FieldType), CreateImportedType(module, field.DeclaringType));

        /// <summary>The type named <paramref name="typeName"/> (Cecil form) in the loaded assembly named <paramref name="assemblyName"/>, following forwarders.</summary>
        public static TypeDefinition GetTypeByName(this IEnumerable<AssemblyDefinition> assemblies, string assemblyName, string typeName)
        {
            var assembly = assemblies.FirstOrDefault(a => a.Name.Name == assemblyName)
                ?? throw new CompilerException($"The assembly `{assemblyName}` is not loaded");
            return FindType(assembly.MainModule, typeName)
                ?? throw new CompilerException($"The type `{typeName}` was not found in assembly `{assemblyName}`");
        }

        /// <summary>A type of <paramref name="module"/> by full name, or one it forwards; null when missing.</summary>
        internal static TypeDefinition FindType(ModuleDefinition module, string fullName) =>
            module.GetType(fullName) ?? module.ExportedTypes.FirstOrDefault(e => e.FullName == fullName)?.Resolve();

        /// <summary>The full name with every character that is not a letter, digit or underscore made an underscore.</summary>
        public static string SanitizeTypeName(this TypeReference type) => Regex.Replace(type.FullName, "[^A-Za-z0-9_]", "_");

        /// <summary>Splits <paramref name="source"/> into lists of at most <paramref name="size"/> items.</summary>
        public static IEnumerable<List<T>> Chunked<T>(this IEnumerable<T> source, int size)
        {
            var chunk = new List<T>(size);
            foreach (var item in source)
            {
                chunk.Add(item);
                if (chunk.Count == size)
                {
                    yield return chunk;
                    chunk = new List<T>(size);
                }
            }

            if (chunk.Count > 0)
                yield return chunk;
        }
    }

    /// <summary>Internal checks.</summary>
    public static class Guard
    {
        /// <summary>Throws an <see cref="AssertionException"/> when <paramref name="condition"/> is false.</summary>
        public static void Assert(bool condition)
        {
            if (!condition)
                throw new AssertionException("Assertion failed");
        }
    }
}
