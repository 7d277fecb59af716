using System.Runtime.CompilerServices;

namespace FentaNor.Tests;

/// <summary>Every run keeps its data in a temp folder: FENTANOR_DATA is set before Storage is first used.</summary>
internal static class TestData
{
    // test.sh exports it before the runner starts, since Mono may not run the module initializer first
    public static readonly string Folder = Environment.GetEnvironmentVariable("FENTANOR_DATA") is { Length: > 0 } set
        ? set : Path.Combine(Path.GetTempPath(), "fentanor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("FENTANOR_DATA", Folder);
    }

    public static string File(string name) => Path.Combine(Folder, name);
}
