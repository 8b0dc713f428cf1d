/*
 * Runs the command-line compiler end to end, each test passing arguments to Program.Main through
 * Run in a fresh temporary directory and then checking the exit code, the printed summary and the
 * text of the library written to the current directory. The summary line "Library: N methods in M
 * groups" is the main measure: explicit groups, type selection, root-assembly scans and repeated
 * targets each change N or M in a way the tests pin down. Several tests also read back side
 * products (the cache folder, assemblies patched into P/Invokes and read with Mono.Cecil, the
 * debug log), and one feeds a logged method line back in as a --method option.
 */
using System.IO.Hashing;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Cecil;

namespace BurstBcl.Tests;

/// <summary>One test per job of the command-line compiler, run through Program.Main on the example.</summary>
public class JobTests : BclTestBase
{
    /// <summary>
    /// Default library name the tests read when no --output is given; each test runs in its own
    /// temporary directory, so a file left by another test cannot be read by mistake.
    /// </summary>
    private const string Library = "lib_burst_generated.so";
    /// <summary>
    /// Makes the compiler scan the example assembly as a root instead of taking explicit methods.
    /// </summary>
    private static readonly string Root = "--root-assembly=" + Example;

    [Fact]
    public void ExplicitMethods_InGroups_WithAndWithoutLinkName()
    {
        // Each --group starts a new group. The first takes Add with no link name, and the second
        // sets Fast float mode and gives Lerp the link name my_lerp after the double dash. The
        // asserts show that the p_ prefix is used only where no link name is given.
        var (code, output) = Run("--target=X64_SSE4", "--assembly-folder=" + ExampleDir, "--method-prefix=p_",
            "--group", "--method=" + AddText, "--group", "--float-mode=Fast", "--method=" + LerpText + "--my_lerp");

        Assert.Equal(0, code);
        Assert.Contains("Library: 2 methods in 2 groups", output);
        var library = File.ReadAllText(Library);
        Assert.Contains("my_lerp System.Single BurstExample.Kernels::Lerp(", library);
        // Without a link name: the prefix plus xxHash64 of the method text in 16 hex digits.
        var hash = XxHash64.HashToUInt64(Encoding.UTF8.GetBytes(AddText)).ToString("X16");
        Assert.Contains($"p_{hash} System.Int32 BurstExample.Kernels::Add(", library);
    }

    [Fact]
    public void AssemblyWithType_TakesItsPublicStaticMethods()
    {
        // --assembly with --type is expected to take Area and Perimeter from Geometry. They land
        // in one group because no --group is given.
        var (code, output) = Run("--target=X64_SSE4", "--assembly=" + Example, "--type=BurstExample.Geometry");

        Assert.Equal(0, code);
        Assert.Contains("Library: 2 methods in 1 groups", output);
        var library = File.ReadAllText(Library);
        Assert.Contains("BurstExample.Geometry::Area(", library);
        Assert.Contains("BurstExample.Geometry::Perimeter(", library);
    }

    [Fact]
    public void RootAssemblyScan_SplitsGroupsByAttributeSettings()
    {
        // With --only-static-methods the scan is expected to skip Twice.
        var (code, output) = Run(Root, "--only-static-methods", "--target=X64_SSE4");

        Assert.Equal(0, code);
        // Add and Sum share the defaults; Lerp, Scale and Hypot each have their own settings.
        Assert.Contains("Library: 5 methods in 4 groups", output);
        // The patch test later checks that Twice keeps its IL body, which matches it being left
        // out here.
        Assert.DoesNotContain("Twice", File.ReadAllText(Library));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RootAssemblyScan_TakesReferencesOnlyWhenAsked(bool includeReferences)
    {
        // Builds with Cecil a Root.dll whose only content is a reference to BurstExample, so any
        // compiled method must come through that reference.
        var root = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Root", new Version(1, 0)), "Root", ModuleKind.Dll);
        root.MainModule.AssemblyReferences.Add(new AssemblyNameReference("BurstExample", new Version(1, 0, 0, 0)));
        root.Write("Root.dll");

        // --assembly-folder lets the compiler resolve BurstExample from the example folder. The
        // flag's value is the bool's text, True or False.
        var (code, output) = Run("--root-assembly=Root.dll", "--assembly-folder=" + ExampleDir, "--only-static-methods",
            "--target=X64_SSE4", "--include-root-assembly-references=" + includeReferences);

        Assert.Equal(0, code);
        // With references off nothing is found, so the 5-method line must be missing. With
        // references on, the result matches the direct scan of the example.
        Assert.Equal(includeReferences, output.Contains("Library: 5 methods in 4 groups"));
    }

    [Fact]
    public void RepeatedTarget_MakesAGroupPerCpu()
    {
        // A repeated --target multiplies the groups: 4 attribute groups times 2 CPUs give 8, while
        // the method count stays 5.
        var (code, output) = Run(Root, "--only-static-methods", "--target=X64_SSE4", "--target=AVX2");

        Assert.Equal(0, code);
        Assert.Contains("Library: 5 methods in 8 groups", output);
        var library = File.ReadAllText(Library);
        // Each group's CPU is expected to appear in brackets in the library text.
        Assert.Contains("[X64_SSE4]", library);
        Assert.Contains("[AVX2]", library);
    }

    [Theory]
    [InlineData("--platform=Linux")]
    [InlineData("--target=auto")]
    public void DesktopPlatformWithoutCpu_IsAnError(string option)
    {
        // Both cases must fail with the same message, so a desktop platform with no CPU given is
        // handled like --target=auto.
        var (code, output) = Run(Root, "--only-static-methods", option);

        Assert.Equal(1, code);
        Assert.Contains("--target=auto is not supported", output);
    }

    [Fact]
    public void LibraryPerJob_MakesOneLibraryPerLinkName()
    {
        // LibraryPerJob gives each of the 5 methods its own library, named from the --output path
        // and the link name.
        var (code, output) = Run(Root, "--only-static-methods", "--target=X64_SSE4", "--output-mode=LibraryPerJob", "--output=out/lib");

        Assert.Equal(0, code);
        Assert.Equal(5, Regex.Matches(output, "Library: 1 methods in 1 groups").Count);
        var files = Directory.GetFiles("out");
        Assert.Equal(5, files.Length);
        foreach (var file in files)
        {
            // Files are expected to be named lib_ plus the link name plus an extension. Stripping
            // both recovers the link name, which must begin an entry in that file. The trailing
            // space stops a name from matching a longer one.
            var linkName = Path.GetFileNameWithoutExtension(file).Substring("lib_".Length);
            Assert.Contains($"{linkName} ", File.ReadAllText(file));
        }
    }

    [Fact]
    public void CacheDirectory_SecondRunTakesTheLibraryFromTheCache()
    {
        // The link name add after the double dash keeps the library entry the same across both
        // runs.
        string[] args = ["--target=X64_SSE4", "--assembly-folder=" + ExampleDir, "--method=" + AddText + "--add", "--cache-directory=cache"];

        var first = Run(args);
        // The first run must compile for real, so its first line has no from-cache suffix, and it
        // leaves exactly one cache file.
        Assert.Equal("Library: 1 methods in 1 groups", first.Output.Split('\n')[0]);
        Assert.Single(Directory.GetFiles("cache"));
        // The library is deleted so the second run has to write it again from the cache.
        File.Delete(Library);

        var second = Run(args);
        Assert.Contains("Library: 1 methods in 1 groups, from cache", second.Output);
        Assert.Contains("add System.Int32 BurstExample.Kernels::Add(", File.ReadAllText(Library));
    }

    [Theory]
    [InlineData("Linux", "lib_x.so")]
    [InlineData("Windows", "lib_x")]
    public void PatchAssemblies_MakesCompiledMethodsPInvokes(string platform, string moduleName)
    {
        // --pinvoke-name sets the module the patched methods import from. The expected module
        // keeps .so on Linux, drops it on Windows, and drops the native/ folder in both cases.
        var (code, _) = Run("--platform=" + platform, "--target=X64_SSE4", Root, "--only-static-methods",
            "--patch-assemblies-into=patched", "--pinvoke-name=native/lib_x.so");

        Assert.Equal(0, code);
        using var patched = AssemblyDefinition.ReadAssembly(Path.Combine("patched", "BurstExample.dll"));
        var kernels = patched.MainModule.GetType("BurstExample.Kernels");
        var add = kernels.Methods.Single(m => m.Name == "Add");
        // A compiled method loses its IL body and becomes a cdecl P/Invoke.
        Assert.True(add.IsPInvokeImpl && !add.HasBody && add.PInvokeInfo.IsCallConvCdecl);
        Assert.Equal(moduleName, add.PInvokeInfo.Module.Name);
        // The library's extension depends on the platform, so the file is found by pattern. The
        // Add entry must use the P/Invoke's entry point as its link name.
        var library = File.ReadAllText(Directory.GetFiles(".", "lib_burst_generated.*").Single());
        Assert.Contains($"{add.PInvokeInfo.EntryPoint} System.Int32 BurstExample.Kernels::Add(", library);
        // Twice is not compiled, so it keeps its body.
        Assert.True(kernels.Methods.Single(m => m.Name == "Twice").HasBody);
        // Loaded references from the same folder are copied beside the patched assembly.
        Assert.True(File.Exists(Path.Combine("patched", "Unity.Burst.dll")));
    }

    [Fact]
    public void DebugLog_ListsOptionsAndMethodsUsableAsMethodOption()
    {
        // The variable turns on the log under Logs. The finally block clears it so later tests run
        // without it even if the run throws.
        Environment.SetEnvironmentVariable("UNITY_BURST_DEBUG", "1");
        try
        {
            Assert.Equal(0, Run(Root, "--only-static-methods", "--target=X64_SSE4").Code);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UNITY_BURST_DEBUG", null);
        }

        var log = File.ReadAllLines(Path.Combine("Logs", "burst_bcl.log"));
        Assert.Contains("--target=X64_SSE4", log);
        // The log is expected to list each method as its text, a double dash and its link name,
        // the same form --method accepts.
        var line = log.Single(l => l.StartsWith(AddText + "--"));
        var linkName = line.Substring(AddText.Length + 2);
        // The library is deleted so only the second run's output is checked.
        File.Delete(Library);

        Assert.Equal(0, Run("--target=X64_SSE4", "--assembly-folder=" + ExampleDir, "--method=" + line).Code);
        Assert.Contains($"{linkName} System.Int32 BurstExample.Kernels::Add(", File.ReadAllText(Library));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ValidateExternalToolChain_NeedsTheLinkerOnPath(bool linkerOnPath)
    {
        // The check is expected to look for an empty file named ld in the only PATH folder.
        var bin = Directory.CreateDirectory("bin").FullName;
        if (linkerOnPath)
        {
            File.WriteAllText(Path.Combine(bin, "ld"), "");
        }

        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is reduced to this one folder so no linker elsewhere can be found. The finally
        // block restores the old value.
        Environment.SetEnvironmentVariable("PATH", bin);
        try
        {
            var (code, output) = Run("--validate-external-tool-chain");
            Assert.Equal(linkerOnPath ? 0 : 1, code);
            // On success the output must be non-empty and must not start with error:. Without the
            // linker, empty output or output starting with error: both pass.
            Assert.Equal(linkerOnPath, !output.StartsWith("error:") && output.Length > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void LogTimings_PrintsTheLibraryTimings()
    {
        // --log-timings is expected to add Backend and Link lines with millisecond counts.
        var (code, output) = Run("--target=X64_SSE4", "--assembly-folder=" + ExampleDir, "--method=" + AddText, "--log-timings");

        Assert.Equal(0, code);
        Assert.Matches(@"Backend:\s+\d+ms", output);
        Assert.Matches(@"Link:\s+\d+ms", output);
    }

    [Fact]
    public void RootAssemblyWithMethod_IsAnError()
    {
        // Combining root assemblies with --method is rejected with exit code 1.
        var (code, output) = Run(Root, "--method=" + AddText, "--target=X64_SSE4");

        Assert.Equal(1, code);
        Assert.Contains("Specifying both assembly roots and explicit methods/types at the same time is not allowed.", output);
    }
}
