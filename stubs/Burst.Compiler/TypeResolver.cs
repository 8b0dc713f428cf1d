// Stand-in for the compiler core of the ahead-of-time compiler: generic substitution.
using System.Collections.Generic;
using Burst.Compiler.IL.Helpers;
using Mono.Cecil;

namespace Unity.IL2CPP.ILPreProcessor
{
    /// <summary>
    /// Substitutes the generic parameters of a type (and of a method) by the arguments of its
    /// generic instance. Member references keep their signatures and get the resolved declaring type.
    /// </summary>
    public sealed class TypeResolver
    {
        private readonly GenericInstanceType _type;
        private readonly GenericInstanceMethod _method;

        private TypeResolver(TypeReference type, MethodReference method)
        {
            _type = type as GenericInstanceType;
            _method = method as GenericInstanceMethod;
        }

        /// <summary>A resolver for the generic arguments of <paramref name="type"/>.</summary>
        public static TypeResolver For(TypeReference type) => new TypeResolver(type, null);

        /// <summary>A resolver for the generic arguments of <paramref name="type"/> and <paramref name="method"/>.</summary>
        public static TypeResolver For(TypeReference type, MethodReference method) => new TypeResolver(type, method);

        /// <summary><paramref name="type"/> with the generic parameters substituted; the open definition of the context type becomes the context type.</summary>
        public TypeReference Resolve(TypeReference type)
        {
            switch (type)
            {
                case null:
                    return null;
                case GenericParameter parameter:
                    var arguments = parameter.Type == GenericParameterType.Type ? _type?.GenericArguments : _method?.GenericArguments;
                    return arguments != null && parameter.Position < arguments.Count ? arguments[parameter.Position] : parameter;
                case GenericInstanceType git:
                    if (!git.ContainsGenericParameter)
                        return git;
                    var result = new GenericInstanceType(git.ElementType);
                    foreach (var argument in git.GenericArguments)
                        result.GenericArguments.Add(Resolve(argument));
                    return result;
                case ByReferenceType byRef:
                    return byRef.ContainsGenericParameter ? new ByReferenceType(Resolve(byRef.ElementType)) : byRef;
                case PointerType pointer:
                    return pointer.ContainsGenericParameter ? new PointerType(Resolve(pointer.ElementType)) : pointer;
                case ArrayType array:
                    return array.ContainsGenericParameter ? new ArrayType(Resolve(array.ElementType), array.Rank) : array;
                case RequiredModifierType modifier:
                    return new RequiredModifierType(modifier.ModifierType, Resolve(modifier.ElementType));
                case OptionalModifierType modifier:
                    return new OptionalModifierType(modifier.ModifierType, Resolve(modifier.ElementType));
                case TypeSpecification:
                    return type;
                default:
                    return _type != null && type.HasGenericParameters && _type.ElementType.FullName == type.FullName ? _type : type;
            }
        }

        /// <summary>A reference to <paramref name="method"/> on its resolved declaring type, with resolved generic arguments.</summary>
        public MethodReference Resolve(MethodReference method)
        {
            if (method == null)
                return null;

            var declaringType = Resolve(method.DeclaringType);
            var instance = method as GenericInstanceMethod;
            if (declaringType == method.DeclaringType && instance == null)
                return method;

            var element = instance?.ElementMethod ?? method;
            var result = new MethodReference(element.Name, element.ReturnType, declaringType)
            {
                HasThis = element.HasThis,
                ExplicitThis = element.ExplicitThis,
                CallingConvention = element.CallingConvention,
            };
            foreach (var parameter in element.GenericParameters)
                result.GenericParameters.Add(new GenericParameter(parameter.Name, result));
            foreach (var parameter in element.Parameters)
                result.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
            if (instance == null)
                return result;

            var resultInstance = new GenericInstanceMethod(result);
            foreach (var argument in instance.GenericArguments)
                resultInstance.GenericArguments.Add(Resolve(argument));
            return resultInstance;
        }

        /// <summary>A reference to <paramref name="field"/> on its resolved declaring type.</summary>
        public FieldReference Resolve(FieldReference field)
        {
            var declaringType = Resolve(field.DeclaringType);
            return declaringType == field.DeclaringType ? field : new FieldReference(field.Name, field.FieldType, declaringType);
        }
    }
}

namespace Burst.Compiler.IL.Helpers
{
    /// <summary>The generic arguments of a type, to substitute in types used inside it.</summary>
    public sealed class GenericContext
    {
        private readonly Unity.IL2CPP.ILPreProcessor.TypeResolver _resolver;

        private GenericContext(TypeReference type)
        {
            _resolver = Unity.IL2CPP.ILPreProcessor.TypeResolver.For(type);
        }

        /// <summary>The context of <paramref name="type"/>.</summary>
        public static GenericContext From(TypeReference type) => new GenericContext(type);

        /// <summary><paramref name="type"/> with the context's generic parameters substituted.</summary>
        public TypeReference Resolve(TypeReference type) => _resolver.Resolve(type);
    }
}
