using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using FentaNor.Core;
using FentaNor.UI;

namespace FentaNor;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (Online.Updater.HandleStartup(args)) return 0;
        // Modo administrador pedido por HostsManager.TryGrantPermission: libera o arquivo hosts para os usuários
        if (args.Contains("/conceder-permissao-hosts")) return GrantHostsPermission() ? 0 : 1;
        // Configurações > Aplicativos > Desinstalar
        if (args.Contains("/desinstalar")) return Setup.Installer.Uninstall() ? 0 : 1;
        // link tel:/callto:/sip: (o Windows chama o exe com o link)
        var link = args.FirstOrDefault(a => a.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
            || a.StartsWith("callto:", StringComparison.OrdinalIgnoreCase) || a.StartsWith("sip:", StringComparison.OrdinalIgnoreCase));
        // tel:/callto: viram o número (o sip: fica como endereço)
        link = link == null ? "" : Regex.Replace(Uri.UnescapeDataString(link), "^(tel:|callto:(//)?)", "", RegexOptions.IgnoreCase);
        // já está aberto: entrega o link (ou só mostra a janela) e sai
        if (HandOver(link)) return 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var form = new MainForm();
        Listen(l => form.BeginInvoke(new Action(() => form.OpenLink(l))));
        if (link.Length > 0) form.Shown += (_, _) => form.Dial(link);
        Application.Run(form);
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

    // canal entre instâncias: a primeira escuta em 127.0.0.1 e grava a porta na pasta de dados
    static string PortFile => Path.Combine(Storage.Folder, "instancia.porta");

    /// <summary>Entrega o link à instância em execução; false quando não há nenhuma.</summary>
    internal static bool HandOver(string link)
    {
        try
        {
            if (!int.TryParse(File.ReadAllText(PortFile), out int port)) return false;
            using var client = new TcpClient();
            if (!client.ConnectAsync(IPAddress.Loopback, port).Wait(1000)) return false;
            using var w = new StreamWriter(client.GetStream());
            w.WriteLine(link);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Recebe os links das próximas instâncias (uma linha por conexão).</summary>
    internal static void Listen(Action<string> open)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Directory.CreateDirectory(Storage.Folder);
        File.WriteAllText(PortFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var c = listener.AcceptTcpClient();
                    using var r = new StreamReader(c.GetStream());
                    open(r.ReadLine() ?? "");
                }
                catch { }
            }
        }) { IsBackground = true, Name = "links" }.Start();
    }
}
