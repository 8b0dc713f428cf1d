// Stand-in for the compiler core's IL compiler: only the native type layout that the front end's
// job marshalling asks for (CompileType(...).Size).
using System;
using Burst.Backend;
using Burst.Compiler.IL.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Unity.IL2CPP.ILPreProcessor;

namespace Burst.Compiler.IL
{
    /// <summary>How a compiled type is used: the job layouts are used by value.</summary>
    public enum TypeUsage
    {
        /// <summary>The type's own storage, laid out in place.</summary>
        Value,
    }

    /// <summary>The native layout of a compiled type.</summary>
    public sealed class CompiledType
    {
        /// <summary>Creates a layout.</summary>
        public CompiledType(long size, long alignment)
        {
            Size = size;
            Alignment = alignment;
        }

        /// <summary>Size in bytes, a multiple of the alignment.</summary>
        public long Size { get; }

        /// <summary>Alignment in bytes.</summary>
        public long Alignment { get; }
    }

    /// <summary>Computes native layouts of value types for a target machine.</summary>
    public sealed class ILCompiler
    {
        private readonly TargetMachine _targetMachine;

        /// <summary>Creates a compiler for the given target; the layout needs only its pointer size.</summary>
        public ILCompiler(ExtendedCompilerBackend backend, TargetMachine targetMachine, DiagnosticBag diagnostics)
        {
            _targetMachine = targetMachine ?? throw new ArgumentNullException(nameof(targetMachine));
        }

        /// <summary>
        /// Lays out the type: primitives at their size (bool as 1 byte), pointers and references at
        /// the target pointer size, structs as their instance fields in sequence, each at its
        /// natural alignment, with generic fields substituted.
        /// </summary>
        public CompiledType CompileType(TypeReference type, TypeUsage usage)
        {
            switch (type.MetadataType)
            {
                case MetadataType.Boolean:
                case MetadataType.SByte:
                case MetadataType.Byte:
                    return new CompiledType(1, 1);
                case MetadataType.Char:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                    return new CompiledType(2, 2);
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Single:
                    return new CompiledType(4, 4);
                case MetadataType.Int64:
                case MetadataType.UInt64:
                case MetadataType.Double:
                    return new CompiledType(8, 8);
            }

            var typeDef = type.IsPointer || type.IsByReference ? null : type.Resolve();
            if (typeDef == null || !typeDef.IsValueType || type.MetadataType == MetadataType.IntPtr || type.MetadataType == MetadataType.UIntPtr)
            {
                return new CompiledType(_targetMachine.PointerSize, _targetMachine.PointerSize);
            }

            if (typeDef.IsEnum)
            {
                return CompileType(typeDef.GetEnumUnderlyingType(), usage);
            }

            var resolver = TypeResolver.For(type);
            long size = 0;
            long alignment = 1;
            foreach (var field in typeDef.Fields)
            {
                if (field.IsStatic)
                {
                    continue;
                }

                var fieldLayout = CompileType(resolver.Resolve(field.FieldType), usage);
                size = Align(size, fieldLayout.Alignment) + fieldLayout.Size;
                alignment = Math.Max(alignment, fieldLayout.Alignment);
            }

            return new CompiledType(Math.Max(Align(size, alignment), 1), alignment);
        }

        private static long Align(long offset, long alignment)
        {
            return (offset + alignment - 1) / alignment * alignment;
        }
    }
}
