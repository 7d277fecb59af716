using System.Security.AccessControl;
using System.Security.Principal;

namespace FentaNor;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Modo administrador pedido por HostsManager.TryGrantPermission: libera o arquivo hosts para os usuários
        if (args.Contains("/conceder-permissao-hosts")) return GrantHostsPermission() ? 0 : 1;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        return 0;
    }

    static bool GrantHostsPermission()
    {
        try
        {
            var hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
            var acl = File.GetAccessControl(hosts);
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify, AccessControlType.Allow));
            File.SetAccessControl(hosts, acl);
            return true;
        }
        catch { return false; }
    }
}
