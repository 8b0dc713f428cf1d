// Stand-in for the compiler core of the ahead-of-time compiler: diagnostics and its exceptions.
using System;

namespace Burst.Compiler.IL
{
    /// <summary>A compile error.</summary>
    public class CompilerException : Exception
    {
        /// <summary>Creates the error with its message.</summary>
        public CompilerException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}

namespace Burst.Compiler.IL.Diagnostics
{
    /// <summary>Collects diagnostics of a compilation.</summary>
    public sealed class DiagnosticBag
    {
    }

    /// <summary>Identifies a diagnostic message.</summary>
    public enum DiagnosticId
    {
        ERR_UnableToResolveType,
    }

    /// <summary>Message formats of the diagnostics.</summary>
    public static class DiagnosticFacts
    {
        /// <summary>The composite format string of <paramref name="id"/>.</summary>
        public static string GetMessageFormat(DiagnosticId id) => id switch
        {
            DiagnosticId.ERR_UnableToResolveType => "Unable to resolve type `{0}`: {1}",
            _ => throw new ArgumentOutOfRangeException(nameof(id)),
        };
    }

    /// <summary>A type that does not resolve.</summary>
    public class CompilerExceptionAssemblyResolution : CompilerException
    {
        /// <summary>Creates the error from its diagnostic and arguments.</summary>
        public CompilerExceptionAssemblyResolution(DiagnosticId diagnosticId, object[] messageArgs, Exception inner = null)
            : base(string.Format(DiagnosticFacts.GetMessageFormat(diagnosticId), messageArgs), inner)
        {
            DiagnosticId = diagnosticId;
            MessageArgs = messageArgs;
        }

        /// <summary>The diagnostic.</summary>
        public DiagnosticId DiagnosticId { get; }

        /// <summary>Arguments of the diagnostic's format.</summary>
        public object[] MessageArgs { get; }
    }

    /// <summary>A broken internal assumption.</summary>
    public class AssertionException : Exception
    {
        /// <summary>Creates the exception with its message.</summary>
        public AssertionException(string message) : base(message)
        {
        }
    }
}
