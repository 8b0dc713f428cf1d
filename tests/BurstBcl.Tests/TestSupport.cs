/*
 * Shared base for the compiler tests. Each test gets a fresh temporary current directory, and can
 * run the compiler in-process with console output captured, ask BclApp for its method groups, or
 * build a small test-case assembly with Mono.Cecil. The current directory, environment and Console
 * are shared by the whole process, which is why the assembly-level attribute turns off parallel
 * test runs. The constructor and Dispose bracket each test.
 */
using Burst.Bcl;
using Burst.Compiler.IL;
using Mono.Cecil;
using Mono.Cecil.Cil;

// The tests change the current directory, environment variables and Console output.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BurstBcl.Tests;

/// <summary>Named collection for tests sharing process state; the whole assembly runs serially anyway.</summary>
[CollectionDefinition(Name)]
public sealed class BclCollection
{
    public const string Name = "BclCollection";
}

/// <summary>Runs each test in its own temporary current directory.</summary>
public abstract class BclTestBase : IDisposable
{
    /// <summary>
    /// Built from the test binary's folder rather than the current directory, because every test
    /// changes the current directory.
    /// </summary>
    protected static readonly string ExampleDir = Path.Combine(AppContext.BaseDirectory, "example");
    protected static readonly string Example = Path.Combine(ExampleDir, "BurstExample.dll");

    /// <summary>
    /// Method text in the form --method takes: type@assembly, two colons, name, then the parameter
    /// types as type@assembly separated by commas.
    /// </summary>
    protected const string AddText = "BurstExample.Kernels@BurstExample::Add:System.Int32@mscorlib,System.Int32@mscorlib";
    protected const string LerpText = "BurstExample.Kernels@BurstExample::Lerp:System.Single@mscorlib,System.Single@mscorlib,System.Single@mscorlib";

    /// <summary>
    /// Read at construction, before the directory changes, so Dispose can put it back.
    /// </summary>
    private readonly string _previousDirectory = Environment.CurrentDirectory;

    protected BclTestBase()
    {
        // A unique folder per test, so the library, cache, out and patched folders never mix
        // between tests.
        Temp = Directory.CreateTempSubdirectory("burst_bcl_test_").FullName;
        Environment.CurrentDirectory = Temp;
    }

    protected string Temp { get; }

    public void Dispose()
    {
        // The old directory is made current again first, so the temporary folder is not in use
        // when it is deleted with its contents.
        Environment.CurrentDirectory = _previousDirectory;
        Directory.Delete(Temp, true);
    }

    /// <summary>Calls Program.Main and returns its exit code with everything it printed.</summary>
    protected static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var (previousOut, previousError) = (Console.Out, Console.Error);
        // Output and error share one synchronized writer, so lines from any thread end up in one
        // string in the order they were written.
        Console.SetOut(TextWriter.Synchronized(output));
        Console.SetError(Console.Out);
        try
        {
            return (Program.Main(args), output.ToString());
        }
        finally
        {
            // Restored in finally so a throwing Main cannot leave later tests writing into this
            // capture.
            Console.SetOut(previousOut);
            Console.SetError(previousError);
        }
    }

    /// <summary>The methods per group that BclApp would compile for the options.</summary>
    protected static List<string[]> Groups(params string[] args)
    {
        var options = new BclOptions();
        options.Configure(args, null);
        // Flattens the lists into their method groups, keeping group order, and sorts each group's
        // names so tests don't depend on scan order.
        return new BclApp(options).GetMethodsToCompile().SelectMany(l => l.MethodGroups)
            .Select(g => g.Methods.Select(m => m.MethodReference.Name).OrderBy(n => n).ToArray()).ToList();
    }

    /// <summary>
    /// Writes TestCases.dll (with mscorlib beside it): compiler-test style methods in
    /// <c>Burst.Compiler.IL.Tests.Cases</c> and <c>.CpuCases</c>, and <c>Broken.NoBody.Missing</c> without IL.
    /// </summary>
    protected string WriteTestCases()
    {
        // The folder sits under Temp, so Dispose removes it. mscorlib is copied beside the new
        // assembly so its core type references can be resolved there.
        var folder = Path.Combine(Temp, "cases");
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(ExampleDir, "mscorlib.dll"), Path.Combine(folder, "mscorlib.dll"));
        var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("TestCases", new Version(1, 0)), "TestCases", ModuleKind.Dll);
        var module = assembly.MainModule;

        TypeDefinition AddType(string ns, string name)
        {
            // Public, abstract and sealed: the shape of a static class.
            var type = new TypeDefinition(ns, name, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
            module.Types.Add(type);
            return type;
        }

        MethodDefinition AddMethod(TypeDefinition type, string name, MethodAttributes attributes, params CustomAttribute[] attrs)
        {
            // Every method is public and void, with a body of a single ret, so it has IL to
            // compile.
            var method = new MethodDefinition(name, attributes | MethodAttributes.Public | MethodAttributes.HideBySig, module.TypeSystem.Void);
            method.Body.GetILProcessor().Emit(OpCodes.Ret);
            foreach (var attr in attrs)
            {
                method.CustomAttributes.Add(attr);
            }

            type.Methods.Add(method);
            return method;
        }

        // Returns a factory for attributes of a newly defined type. Each call builds a
        // CustomAttribute from named arguments, typed Boolean for bool values and Int32 for all
        // others, and adds each one to fields or properties as flagged.
        Func<(string Name, bool IsField, object Value)[], CustomAttribute> Attribute(string ns, string name)
        {
            var ctor = AddMethod(AddType(ns, name), ".ctor", MethodAttributes.SpecialName | MethodAttributes.RTSpecialName);
            return named =>
            {
                var attr = new CustomAttribute(ctor);
                foreach (var (argName, isField, value) in named)
                {
                    // Only bool and int values are handled, so enum values such as TargetCpu are
                    // passed in as int.
                    var type = value is bool ? module.TypeSystem.Boolean : module.TypeSystem.Int32;
                    (isField ? attr.Fields : attr.Properties).Add(new CustomAttributeNamedArgument(argName, new CustomAttributeArgument(type, value)));
                }

                return attr;
            };
        }

        // The attribute types are defined inside this module under the namespaces and names the
        // scanner is expected to recognise.
        var ignore = Attribute("NUnit.Framework", "IgnoreAttribute");
        var testCompiler = Attribute("Burst.Compiler.IL.Tests", "TestCompilerAttribute");
        var testCpu = Attribute("Burst.Compiler.IL.Tests", "TestCpuAttribute");
        var cases = AddType("Burst.Compiler.IL.Tests", "Cases");
        AddMethod(cases, "Plain", MethodAttributes.Static, testCompiler([]));
        // ExpectCompilerException set to false must still keep the method; only true excludes it.
        AddMethod(cases, "NotExpectingError", MethodAttributes.Static, testCompiler([("ExpectCompilerException", false, false)]));
        AddMethod(cases, "ExpectingError", MethodAttributes.Static, testCompiler([("ExpectCompilerException", false, true)]));
        // On TestCompiler, TargetCpu is passed as a property.
        AddMethod(cases, "ForCpu", MethodAttributes.Static, testCompiler([("TargetCpu", false, (int)TargetCpu.AVX2)]));
        AddMethod(cases, "IgnoredAfter", MethodAttributes.Static, testCompiler([]), ignore([]));
        AddMethod(cases, "IgnoredBefore", MethodAttributes.Static, ignore([]), testCompiler([]));
        AddMethod(cases, "WithTestCpu", MethodAttributes.Static, testCompiler([]), testCpu([]));

        var cpuCases = AddType("Burst.Compiler.IL.Tests", "CpuCases");
        AddMethod(cpuCases, "AnyCpu", MethodAttributes.Static);
        // On TestCpu, TargetCpu is passed as a field.
        AddMethod(cpuCases, "Avx2Only", MethodAttributes.Static, testCpu([("TargetCpu", true, (int)TargetCpu.AVX2)]));

        // Created directly rather than through AddMethod, so it gets no ret body and is written
        // without IL.
        var missing = new MethodDefinition("Missing", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void)
        {
            ImplAttributes = MethodImplAttributes.InternalCall,
        };
        AddType("Broken", "NoBody").Methods.Add(missing);

        var path = Path.Combine(folder, "TestCases.dll");
        assembly.Write(path);
        return path;
    }
}
