// Stand-in for the compiler core of the ahead-of-time compiler: the text form of a method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Unity.IL2CPP.ILPreProcessor;

namespace Burst.Compiler.IL.Helpers
{
    /// <summary>
    /// Text form of a method, free of shell metacharacters except the brackets of generic arguments:
    /// <c>Type::Name</c>, then <c>:Param,Param</c> when it has parameters. A type is
    /// <c>Namespace.Type/Nested@Assembly</c> (names without their generic arity), followed by
    /// <c>[Arg,Arg]</c> for a generic instance; <c>ref:</c>, <c>ptr:</c> and <c>arr:</c> before a type
    /// make a by-ref, pointer or array of it. Example:
    /// <c>Example.Maths@Example::Scale:ptr:System.Single@System.Private.CoreLib,System.Int32@System.Private.CoreLib</c>.
    /// </summary>
    public static class MethodText
    {
        /// <summary>The text form of <paramref name="method"/>; generic parameters of its declaring type are substituted.</summary>
        public static string EncodeMethodToString(this MethodReference method)
        {
            var resolver = TypeResolver.For(method.DeclaringType);
            var text = EncodeType(method.DeclaringType) + "::" + method.Name;
            return method.HasParameters ? text + ":" + string.Join(",", method.Parameters.Select(p => EncodeType(resolver.Resolve(p.ParameterType)))) : text;
        }

        /// <summary>Parses the text form; <see cref="AssemblyLoader.Resolve(DecodedMethod)"/> finds the method.</summary>
        /// <exception cref="CompilerException">The text is not a method's text form.</exception>
        public static DecodedMethod DecodeMethodFromString(this string text)
        {
            var position = 0;
            var declaringType = ParseType(text, ref position);
            Expect(text, ref position, "::");
            var end = text.IndexOf(':', position);
            var name = end < 0 ? text.Substring(position) : text.Substring(position, end - position);
            position += name.Length;
            var parameters = new List<DecodedType>();
            if (position < text.Length)
            {
                do
                {
                    position++;
                    parameters.Add(ParseType(text, ref position));
                } while (position < text.Length && text[position] == ',');
            }

            if (name.Length == 0 || position != text.Length)
                throw new CompilerException($"Invalid method text `{text}` at {position}");
            return new DecodedMethod(text, declaringType, name, parameters);
        }

        /// <summary>The text form of a type (see <see cref="MethodText"/>).</summary>
        public static string EncodeType(TypeReference type)
        {
            switch (type)
            {
                case ByReferenceType byRef:
                    return "ref:" + EncodeType(byRef.ElementType);
                case PointerType pointer:
                    return "ptr:" + EncodeType(pointer.ElementType);
                case ArrayType array:
                    return "arr:" + EncodeType(array.ElementType);
                case IModifierType modifier:
                    return EncodeType(modifier.ElementType);
                case GenericInstanceType git:
                    return EncodeType(git.ElementType) + "[" + string.Join(",", git.GenericArguments.Select(EncodeType)) + "]";
                case GenericParameter:
                    throw new ArgumentException($"The type `{type.FullName}` is not fully resolved");
            }

            var definition = type.StrictResolve();
            return StripArity(definition.FullName) + "@" + definition.Module.Assembly.Name.Name;
        }

        /// <summary>A Cecil type name without the generic arity suffixes.</summary>
        public static string StripArity(string name) => Regex.Replace(name, "`[0-9]+", "");

        private static DecodedType ParseType(string text, ref int position)
        {
            foreach (var wrapper in new[] { "ref", "ptr", "arr" })
            {
                if (string.CompareOrdinal(text, position, wrapper + ":", 0, 4) == 0)
                {
                    position += 4;
                    return new DecodedType(wrapper, ParseType(text, ref position));
                }
            }

            var at = text.IndexOf('@', position);
            if (at <= position)
                throw new CompilerException($"Invalid method text `{text}`: expected a type at {position}");
            var name = text.Substring(position, at - position);
            position = at + 1;
            var end = text.IndexOfAny(new[] { '[', ']', ',', ':' }, position);
            end = end < 0 ? text.Length : end;
            var assembly = text.Substring(position, end - position);
            position = end;
            var arguments = new List<DecodedType>();
            if (position < text.Length && text[position] == '[')
            {
                do
                {
                    position++;
                    arguments.Add(ParseType(text, ref position));
                } while (position < text.Length && text[position] == ',');
                Expect(text, ref position, "]");
            }

            return new DecodedType(name, assembly, arguments);
        }

        private static void Expect(string text, ref int position, string expected)
        {
            if (string.CompareOrdinal(text, position, expected, 0, expected.Length) != 0)
                throw new CompilerException($"Invalid method text `{text}`: expected `{expected}` at {position}");
            position += expected.Length;
        }
    }

    /// <summary>A method named in text form.</summary>
    public sealed class DecodedMethod
    {
        private readonly string _text;

        internal DecodedMethod(string text, DecodedType declaringType, string name, IReadOnlyList<DecodedType> parameters)
        {
            _text = text;
            DeclaringType = declaringType;
            Name = name;
            Parameters = parameters;
        }

        /// <summary>Declaring type.</summary>
        public DecodedType DeclaringType { get; }

        /// <summary>Method name.</summary>
        public string Name { get; }

        /// <summary>Parameter types.</summary>
        public IReadOnlyList<DecodedType> Parameters { get; }

        /// <summary>The text form.</summary>
        public override string ToString() => _text;
    }

    /// <summary>A type named in text form: a named type with its generic arguments, or a by-ref, pointer or array of a type.</summary>
    public sealed class DecodedType
    {
        internal DecodedType(string name, string assembly, IReadOnlyList<DecodedType> arguments)
        {
            Name = name;
            Assembly = assembly;
            Arguments = arguments;
        }

        internal DecodedType(string wrapper, DecodedType element)
        {
            Wrapper = wrapper;
            Element = element;
            Arguments = Array.Empty<DecodedType>();
        }

        /// <summary>Full name without generic arity (named type).</summary>
        public string Name { get; }

        /// <summary>Simple name of the assembly (named type).</summary>
        public string Assembly { get; }

        /// <summary>Generic arguments (named type).</summary>
        public IReadOnlyList<DecodedType> Arguments { get; }

        /// <summary><c>ref</c>, <c>ptr</c> or <c>arr</c> around <see cref="Element"/>; null for a named type.</summary>
        public string Wrapper { get; }

        /// <summary>The wrapped type.</summary>
        public DecodedType Element { get; }

        /// <summary>The text form.</summary>
        public override string ToString() => Wrapper != null
            ? Wrapper + ":" + Element
            : Name + "@" + Assembly + (Arguments.Count > 0 ? "[" + string.Join(",", Arguments) + "]" : "");
    }
}
