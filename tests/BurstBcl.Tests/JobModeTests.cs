using Burst.Bcl;
using Burst.Compiler.IL.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Xunit;

namespace BurstBcl.Tests;

/// <summary>Runs the README's job-mode command once on the job example and reads the patched copies back.</summary>
public sealed class JobRun : IDisposable
{
    public static readonly string ExampleDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../examples/ExampleJobs/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48"));

    public JobRun()
    {
        Folder = Directory.CreateTempSubdirectory("jobmode").FullName;
        ExitCode = Program.Main(new[]
        {
            "--root-assembly=" + Path.Combine(ExampleDir, "ExampleJobs.dll"), $"--patch-assemblies-into={Folder}/patched",
            "--pinvoke-name=lib_burst_generated.so", "--enable-job-marshalling", "--target=X64_SSE4", $"--output={Folder}/lib_burst_generated",
        });
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.Combine(Folder, "patched"));
        var parameters = new ReaderParameters { AssemblyResolver = resolver };
        ZeroJobs = ModuleDefinition.ReadModule(Path.Combine(Folder, "patched", "Unity.ZeroJobs.dll"), parameters);
        Jobs = ModuleDefinition.ReadModule(Path.Combine(Folder, "patched", "ExampleJobs.dll"), parameters);
    }

    public string Folder { get; }
    public int ExitCode { get; }
    public ModuleDefinition ZeroJobs { get; }
    public ModuleDefinition Jobs { get; }

    public void Dispose()
    {
        ZeroJobs.Dispose();
        Jobs.Dispose();
        Directory.Delete(Folder, true);
    }
}

[Collection(BclCollection.Name)]
public sealed class JobModeTests : IClassFixture<JobRun>
{
    private static readonly OpCode[] DelegateBody = { OpCodes.Ldnull, OpCodes.Ldftn, OpCodes.Newobj, OpCodes.Ret };
    private readonly JobRun _run;

    public JobModeTests(JobRun run) => _run = run;

    // Long forms (ldc.i4 n, brfalse, ldloc V_0...) whatever encoding the patcher chose.
    private IList<Instruction> Body(string job, string method)
    {
        var body = _run.Jobs.GetType("ExampleJobs." + job).Methods.Single(m => m.Name == method).Body;
        body.SimplifyMacros();
        return body.Instructions;
    }

    private static OpCode[] Codes(IEnumerable<Instruction> body) => body.Select(i => i.OpCode).ToArray();

    [Fact]
    public void JobPath_CompilesEachBurstJobsProducerAndReturnsItsPInvokeFromGetExecuteMethod()
    {
        Assert.Equal(0, _run.ExitCode);
        var library = File.ReadAllLines(Path.Combine(_run.Folder, "lib_burst_generated.so"));
        var pinvokes = _run.ZeroJobs.GetType("Unity.Jobs.IJobExtensions").Methods.Where(m => m.IsPInvokeImpl).ToList();
        Assert.Equal(5, pinvokes.Count);
        foreach (var pinvoke in pinvokes)
        {
            Assert.Equal(pinvoke.Name, pinvoke.PInvokeInfo.EntryPoint);
            Assert.Equal("lib_burst_generated.so", pinvoke.PInvokeInfo.Module.Name);
            Assert.Contains(pinvoke.CustomAttributes, a => a.AttributeType.FullName == "Unity.Jobs.MonoPInvokeCallbackAttribute");
        }

        foreach (var job in new[] { "SumJob", "FlagJob" })
        {
            var body = Body(job, "GetExecuteMethod_Gen");
            Assert.Equal(new[] { OpCodes.Nop }.Concat(DelegateBody), Codes(body));
            var target = ((MethodReference)body[2].Operand).Name;
            Assert.Contains(pinvokes, p => p.Name == target);
            Assert.Contains(library, line => line.Contains(target) && line.Contains("JobStruct`1<ExampleJobs." + job + ">"));
        }

        Assert.Equal(new[] { OpCodes.Ldnull, OpCodes.Ret }, Codes(Body("ManagedJob", "GetExecuteMethod_Gen")));
    }

    [Fact]
    public void GenericJob_GettersTestTheRuntimeTypeOncePerFurtherTypeArgument()
    {
        var sizes = new Dictionary<string, int> { ["System.Int32"] = 8, ["System.Double"] = 16, ["System.Byte"] = 2 };
        foreach (var getter in new[] { "GetExecuteMethod_Gen", "GetUnmanagedJobSize_Gen", "GetMarshalToBurstMethod_Gen", "GetMarshalFromBurstMethod_Gen" })
        {
            var body = Body("GenericJob`1", getter).ToList();
            var branch = getter == "GetUnmanagedJobSize_Gen" ? new[] { OpCodes.Ldc_I4, OpCodes.Ret } : DelegateBody;
            var test = new[] { OpCodes.Ldloc, OpCodes.Ldtoken, OpCodes.Call, OpCodes.Ceq, OpCodes.Brfalse };
            var expected = new[] { OpCodes.Ldarg, OpCodes.Ldobj, OpCodes.Box, OpCodes.Call, OpCodes.Stloc }
                .Concat(test).Concat(branch).Concat(test).Concat(branch).Concat(branch);
            Assert.Equal(expected, Codes(body));

            // Each test falls through to its branch and jumps to the next test, the last to the first job's body.
            var secondTest = 5 + test.Length + branch.Length;
            Assert.Same(body[secondTest], body[9].Operand);
            Assert.Same(body[secondTest + test.Length + branch.Length], body[secondTest + 4].Operand);
            var tested = new[] { body[6], body[secondTest + 1] }.Select(i => (GenericInstanceType)i.Operand).ToList();
            Assert.All(tested, t => Assert.Equal("ExampleJobs.GenericJob`1", t.ElementType.FullName));
            var arguments = tested.Select(t => t.GenericArguments[0].FullName).ToList();
            arguments.Add(sizes.Keys.Except(arguments).Single());

            // Each branch returns what was made for its type: the size, or a delegate to that instance's method.
            var starts = new[] { 10, secondTest + 5, secondTest + 5 + branch.Length };
            for (var i = 0; i < 3; i++)
            {
                if (body[starts[i]].Operand is int value)
                {
                    Assert.Equal(sizes[arguments[i]], value);
                }
                else
                {
                    Assert.Contains(arguments[i].Substring("System.".Length), ((MethodReference)body[starts[i] + 1].Operand).FullName);
                }
            }
        }
    }

    [Fact]
    public void Marshalling_LowersBoolsToBytesAndCopiesNestedFieldsBothWays()
    {
        var to = ((MethodReference)Body("FlagJob", "GetMarshalToBurstMethod_Gen")[2].Operand).Resolve();
        var from = ((MethodReference)Body("FlagJob", "GetMarshalFromBurstMethod_Gen")[2].Operand).Resolve();
        Assert.Equal(("MarshalToBurst", "MarshalFromBurst"), (to.Name, from.Name));
        Assert.Same(to.DeclaringType, from.DeclaringType);
        var size = Body("FlagJob", "GetUnmanagedJobSize_Gen");
        Assert.Equal(new[] { OpCodes.Nop, OpCodes.Ldc_I4, OpCodes.Ret }, Codes(size));
        Assert.Equal(16, size[1].Operand);

        string Layout(TypeReference type)
        {
            var def = type.Resolve();
            var fields = string.Join(" ", def.Fields.Select(f => f.Name + ":" + (f.FieldType.Namespace == "BurstMarshallingTypes" ? Layout(f.FieldType) : f.FieldType.Name)));
            return def.Namespace == "BurstMarshallingTypes" && def.Name.EndsWith("_Marshaler") ? $"{{{fields}}}" : def.FullName;
        }

        Assert.Equal("{JobData:{Value:Single Invert:Byte Settings:{Enabled:Byte Step:Single}}}", Layout(to.DeclaringType));

        // Each leaf field is loaded from one side and stored into the other, in field-name order.
        string Copies(MethodDefinition method) => string.Join(" ", method.Body.Instructions.Where(i => i.OpCode == OpCodes.Ldfld || i.OpCode == OpCodes.Stfld)
            .Select(i => (FieldReference)i.Operand).Select(f => (f.DeclaringType.Name.EndsWith("_Marshaler") ? "m." : "j.") + f.Name));
        Assert.Equal("j.Invert m.Invert j.Enabled m.Enabled j.Step m.Step j.Value m.Value", Copies(to));
        Assert.Equal("m.Invert j.Invert m.Enabled j.Enabled m.Step j.Step m.Value j.Value", Copies(from));

        // A job without a marshalling need keeps its own type: its size and marshal getters stay as written.
        Assert.Equal(new[] { OpCodes.Ldc_I4, OpCodes.Ret }, Codes(Body("SumJob", "GetUnmanagedJobSize_Gen")));
        Assert.Equal(new[] { OpCodes.Ldnull, OpCodes.Ret }, Codes(Body("SumJob", "GetMarshalToBurstMethod_Gen")));
    }
}

[Collection(BclCollection.Name)]
public sealed class JobScanTests
{
    private static BclOptions Options(string rootFolder, params string[] args)
    {
        var options = new BclOptions();
        options.Configure(new[] { "--root-assembly=" + Path.Combine(rootFolder, "ExampleJobs.dll"), "--target=X64_SSE4" }.Concat(args).ToArray(), null);
        return options;
    }

    [Fact]
    public void LibraryPerJob_SkipsJobsWithoutBurstCompileAndMakesOneLibraryPerLinkName()
    {
        var requests = new BclApp(Options(JobRun.ExampleDir, "--output-mode=LibraryPerJob")).GetMethodsToCompile();

        // SumJob is found through both of its job interfaces, with one link name: one library.
        var methods = requests.Select(r => r.MethodGroups.SelectMany(g => g.Methods).Single()).ToList();
        Assert.Equal(methods.Select(m => "_" + m.LinkName), requests.Select(r => r.NameSuffix));
        Assert.Equal(
            new[] { "FlagJob", "GenericJob`1<System.Byte>", "GenericJob`1<System.Double>", "GenericJob`1<System.Int32>", "SumJob" },
            methods.Select(m => ((GenericInstanceType)m.MethodReference.DeclaringType).GenericArguments[0].FullName.Replace("ExampleJobs.", "")).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void PatchingAJob_ThrowsWhenItsProducerHasNoExecuteOfTheRequiredForm()
    {
        var folder = Directory.CreateTempSubdirectory("jobmode").FullName;
        try
        {
            foreach (var file in Directory.GetFiles(JobRun.ExampleDir, "*.dll"))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }

            // Drop the jobIndex parameter: FindExecuteMethods still takes the method by name.
            var zeroJobs = Path.Combine(folder, "Unity.ZeroJobs.dll");
            using (var module = ModuleDefinition.ReadModule(zeroJobs, new ReaderParameters { ReadWrite = true }))
            {
                module.GetType("Unity.Jobs.IJobExtensions").NestedTypes.Single().Methods.Single(m => m.Name == "Execute").Parameters.RemoveAt(4);
                module.Write();
            }

            var app = new BclApp(Options(folder, $"--patch-assemblies-into={folder}/patched", "--pinvoke-name=lib.so", "--enable-job-marshalling"));
            var groups = app.GetMethodsToCompile().SelectMany(r => r.MethodGroups).ToList();
            var ex = Assert.Throws<AssertionException>(() => app.ProducePatchedAssemblies(groups));
            Assert.Contains("is missing an Execute function of the form", ex.Message);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
