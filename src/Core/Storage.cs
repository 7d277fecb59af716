/*
 * Resolves the data folder once, then loads, saves and deletes named JSON files inside it. Secret
 * encrypts strings with Windows DPAPI for the current user. Load falls back to a new T, and Delete
 * swallows errors, but Save lets I/O exceptions reach the caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FentaNor.Core;

public static class Storage
{
    // pasta de dados: FENTANOR_DATA se definida; senão Dados/ ao lado do exe (portátil); senão %AppData%
    static string ResolveFolder()
    {
        var env = Environment.GetEnvironmentVariable("FENTANOR_DATA");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        var portable = Path.Combine(AppContext.BaseDirectory, "Dados");
        // The portable folder is used only if it already exists; it is never created here.
        if (Directory.Exists(portable)) return portable;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var folder = Path.Combine(appData, "FentaNor");
        // Runs on every resolve but does nothing after the first successful migration.
        MigrateOldFolder(Path.Combine(appData, "FoneSIP"), folder);
        return folder;
    }
    static void MigrateOldFolder(string old, string folder)
    {
        try
        {
            // Skipping when the new folder exists means existing data is never overwritten. Only
            // top-level *.json files are copied.
            if (Directory.Exists(folder) || !Directory.Exists(old)) return;
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(old, "*.json"))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        catch { }
    }
    /// <summary>
    /// Evaluated once on first use of Storage, so later changes to FENTANOR_DATA have no effect.
    /// </summary>
    public static readonly string Folder = ResolveFolder();

    public static string LogFile => Path.Combine(Folder, "FentaNor.log");

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    public static T Load<T>(string name) where T : new()
    {
        try
        {
            var path = Path.Combine(Folder, name);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        }
        catch { }
        return new T();
    }

    public static void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        var tmp = path + ".tmp";
        // Writing to a .tmp file and then moving it over the target keeps a half-written file from
        // replacing the real one.
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        File.Move(tmp, path, true);
    }

    public static void Delete(string name)
    {
        try { File.Delete(Path.Combine(Folder, name)); } catch { }
    }
}

internal static class Secret
{
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var bytes = Encoding.UTF8.GetBytes(plain);
        // Uses no extra entropy, so any process running as the same user can decrypt the result.
        return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }

    public static string Unprotect(string cipher)
    {
        if (string.IsNullOrEmpty(cipher)) return "";
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(cipher), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }
}
