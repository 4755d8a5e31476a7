// What net48 lacks and the launcher's and the guard's files use, each in its smallest form.
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    // The compiler slices arrays (data[..16]) through this method.
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { SystemAware }
}

namespace System
{
    internal static class Compat
    {
        extension(Array)
        {
            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }
        }

        extension(Environment)
        {
            // Milliseconds since boot, from the same clock as Environment.TickCount, without its sign.
            public static long TickCount64 => (uint)Environment.TickCount;
        }

        extension(Application)
        {
            // net48 has no per-process DPI switch; its windows keep the system's DPI.
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}
