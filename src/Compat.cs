// What the files call and Mono's .NET Framework profile lacks, added as C# 14 extension members so the
// callers stay as written.
using System.Diagnostics;

namespace FentaNor;

internal static class Compat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Environment)
    {
        /// <summary>The program's own .exe; under Mono the process is mono itself, so the entry assembly is asked.</summary>
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location
            ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(File)
    {
        public static void Move(string source, string dest, bool overwrite)
        {
            if (overwrite && File.Exists(dest)) File.Delete(dest);
            File.Move(source, dest);
        }
    }

    extension(TextBox box)
    {
        /// <summary>Mono's TextBox has no placeholder; the text stays empty and the hint goes to the tooltip-free AccessibleDescription.</summary>
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? "";
            set => box.AccessibleDescription = value;
        }
    }
}
