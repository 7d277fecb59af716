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
        public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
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
        /// <summary>Mono's TextBox has no placeholder: a grey label inside the box shows it while the box is empty.</summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = box.Controls.OfType<Label>().FirstOrDefault();
                if (hint == null)
                {
                    hint = new Label { AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = box.TextLength == 0;
            }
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

    extension(Control control)
    {
        /// <summary>Mono draws at 96 DPI: the logical value is the device value.</summary>
        public int LogicalToDeviceUnits(int value) => value;
    }

    /// <summary>For the unqualified calls inside a form (the static Using in FentaNor.csproj).</summary>
    public static int LogicalToDeviceUnits(int value) => value;
}


// Updater
internal static class CompatUpdater
{
    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    extension(HttpClient client)
    {
        /// <summary>The status goes into the exception's Data, where HttpRequestException.StatusCode below reads it.</summary>
        public async Task<string> GetStringAsync(string url, CancellationToken ct)
        {
            using var resp = await client.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"{(int)resp.StatusCode} ({resp.ReasonPhrase})") { Data = { ["StatusCode"] = resp.StatusCode } };
            return await resp.Content.ReadAsStringAsync();
        }
    }

    extension(HttpRequestException ex)
    {
        public System.Net.HttpStatusCode? StatusCode => ex.Data["StatusCode"] as System.Net.HttpStatusCode?;
    }

    extension(HttpContent content)
    {
        public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => content.ReadAsStreamAsync();
    }
}
