// What the files call from newer .NET and that neither net48 nor the Polyfill package brings:
// the same behaviour, written over the net48 calls.
namespace System
{
    /// <summary>Single-precision maths over <see cref="Math"/>, as newer .NET has it.</summary>
    internal static class MathF
    {
        public const float PI = (float)Math.PI;
        public const float Tau = (float)(2 * Math.PI);
        public static float Abs(float x) => Math.Abs(x);
        public static float Acos(float x) => (float)Math.Acos(x);
        public static float Atan(float x) => (float)Math.Atan(x);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Cos(float x) => (float)Math.Cos(x);
        public static float Exp(float x) => (float)Math.Exp(x);
        public static float Max(float x, float y) => Math.Max(x, y);
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
        public static float Round(float x) => (float)Math.Round(x);
        public static float Sin(float x) => (float)Math.Sin(x);
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
    }

    internal static class EnvironmentCompat
    {
        extension(Environment)
        {
            /// <summary>Milliseconds since the system started, without the 25-day wrap of TickCount.</summary>
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
        }
    }
}

namespace System.Windows.Forms
{
    internal static class ControlDpi
    {
        private static int? ecran;

        extension(Control control)
        {
            /// <summary>
            /// The DPI that Control.ScreenDpi gives on .NET Framework 4.7 and later, which Mono's Windows
            /// Forms lacks: the screen's, read once.
            /// </summary>
            public int ScreenDpi => ecran ??= ReadScreenDpi();
        }

        private static int ReadScreenDpi()
        {
            using Drawing.Graphics g = Drawing.Graphics.FromHwnd(IntPtr.Zero);
            return (int)g.DpiX;
        }
    }
}
