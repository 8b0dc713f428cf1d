using Unity.Burst;

namespace BurstExample
{
    /// <summary>Static methods marked for compilation; the attribute settings put them into different groups.</summary>
    [BurstCompile]
    public static class Kernels
    {
        /// <summary>Adds two integers (default settings).</summary>
        [BurstCompile]
        public static int Add(int a, int b)
        {
            return a + b;
        }

        /// <summary>Sums n floats read through a pointer (default settings).</summary>
        [BurstCompile]
        public static unsafe float Sum(float* values, int n)
        {
            var sum = 0f;
            for (var i = 0; i < n; i++)
            {
                sum += values[i];
            }

            return sum;
        }

        /// <summary>Linear interpolation with low precision, fast float mode (constructor arguments).</summary>
        [BurstCompile(FloatPrecision.Low, FloatMode.Fast)]
        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>Scales a value in place, compiled in debug mode.</summary>
        [BurstCompile(Debug = true)]
        public static void Scale(ref float value, float factor)
        {
            value *= factor;
        }

        /// <summary>Hypotenuse length, with the float mode given as a compiler option.</summary>
        [BurstCompile(Options = new[] { "--float-mode=Deterministic" })]
        public static double Hypot(double x, double y)
        {
            return System.Math.Sqrt(x * x + y * y);
        }

        /// <summary>Not marked: a scan leaves it out.</summary>
        public static int Twice(int x)
        {
            return x * 2;
        }
    }

    /// <summary>A type without the attribute: <c>--type</c> takes its public static methods.</summary>
    public static class Geometry
    {
        /// <summary>Area of a rectangle.</summary>
        public static float Area(float width, float height)
        {
            return width * height;
        }

        /// <summary>Perimeter of a rectangle.</summary>
        public static float Perimeter(float width, float height)
        {
            return Half(width + height) * 4;
        }

        private static float Half(float x)
        {
            return x * 0.5f;
        }
    }
}
