using System;
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.ILPreProcessor;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Burst.Compiler.IL.Helpers;
using Burst.Compiler.IL.Diagnostics;

namespace Burst.Bcl
{
    public static class MarshallingForDotsRuntime
    {
        private const string MarshallingTypeSuffix = "_Marshaler";
        private const string MarshallingTypesNamespace = "BurstMarshallingTypes";

        private static Dictionary<string, TypeReference> _marshalTypeCache;
        private static HashSet<TypeReference> _promotedTypeCache;
        
        private static PointerType _pointerType;
        private static MethodDefinition _monoPInvokeAttributeCtorDef;
        private static TypeReference _valueTypeRef;
        private static TypeDefinition _systemTypeDef;

        /// <summary>
        /// This must run before any other member, since the caches and resolved references are all
        /// set here. Calling it again resets the caches, which is needed because cached type
        /// references belong to the previous run's modules.
        /// </summary>
        public static void Initialize(List<AssemblyDefinition> loadedAssemblies)
        {
            // Clear type cache between invocations of burst
            _marshalTypeCache = new Dictionary<string, TypeReference>();
            _promotedTypeCache = new HashSet<TypeReference>();
            
            // Finds required ctor definitions for generating marshal methods with burst support
            var systemVoidType = loadedAssemblies.GetTypeByName("mscorlib", "System.Void");
            _pointerType = systemVoidType.MakePointerType();
            
            var monoPInvokeAttributeDef = loadedAssemblies.GetTypeByName("Unity.ZeroJobs", "Unity.Jobs.MonoPInvokeCallbackAttribute");
            _monoPInvokeAttributeCtorDef = monoPInvokeAttributeDef.GetConstructors().First();

            _valueTypeRef = loadedAssemblies.GetTypeByName("mscorlib", "System.ValueType");

            var systemType = loadedAssemblies.GetTypeByName("mscorlib", "System.Type");
            _systemTypeDef = systemType.Resolve();
        }

        public static bool GenerateMarshalJobType(ModuleDefinition module, TypeReference jobDataType, out TypeReference burstableJobDataType)
        {
            burstableJobDataType = GenerateMarshalJobTypeHelper(module, jobDataType, jobDataType);
            // The result is true only when a distinct marshal type was produced. If it is false,
            // the out value is the job type itself.
            return burstableJobDataType != jobDataType;
        }
        
        private static TypeReference GenerateMarshalJobTypeHelper(ModuleDefinition module, TypeReference typeRef, TypeReference jobType)
        {
            switch (typeRef.MetadataType)
            {
                // Lower bool to native byte representation
                case MetadataType.Boolean:
                {
                    return module.TypeSystem.Byte;
                }
            }

            // Generic parameters pass through unchanged. Only closed job types get concrete
            // layouts, so the resolver is expected to have substituted them already.
            if (typeRef.IsPrimitive || typeRef.IsPointer || typeRef.IsGenericParameter)
            {
                return typeRef;
            }
            else if (typeRef.IsArray)
            {
                throw new ArgumentException($"Found '{typeRef.FullName}' in Bursted Job type '{jobType.FullName}'. Managed fields are not acceptable for Job Data");
            }

            // If we've already generated a marshal type, retrieve it from the cache
            var anyFieldMarshalled = false;
            var marshalTypeName = $"{typeRef.SanitizeTypeName()}{MarshallingTypeSuffix}";
            // The cache is keyed by sanitized name rather than reference, so different generic
            // instantiations must sanitize to distinct names or they would share one marshal type.
            if (_marshalTypeCache.TryGetValue(marshalTypeName, out var marshalType))
            {
                return marshalType;
            }

            // Create a minimal typedef in the marshalling types namespace
            var marshalledTypeDefinition = new TypeDefinition(MarshallingTypesNamespace, marshalTypeName, TypeAttributes.BeforeFieldInit | TypeAttributes.SequentialLayout | TypeAttributes.Sealed, module.ImportReference(_valueTypeRef));
            
            // Create a processor for metadata generics on the type
            var jobDataTypeProcessor = TypeResolver.For(typeRef);
            
            // For each instance field in type-def, check that it's an acceptable type and add it to new typedef
            var jobDataTypeDef = typeRef.Resolve();
            foreach (var field in jobDataTypeDef.Fields)
            {
                if (!field.IsStatic)
                {
                    var fieldTypeRef = jobDataTypeProcessor.Resolve(field.FieldType);
                    
                    // Special-case DisposeSentinel to not perform recursion and just use a native pointer.
                    // It has both a nested type and internal class or two, which can't be deep copied in a straightforward
                    // way, and anyway it contains UnsafeUtility.PtrToStructure methodcalls which we don't support in Burst
                    TypeReference marshalFieldTypeRef = fieldTypeRef;
                    // A DisposeSentinel is matched by full name before any recursion, so its
                    // internals are never examined or rewritten.
                    if (fieldTypeRef.FullName == "Unity.Collections.LowLevel.Unsafe.DisposeSentinel" )
                    {
                       marshalFieldTypeRef = module.TypeSystem.IntPtr;
                    }
                    else
                    {
                       marshalFieldTypeRef = GenerateMarshalJobTypeHelper(module, fieldTypeRef, jobType);
                    }
                    var nestedMarshalFieldDefinition = new FieldDefinition(field.Name, field.Attributes, module.ImportReference(marshalFieldTypeRef));
                    nestedMarshalFieldDefinition.IsPublic = true;
                    marshalledTypeDefinition.Fields.Add(nestedMarshalFieldDefinition);

                    // Mark as found so we don't add typedefs that are functionally identical to the jobs
                    anyFieldMarshalled |= (fieldTypeRef != marshalFieldTypeRef);
                }
            }
            
            // Make sure we only add this TypeDef if we found a marshal type
            if (anyFieldMarshalled)
            {
                // Check one more time to make sure we haven't generated this typedef while we were exploring this typedef
                if (!_marshalTypeCache.TryGetValue(marshalledTypeDefinition.Name, out marshalType))
                {
                    module.Types.Add(marshalledTypeDefinition);

                    var moduleReference = module.ImportReference(marshalledTypeDefinition);
                    _marshalTypeCache.Add(marshalledTypeDefinition.Name, moduleReference);
                    return moduleReference;
                }
                else
                {
                    return marshalType;
                }
            }
            
            // Just return the original type since nothing marshalled
            return typeRef;
        }
        
        private static void MarshalFields(ModuleDefinition module, ILProcessor marshalToIL, ILProcessor marshalFromIL, TypeReference jobData, TypeReference marshalJobData)
        {
            var jobIL = new List<Instruction>();
            var marshalJobIL = new List<Instruction>();
            MarshalFieldsHelper(module, marshalToIL, marshalFromIL, jobData, marshalJobData, jobIL, marshalJobIL);
        }

        private static void MarshalFieldsHelper(ModuleDefinition module, ILProcessor marshalToIL, ILProcessor marshalFromIL, TypeReference jobData, TypeReference marshalJobData, List<Instruction> jobIL, List<Instruction> marshalJobIL)
        {
            // Create processors for generics
            var jobDataTypeProcessor = TypeResolver.For(jobData);
            var marshalJobDataTypeProcessor = TypeResolver.For(marshalJobData);

            // Iterate across all fields of the job data and check their values

            var jobDataTypeDef               = jobData.Resolve();
            var marshalJobDataTypeDef        = marshalJobData.Resolve();
            
            // Fields are paired by sorting both sides by name and zipping. This depends on the
            // marshal type having exactly the original's instance fields under the same names,
            // which GenerateMarshalJobTypeHelper guarantees. A name mismatch would silently pair
            // the wrong fields, and a shorter side drops the rest.
            var fieldDefPairs = jobDataTypeDef.Fields.Where(f => !f.IsStatic).OrderBy(f => f.Name).Zip(marshalJobDataTypeDef.Fields.OrderBy(f => f.Name), (j, b) => new {JobDataField = j, MarshalJobDataField = b});
            foreach (var fieldPair in fieldDefPairs)
            {
                if (fieldPair.JobDataField.IsStatic || fieldPair.MarshalJobDataField.IsStatic)
                {
                    throw new AssertionException($"Found a static field while generating the Marshal function for type '{jobData.FullName}'");
                }
                
                var jobDataFieldRef = jobDataTypeProcessor.Resolve(fieldPair.JobDataField.FieldType);
                jobDataFieldRef = jobDataFieldRef.CreateImportedType(module);
                var marshalJobDataFieldRef = marshalJobDataTypeProcessor.Resolve(fieldPair.MarshalJobDataField.FieldType);
                marshalJobDataFieldRef = marshalJobDataFieldRef.CreateImportedType(module);

                MakeAllNestedTypesAndFieldsPublic(jobDataFieldRef, jobDataTypeProcessor);

                // A field is copied directly when it is primitive, a pointer, or a value type that
                // kept its original type, meaning no _Marshaler copy was generated. Direct copying
                // is also used for bool to byte, since both sides are single-byte primitives.
                if (jobDataFieldRef.IsPrimitive || jobDataFieldRef.IsPointer || (jobDataFieldRef.IsValueType() && marshalJobDataFieldRef.Namespace != MarshallingTypesNamespace) )
                {
                    // The destination address chain is built first (ldarg.0 plus the marshal-side
                    // ldflda path), then the source chain, then the ldfld/stfld pair.
                    // MarshalFromBurst builds the same chains with the two sides swapped.
                    marshalToIL.Emit(OpCodes.Ldarg_0);
                    foreach (var il in marshalJobIL)
                        marshalToIL.Append(il);
                    marshalToIL.Emit(OpCodes.Ldarg_1);
                    foreach (var il in jobIL)
                        marshalToIL.Append(il);
                    marshalToIL.Emit(OpCodes.Ldfld, module.ImportReference(jobDataTypeProcessor.Resolve(fieldPair.JobDataField)));
                    marshalToIL.Emit(OpCodes.Stfld, module.ImportReference(marshalJobDataTypeProcessor.Resolve(fieldPair.MarshalJobDataField)));

                    marshalFromIL.Emit(OpCodes.Ldarg_0);
                    foreach (var il in jobIL)
                        marshalFromIL.Append(il);
                    marshalFromIL.Emit(OpCodes.Ldarg_1);
                    foreach (var il in marshalJobIL)
                        marshalFromIL.Append(il);
                    marshalFromIL.Emit(OpCodes.Ldfld, module.ImportReference(marshalJobDataTypeProcessor.Resolve(fieldPair.MarshalJobDataField)));
                    marshalFromIL.Emit(OpCodes.Stfld, module.ImportReference(jobDataTypeProcessor.Resolve(fieldPair.JobDataField)));
                }
                else if (fieldPair.JobDataField.FieldType.FullName == "Unity.Collections.LowLevel.Unsafe.DisposeSentinel")
                {
                    // NEVER copy a DisposeSentinel. Use a native ptr, and just zero it
                    marshalToIL.Emit(OpCodes.Ldarg_0);
                    foreach (var il in marshalJobIL)
                        marshalToIL.Append(il);
                    // The DisposeSentinel slot is an IntPtr in the marshal type, and only
                    // MarshalToBurst zeroes it. MarshalFromBurst never writes back to the managed
                    // sentinel, so the original object is left as it was.
                    marshalToIL.Emit(OpCodes.Ldflda, marshalJobDataTypeProcessor.Resolve(fieldPair.MarshalJobDataField).CreateImportedType(module));
                    marshalToIL.Emit(OpCodes.Initobj, module.TypeSystem.IntPtr);
                }
                else
                {
                    // For a nested struct that itself needed a marshal type, the path to it is
                    // pushed as an ldflda on both sides, and the recursion copies its leaf fields
                    // through that full address chain. The pushes are popped afterwards so sibling
                    // fields start from the parent again.
                    jobIL.Add(Instruction.Create(OpCodes.Ldflda, jobDataTypeProcessor.Resolve(fieldPair.JobDataField).CreateImportedType(module)));
                    marshalJobIL.Add(Instruction.Create(OpCodes.Ldflda, marshalJobDataTypeProcessor.Resolve(fieldPair.MarshalJobDataField).CreateImportedType(module)));
                    MarshalFieldsHelper(module, marshalToIL, marshalFromIL, jobDataFieldRef, marshalJobDataFieldRef, jobIL, marshalJobIL);
                    marshalJobIL.RemoveAt(marshalJobIL.Count - 1);
                    jobIL.RemoveAt(jobIL.Count - 1);
                }
            }
        }

        private static (MethodDefinition marshalTo, MethodDefinition marshalFrom) GenerateMarshalJobMethod(ModuleDefinition module, TypeReference jobData, TypeReference marshalJobData)
        {
            // void MarshalToBurst(void* dst, void* src)
            var marshalToMethodDef = new MethodDefinition("MarshalToBurst", MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.HideBySig, module.TypeSystem.Void);
            marshalToMethodDef.Parameters.Add(new ParameterDefinition("dst", ParameterAttributes.None, module.ImportReference(_pointerType)));
            marshalToMethodDef.Parameters.Add(new ParameterDefinition("src", ParameterAttributes.None, module.ImportReference(_pointerType)));
            marshalToMethodDef.CustomAttributes.Add(new CustomAttribute(module.ImportReference(_monoPInvokeAttributeCtorDef)));

            // void MarshalFromBurst(void* dst, void* src)
            var marshalFromMethodDef = new MethodDefinition("MarshalFromBurst", MethodAttributes.Static | MethodAttributes.Public | MethodAttributes.HideBySig, module.TypeSystem.Void);
            marshalFromMethodDef.Parameters.Add(new ParameterDefinition("dst", ParameterAttributes.None, module.ImportReference(_pointerType)));
            marshalFromMethodDef.Parameters.Add(new ParameterDefinition("src", ParameterAttributes.None, module.ImportReference(_pointerType)));
            marshalFromMethodDef.CustomAttributes.Add(new CustomAttribute(module.ImportReference(_monoPInvokeAttributeCtorDef)));

            // Used for filling the methods at the end.  This way we can add the methods first, which can patch the lookup tables
            // to find a new method body to inject IL instructions into
            var marshalToIL = marshalToMethodDef.Body.GetILProcessor();
            var marshalFromIL = marshalFromMethodDef.Body.GetILProcessor();

            // Generate Fields must occur even if it is a blank marshal job.  When bursting something, we need to know how large the job
            // is for the GetJobUnmanagedSize method.  This method handles that logic
            MarshalFields(marshalJobData.Module, marshalToIL, marshalFromIL, jobData, marshalJobData);
            
            // Add return statement for all return types
            marshalToIL.Emit(OpCodes.Ret);
            marshalFromIL.Emit(OpCodes.Ret);
            
            // Finally add methods to job data type
            var marshalJobDataType = marshalJobData.Resolve();
            marshalJobDataType.Methods.Add(marshalToMethodDef);
            marshalJobDataType.Methods.Add(marshalFromMethodDef);
            
            return (marshalToMethodDef, marshalFromMethodDef);
        }

        public static void PatchMarshalJob(TypeDefinition jobUtilityDef, TypeReference jobType, TypeReference marshalJobType)
        {
            ForceTypeAsPublic(jobType.Resolve());
            
            // The runtime and compiler deferer with respect to GenericInstanceTypes (since Bursted Jobs must be closed).  So
            // normalize jobTypes to proper generic to ensure we're comparing the right definitions
            var marshalJobTypeRef = jobType;
            // For a generic job wrapper, the job struct is its first generic argument. The lookup
            // methods and the GetType comparison are keyed on that argument, not on the wrapper.
            if (jobType.IsGenericInstance)
            {
                var inst = jobType as GenericInstanceType;
                marshalJobTypeRef = inst.GenericArguments[0];
            }

            var marshalJobTypeDefinition = marshalJobTypeRef.Resolve();

            // Locate the methods that return the marshal-to and marshal-from delegates
            var marshalToDelegate = marshalJobTypeDefinition.Methods.First(mdef => mdef.FullName.Contains("GetMarshalToBurstMethod_Gen") || mdef.FullName.Contains("GetMarshalMethod_Gen"));
            var marshalFromDelegate = marshalJobTypeDefinition.Methods.FirstOrDefault(mdef => mdef.FullName.Contains("GetMarshalFromBurstMethod_Gen"));

            var moduleRef = marshalToDelegate.Module;
            var managedJobMarshalDelegateDefinition = moduleRef.ImportReference(jobUtilityDef.NestedTypes.First(i => i.Name == "ManagedJobMarshalDelegate").Resolve());
            // Methods[0] is taken as the delegate constructor, which relies on the constructor
            // being declared first in ManagedJobMarshalDelegate.
            var managedJobMarshalDelegateConstructorReference = moduleRef.ImportReference(managedJobMarshalDelegateDefinition.Resolve().Methods[0]);
            
            var (marshalToMethodDef, marshalFromMethodDef) = GenerateMarshalJobMethod(marshalJobType.Module, jobType, marshalJobType);
            
            var instructionList = new List<Instruction>();
            // The delegate is built over a static method, so the target object is null, followed
            // by the function pointer to the generated method.
            instructionList.Add(Instruction.Create(OpCodes.Ldnull));
            instructionList.Add(Instruction.Create(OpCodes.Ldftn, moduleRef.ImportReference(marshalToMethodDef)));
            instructionList.Add(Instruction.Create(OpCodes.Newobj, managedJobMarshalDelegateConstructorReference));
            instructionList.Add(Instruction.Create(OpCodes.Ret));
            // This does one of two things.  If the jobType passed in isn't marshalling safe, the resultant function becomes
            // an empty Func.  However, if the job type is safe for marshaling, this function IL body gets replaced
            // with an identical implementation, but with an added if condition that compares GetType to a token of the jobType.  
            // This allows us to have one GetMarshalToBurstMethod_Gen function that can locate the marshaling method for a
            // given type (No-Ops if not applicable).
            IterativelyAddOrExpandIfElse(marshalToDelegate, marshalJobTypeRef, instructionList);

            if (marshalFromDelegate != null)
            {
                var marshalFromInstructionList = new List<Instruction>();
                marshalFromInstructionList.Add(Instruction.Create(OpCodes.Ldnull));
                marshalFromInstructionList.Add(Instruction.Create(OpCodes.Ldftn, moduleRef.ImportReference(marshalFromMethodDef)));
                marshalFromInstructionList.Add(Instruction.Create(OpCodes.Newobj, managedJobMarshalDelegateConstructorReference));
                marshalFromInstructionList.Add(Instruction.Create(OpCodes.Ret));
                IterativelyAddOrExpandIfElse(marshalFromDelegate, marshalJobTypeRef, marshalFromInstructionList);
            }
        }
        
        /// <summary>
        /// The size must be the native size of the marshaled layout. This becomes a constant
        /// returned when the runtime type matches this job.
        /// </summary>
        public static void PatchGetUnmanagedJobSize(TypeReference jobType, int unmanagedJobStructSize)
        {
            // The runtime and compiler deferer with respect to GenericInstanceTypes (since Bursted Jobs must be closed).  So
            // normalize jobTypes to proper generic to ensure we're comparing the right definitions
            var marshalJobTypeRef = jobType;
            if (jobType.IsGenericInstance)
            {
                var inst = jobType as GenericInstanceType;
                marshalJobTypeRef = inst.GenericArguments[0];
            }

            var marshalJobTypeDefinition = marshalJobTypeRef.Resolve();

            // Locate and modify the GetUnmanagedJobSize_Gen method
            var jobUnmanagedSizeMethod = marshalJobTypeDefinition.Methods.First(mdef => mdef.FullName.Contains("GetUnmanagedJobSize_Gen"));

            // This does one of two things.  If the method hasn't been specialized yet, its body gets replaced by one that
            // returns the size.  Otherwise an added if condition compares GetType to a token of the jobType, so that one
            // GetUnmanagedJobSize_Gen function can return the unmanaged size for each given type.
            var instructionList = new List<Instruction>();
            instructionList.Add(Instruction.Create(OpCodes.Ldc_I4, unmanagedJobStructSize));
            instructionList.Add(Instruction.Create(OpCodes.Ret));
            IterativelyAddOrExpandIfElse(jobUnmanagedSizeMethod, marshalJobTypeRef, instructionList);
        }
        
        /// <summary>
        /// Note - this function mutates the methodToModify's body.
        /// </summary>
        public static MethodDefinition IterativelyAddOrExpandIfElse(MethodDefinition methodToModify, TypeReference typeToCompareTo, List<Instruction> instructionsForBodyOfIf)
        {   
            var module = methodToModify.Module;
            var il     = methodToModify.Body.GetILProcessor();
            var compareToImportedTypeRef = typeToCompareTo.CreateImportedType(module);
            
            // We're being called repeatedly.  The first instruction will be Ldarg_0 if this job has been specialized once
            // already.  We just want insert it directly before our returns
            if (methodToModify.Body.Instructions[0].OpCode == OpCodes.Ldarg_0)
            {
                var getTypeFromHandleMethodReference = module.ImportReference(_systemTypeDef.Methods.First(m=> m.Parameters.Count == 1 && m.Name == "GetTypeFromHandle"));
                if (methodToModify.Body.Instructions.Count < 5)
                {
                    throw new AssertionException("GetUnmanagedJobSize does not contain the correct number of instructions for inserting a new condition");
                }

                // Get Jump if not equal target instruction from List
                var jumpNotEqualInstruction = methodToModify.Body.Instructions[5];
                if (methodToModify.Body.Variables.Count != 1)
                {
                    throw new AssertionException("Incorrect number of local variables set in GetUnmanagedJobSize.");
                }

                if (jumpNotEqualInstruction.OpCode != OpCodes.Ldloc_0)
                {
                    throw new AssertionException("Incorrect condition structure in GetUnmanagedJobSize for injecting new condition");
                }

                // ldarg0 is unchanged. We can just insert our instructions before the existing condition
                
                il.InsertBefore(jumpNotEqualInstruction, Instruction.Create(OpCodes.Ldloc_0));
                il.InsertBefore(jumpNotEqualInstruction, Instruction.Create(OpCodes.Ldtoken, compareToImportedTypeRef));
                il.InsertBefore(jumpNotEqualInstruction, Instruction.Create(OpCodes.Call, getTypeFromHandleMethodReference));
                il.InsertBefore(jumpNotEqualInstruction, Instruction.Create(OpCodes.Ceq));
                il.InsertBefore(jumpNotEqualInstruction, Instruction.Create(OpCodes.Brfalse, jumpNotEqualInstruction));
                
                foreach (var instruction in instructionsForBodyOfIf)
                {
                    il.InsertBefore(jumpNotEqualInstruction, instruction);
                }
            }
            // Need to replace the leading nop instruction with ldarg.0
            else if (methodToModify.Body.Instructions[0].OpCode == OpCodes.Nop)
            { 
                // Provide Load Arg for MethodDefinition so we can generate the typeof instruction we use to compare to the runtime value
                var systemObjectTypeDef = module.TypeSystem.Object.Resolve();
                var methodToModifyDeclaringType = methodToModify.DeclaringType;

                if (!methodToModifyDeclaringType.HasGenericParameters)
                {
                    throw new AssertionException($"Cannot generate a conditional branch based on type specialization since the type'{methodToModifyDeclaringType.FullName}' is not generic!");
                }
                
                var genericTypeRefArguments = new List<GenericParameter>();
                foreach (var param in methodToModifyDeclaringType.GenericParameters)
                {
                    genericTypeRefArguments.Add(param);
                }
                var inst = methodToModifyDeclaringType.MakeGenericInstanceType(genericTypeRefArguments.ToArray());
                var instRef = module.ImportReference(inst);

                var getTypeFromHandleMethodReference  = module.ImportReference(_systemTypeDef.Methods.First(m=> m.Parameters.Count == 1 && m.Name == "GetTypeFromHandle"));
                var getTypeMethodReference  = module.ImportReference(systemObjectTypeDef.Methods.First(m=> m.Parameters.Count == 0 && m.Name == "GetType"));
                // Exactly one local of type System.Type is added; the ldarg.0 branch asserts
                // Variables.Count is 1, so adding other locals to these methods would break later
                // expansions.
                methodToModify.Body.Variables.Add(new VariableDefinition(module.ImportReference(_systemTypeDef)));
                methodToModify.Body.InitLocals = true;
                
                if (methodToModify.Body.Instructions.Count < 2)
                {
                    throw new AssertionException("The default case for GetUnmanagedJobSize does not contain the correct number of instructions");
                }

                // Get Jump if not equal target instruction from List
                var firstInstruction = methodToModify.Body.Instructions[1];
                var newFirstInstruction =  Instruction.Create(OpCodes.Ldarg_0);
                // Replacing the Nop in place keeps any branch targeting instruction 0 valid while
                // turning it into the start of the type probe.
                methodToModify.Body.Instructions[0] = newFirstInstruction;
                
                //ldarg0, Get TypeOf condition to compare against
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Ldobj, instRef));
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Box, instRef));
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Call, getTypeMethodReference));
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Stloc_0));


                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Ldloc_0));
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Ldtoken, compareToImportedTypeRef));
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Call, getTypeFromHandleMethodReference));
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Ceq));
                // If the runtime type differs from the compared token, control jumps to the
                // previous first instruction, so the old body stays as the fallback when no
                // condition matches.
                il.InsertBefore(firstInstruction, Instruction.Create(OpCodes.Brfalse, firstInstruction));

                foreach (var instruction in instructionsForBodyOfIf)
                {
                    il.InsertBefore(firstInstruction, instruction);
                }
                
            }
            else
            {
                // First call for this method: the original body is discarded and replaced by a
                // leading Nop followed by the unconditional body. The Nop is the marker the next
                // call looks for, so it must stay first.
                methodToModify.Body.Instructions.Clear();
                il.Emit(OpCodes.Nop);
                foreach (var instruction in instructionsForBodyOfIf)
                {
                    il.Append(instruction);
                }
            }
            
            // Optimize shortens branch encodings after the insertions, so offsets grown by the
            // inserted conditions still fit in the branch operands.
            methodToModify.Body.Optimize();
            return methodToModify;
        }
        
        private static void MakeAllNestedTypesAndFieldsPublic(TypeReference type, TypeResolver typeResolver)
        {
            // The cache is checked before resolving, so each type's visibility is widened at most
            // once per run.
            if (_promotedTypeCache.Contains(type))
            {
                return;
            }
            var typeDef = type.Resolve();
            if (type.IsGenericInstance)
            {
                var instance = type as GenericInstanceType;
                foreach (var arg in instance.GenericArguments)
                {
                    // Don't search or modify generic types.  We assume they are marked as public if they have generic method args
                    if (arg.IsGenericParameter)
                    {
                        continue;
                    }

                    var genericArgumentDefinition = typeResolver.Resolve(arg);
                    // This checks the outer type rather than the argument, so an argument that was
                    // already promoted is promoted again. That is harmless because promotion is
                    // idempotent.
                    if (!_promotedTypeCache.Contains(type))
                    {
                        var genericArgumentTypeDef = genericArgumentDefinition.Resolve();
                        ForceTypeAsPublic(genericArgumentTypeDef);
                        ForceTypeMembersAsPublic(genericArgumentTypeDef);
                        _promotedTypeCache.Add(genericArgumentDefinition);
                    }
                }
            }
            
            ForceTypeAsPublic(typeDef);
            ForceTypeMembersAsPublic(typeDef);
            _promotedTypeCache.Add(type);
        }
        
        /// <summary>
        /// Nested types also force every enclosing type public, since a public nested type inside a
        /// non-public parent is still inaccessible from the generated code in another type.
        /// </summary>
        private static void ForceTypeAsPublicRecurse(TypeDefinition typeDef)
        {
            if (typeDef == null)
            {
                return;
            }
            
            if (typeDef.IsNested)
            {
                if (!typeDef.IsNestedPublic)
                {
                    typeDef.IsNestedPublic = true;
                }
                ForceTypeAsPublicRecurse(typeDef.DeclaringType);
            }
            else
            {
                if (!typeDef.IsPublic)
                {
                    typeDef.IsPublic = true;
                }
            }
        }

        private static void ForceTypeAsPublic(TypeDefinition typeDef)
        {
            ForceTypeAsPublicRecurse(typeDef);
        }
        
        private static void ForceTypeMembersAsPublicRecurse(TypeDefinition typeDef)
        {
            // Do not attempt to promote anything if typeDef is NULL, since it's potentially a weird generic type arg
            if (typeDef == null)
            {
                return;
            }

            foreach (var field in typeDef.Fields)
            {
                if (!field.IsStatic)
                {
                    if (!field.IsPublic)
                    {
                        field.IsPublic = true;
                    }

                    // No reason to examine primitive types for fields
                    if (!field.FieldType.IsPrimitive && !field.FieldType.IsGenericParameter)
                    {
                        var fieldType = field.FieldType.Resolve();
                        if (fieldType != null && !fieldType.IsEnum && field.FieldType.IsValueType)
                        {
                            ForceTypeMembersAsPublicRecurse(fieldType);
                        }
                    }
                }
            }
        }

        private static void ForceTypeMembersAsPublic(TypeDefinition typeDef)
        {
            ForceTypeMembersAsPublicRecurse(typeDef);
        }
    }
}
