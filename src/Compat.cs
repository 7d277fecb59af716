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

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(System.Security.Cryptography.SHA256)
    {
        public static async Task<byte[]> HashDataAsync(Stream stream, CancellationToken ct = default)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            var buf = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(buf, 0, buf.Length, ct)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
            sha.TransformFinalBlock(buf, 0, 0);
            return sha.Hash;
        }
    }
}
