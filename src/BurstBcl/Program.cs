/*
 * Command-line entry point that parses options and then either validates the external tool chain
 * or compiles and links the selected methods. After compiling, it patches assemblies with every
 * compiled method and reports each library. Options are parsed with a collection for unknown
 * arguments, so the one extra switch handled here can be pulled out first; anything else left over
 * is an error. Errors of the expected kinds become a message on standard error and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst.Compiler.IL;

namespace Burst.Bcl
{
    /// <summary>Command-line start of the compiler.</summary>
    public static class Program
    {
        /// <summary>
        /// Compiles the methods the options select, links the libraries, patches the assemblies when
        /// asked and prints each library's outputs. Returns 0, or 1 after printing an error.
        /// </summary>
        public static int Main(string[] args)
        {
            // Only BclAppException, CompilerException and InvalidOperationException are turned
            // into exit code 1; any other exception escapes Main.
            try
            {
                var options = new BclOptions();
                var otherArgs = new List<string>();
                // Passing a collection makes Configure collect unknown arguments instead of
                // throwing; Remove then takes out one occurrence of the validate switch and
                // reports whether it was there.
                options.Configure(args, otherArgs);
                var validateToolChain = otherArgs.Remove("--validate-external-tool-chain");
                if (otherArgs.Count > 0)
                {
                    throw new BclAppException($"Unknown option `{otherArgs[0]}`");
                }

                var app = new BclApp(options);
                if (validateToolChain)
                {
                    // Validation mode prints the chosen LLVM backend and returns before any method
                    // is looked up or compiled.
                    app.ValidateExternalToolChain();
                    Console.WriteLine(app.DetermineLLVMBackend());
                    return 0;
                }

                var requests = app.GetMethodsToCompile();
                var result = app.CompileAndLink(requests);

                // The per-target groups hold the same methods; one MethodGroup keeps each once.
                var allMethods = new BclApp.MethodGroup(options);
                foreach (var group in requests.SelectMany(r => r.MethodGroups))
                {
                    allMethods.AddMethods(group.Methods);
                }

                if (options.PatchedAssembliesOutputFolder != null)
                {
                    // The patch folder is made to exist before ProducePatchedAssemblies runs.
                    Directory.CreateDirectory(options.PatchedAssembliesOutputFolder);
                }

                app.ProducePatchedAssemblies(new List<BclApp.MethodGroup> { allMethods });

                foreach (var library in result.LibraryResults)
                {
                    // Counts distinct link names across the library's groups, so a method present
                    // in several groups counts once.
                    var methodCount = library.Request.MethodGroups.SelectMany(g => g.Methods).Select(m => m.LinkName).Distinct().Count();
                    Console.WriteLine($"Library: {methodCount} methods in {library.Request.MethodGroups.Count} groups{(library.FromCache ? ", from cache" : "")}");
                    foreach (var output in library.Outputs)
                    {
                        Console.WriteLine("    " + output.Path);
                    }

                    if (options.LogTimings)
                    {
                        PrintTiming("Backend", library.BackendTime);
                        PrintTiming("Link", library.LinkTime);
                        PrintTiming("Total", library.TotalTime);
                        if (library.Timings != null)
                        {
                            // Reflects over the public fields of NativeCompilerTimings, reading
                            // each as a TimeSpan, and prints only those above zero.
                            foreach (var field in typeof(NativeCompilerTimings).GetFields())
                            {
                                var time = (TimeSpan)field.GetValue(library.Timings);
                                if (time > TimeSpan.Zero)
                                {
                                    PrintTiming(field.Name, time);
                                }
                            }
                        }
                    }
                }

                return 0;
            }
            catch (Exception ex) when (ex is BclAppException or CompilerException or InvalidOperationException)
            {
                // InvalidOperationException: errors of the targets, paths and tool chain.
                var message = "error: " + ex.Message;
                // Appends each nested cause on its own indented line, from outermost to innermost.
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                {
                    message += Environment.NewLine + "    " + inner.Message;
                }

                Console.Error.WriteLine(message);
                return 1;
            }
        }

        private static void PrintTiming(string name, TimeSpan time)
        {
            // The name and colon are left-aligned in 40 columns, and the milliseconds are rounded
            // to a whole number and right-aligned in 7, so 12.6 ms prints as 13ms.
            Console.WriteLine($"    {name + ":",-40}{time.TotalMilliseconds,7:0}ms");
        }
    }
}
