// Stand-in for Unity.Burst (plain markers): BurstCompileAttribute and its FloatPrecision/FloatMode options.
using System;

namespace Unity.Burst
{
    /// <summary>
    /// Unity.Burst also defines High and Low here; this stub omits them.
    /// </summary>
    public enum FloatPrecision { Standard, Medium }

    public enum FloatMode { Default, Fast }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public FloatPrecision FloatPrecision { get; }
        public FloatMode FloatMode { get; }

        public BurstCompileAttribute() { }
        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode) { FloatPrecision = floatPrecision; FloatMode = floatMode; }
    }
}
