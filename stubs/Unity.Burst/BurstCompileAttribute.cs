// Stand-in for the attribute library of the ahead-of-time compiler: only the attribute and enums the front end reads.
using System;

namespace Unity.Burst
{
    /// <summary>Floating-point precision requested for a method (same order as the compiler core's enum).</summary>
    public enum FloatPrecision
    {
        /// <summary>Standard precision.</summary>
        Standard,
        /// <summary>High precision.</summary>
        High,
        /// <summary>Medium precision.</summary>
        Medium,
        /// <summary>Low precision.</summary>
        Low,
    }

    /// <summary>Floating-point mode requested for a method (same order as the compiler core's enum).</summary>
    public enum FloatMode
    {
        /// <summary>Default mode.</summary>
        Default,
        /// <summary>Strict mode.</summary>
        Strict,
        /// <summary>Deterministic mode.</summary>
        Deterministic,
        /// <summary>Fast mode.</summary>
        Fast,
    }

    /// <summary>Marks a method or type for ahead-of-time compilation.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
        /// <summary>Creates the attribute with default settings.</summary>
        public BurstCompileAttribute()
        {
        }

        /// <summary>Creates the attribute with the given float precision and mode.</summary>
        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode)
        {
            FloatPrecision = floatPrecision;
            FloatMode = floatMode;
        }

        /// <summary>Floating-point mode.</summary>
        public FloatMode FloatMode { get; set; }

        /// <summary>Floating-point precision.</summary>
        public FloatPrecision FloatPrecision { get; set; }

        /// <summary>Extra compiler options, in command-line form.</summary>
        public string[] Options { get; set; }

        /// <summary>Compiles the method in debug mode.</summary>
        public bool Debug { get; set; }
    }
}
