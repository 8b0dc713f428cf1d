/*
 * Checks the rules under the jobs one layer down. Groups asks BclApp which methods it would
 * compile without running a build, Configure is called directly to inspect the parsed groups, and
 * Run covers the error paths through Program.Main. WriteTestCases supplies attribute combinations
 * the example assembly lacks.
 */
using Burst.Bcl;
using Burst.Compiler.IL;

namespace BurstBcl.Tests;

/// <summary>Rules the jobs rest on: method selection, CPU filtering, errors and option parsing.</summary>
public class RuleTests : BclTestBase
{
    [Fact]
    public void Scan_SkipsIgnoredAndCompilerHandledTests()
    {
        // Of the seven Cases methods only two should remain, both in a single group.
        var groups = Groups("--root-assembly=" + WriteTestCases(), "--only-static-methods", "--target=X64_SSE4");

        // Ignore (before or after), ExpectCompilerException = true, TargetCpu and TestCpu all exclude.
        Assert.Equal(["NotExpectingError", "Plain"], Assert.Single(groups));
    }

    [Fact]
    public void ExplicitTestMethods_WithTestCpu_OnlyForCompatibleTargets()
    {
        // An explicit type with two targets gives one group per target, in --target order.
        // Avx2Only carries TestCpu with TargetCpu AVX2, so it is kept only in the AVX2 group.
        // AnyCpu has no attribute, so it appears in both.
        var groups = Groups("--assembly=" + WriteTestCases(), "--type=Burst.Compiler.IL.Tests.CpuCases", "--target=X64_SSE4", "--target=AVX2");

        Assert.Equal(2, groups.Count);
        Assert.Equal(["AnyCpu"], groups[0]);
        Assert.Equal(["AnyCpu", "Avx2Only"], groups[1]);
    }

    [Fact]
    public void CompileError_IsRethrownAndEndsWithNonZeroExit()
    {
        // Missing is InternalCall with no IL, so compiling it fails. The error text must reach the
        // output, and the exit code must be 1.
        var (code, output) = Run("--assembly=" + WriteTestCases(), "--type=Broken.NoBody", "--target=X64_SSE4");

        Assert.Equal(1, code);
        Assert.StartsWith("error:", output);
        Assert.Contains("Missing", output);
    }

    [Fact]
    public void Configure_GroupsStartFromTopLevelOptions()
    {
        var options = new BclOptions();
        // --assembly and --threads land in the top-level options wherever they are written, and
        // every group takes the top-level thread count and target. --float-mode and a later
        // --target stay with their own group.
        options.Configure(["--target=X64_SSE4", "--group", "--method=a", "--float-mode=Fast", "--assembly=x.dll",
            "--group", "--target=AVX2", "--type=T", "--threads=3"], null);

        Assert.Equal(["x.dll"], options.Assemblies);
        Assert.Equal(3, options.Threads);
        Assert.Equal([TargetCpu.X64_SSE4], options.Groups[0].Targets);
        Assert.Equal((FloatMode.Fast, 3), (options.Groups[0].FloatMode, options.Groups[0].Threads));
        Assert.Equal(["a"], options.Groups[0].Methods);
        Assert.Equal([TargetCpu.AVX2], options.Groups[1].Targets);
        Assert.Equal(TargetCpu.AVX2, options.Groups[1].Target);
        Assert.Equal(FloatMode.Default, options.Groups[1].FloatMode);
        Assert.Equal(["T"], options.Groups[1].Types);
    }

    [Theory]
    [InlineData("--unknown", "Unknown option `--unknown`")]
    [InlineData("--threads=0", "`--threads` must be above zero")]
    [InlineData("--target=Pentium", "`--target` takes one of")]
    [InlineData("--method", "`--method` needs a value")]
    public void BadOption_IsAnError(string option, string message)
    {
        // Each bad option on its own must stop parsing with exit code 1 and a message naming the
        // option.
        var (code, output) = Run(option);

        Assert.Equal(1, code);
        Assert.Contains(message, output);
    }
}
