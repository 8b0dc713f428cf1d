using System;

namespace Burst.Bcl
{
    /// <summary>An error the compiler reports to its user: bad options or input.</summary>
    public class BclAppException : Exception
    {
        /// <summary>Creates the error with a message.</summary>
        public BclAppException(string message) : base(message)
        {
        }

        /// <summary>Creates the error with a message and its cause.</summary>
        public BclAppException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
