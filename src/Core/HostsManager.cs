/*
 * Reads and edits the Windows hosts file in the system folder. Read turns each non-comment line
 * into a HostsEntry built from its first two fields. TryApply removes every line whose second
 * field matches the host, optionally appends a new mapping, and rewrites the file. When that write
 * fails, TryGrantPermission relaunches the executable elevated with a switch and waits for it.
 * MatchesHost repeats Read's parsing, so listing and removal agree on what a line holds.
 */
using System.Diagnostics;

namespace FentaNor.Core;

public static class HostsManager
{
    private static readonly string HostsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");

    public static List<HostsEntry> Read()
    {
        var list = new List<HostsEntry>();
        try
        {
            foreach (var raw in File.ReadAllLines(HostsPath))
            {
                var line = raw.Trim();
                // Whole-line comments are skipped here, so a '#' found later is always at index 1
                // or beyond.
                if (line.Length == 0 || line[0] == '#') continue;
                var comment = line.IndexOf('#');
                if (comment > 0) line = line[..comment].Trim();
                var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // Only the address and the first name are kept, and any extra aliases are dropped.
                if (parts.Length >= 2) list.Add(new HostsEntry(parts[0], parts[1]));
            }
        }
        catch { }
        return list;
    }

    // true if saved without elevation (the file was writable). false when it needs permission.
    public static bool TryApply(string acao, string ip, string host)
    {
        try
        {
            var lines = File.ReadAllLines(HostsPath).ToList();
            // Removing every match first means that adding replaces an existing mapping instead of
            // duplicating it.
            lines.RemoveAll(l => MatchesHost(l, host));
            // Any other acao, or an empty ip, leaves the host removed only.
            if (acao == "adicionar" && ip.Length > 0) lines.Add(ip + "\t" + host);
            File.WriteAllLines(HostsPath, lines);
            return true;
        }
        catch { return false; }
    }

    // runs the app elevated in hosts-permission mode and waits for it to finish
    public static bool TryGrantPermission()
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath, "/conceder-permissao-hosts");
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            using var p = Process.Start(psi);
            if (p is null) return false;
            // If the child is still running after 30 s, reading ExitCode throws, and the catch
            // returns false.
            p.WaitForExit(30000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    private static bool MatchesHost(string rawLine, string host)
    {
        var line = rawLine.Trim();
        if (line.Length == 0 || line[0] == '#') return false;
        var comment = line.IndexOf('#');
        if (comment > 0) line = line[..comment].Trim();
        var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Only the second field is compared, so a host that appears only as a third-field alias is
        // left in place.
        return parts.Length >= 2 && string.Equals(parts[1], host, StringComparison.OrdinalIgnoreCase);
    }
}
