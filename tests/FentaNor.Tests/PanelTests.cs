using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FentaNor.Core;
using FentaNor.Online;

namespace FentaNor.Tests;

/// <summary>The panel stand-in (stubs/PanelServer) on a free loopback port with the seed file; Stop/Start keep the port.</summary>
internal sealed class PanelStandIn : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly int Port;
    public string Url => $"http://127.0.0.1:{Port}";
    private Process? server;

    public PanelStandIn()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Start();
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "PanelServer"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }

    public void Start()
    {
        var dll = Path.Combine(Root, "stubs/PanelServer/bin/Debug/net8.0/PanelServer.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --seed \"{Path.Combine(Root, "stubs/PanelServer/seed.json")}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        server = Process.Start(psi)!;
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        var until = DateTime.Now.AddSeconds(30);
        while (true)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) when (DateTime.Now < until && !server.HasExited) { Thread.Sleep(200); }
        }
    }

    public void Stop()
    {
        if (server is { HasExited: false }) { server.Kill(); server.WaitForExit(10000); }
        server = null;
    }

    public void Dispose() => Stop();

    /// <summary>A PanelSync logged in as the seed's user, with its own settings and contacts.</summary>
    public async Task<(PanelSync panel, AppSettings settings, ContactBook contacts)> LoginAsync(string login, string password)
    {
        var settings = new AppSettings();
        var contacts = new ContactBook();
        var panel = new PanelSync(() => settings, contacts);
        Assert.Null(await panel.LoginAsync(Url, login, password));
        return (panel, settings, contacts);
    }
}

[Collection("Painel")]   // the session file is shared
public class PanelTests : IDisposable
{
    private readonly PanelStandIn server = new();

    public PanelTests() => PanelSync.Interval = TimeSpan.FromMinutes(10);
    public void Dispose() => server.Dispose();

    [Fact]
    public async Task LoginRefusesWrongPasswordKeepsSessionWithoutPasswordAndLogsOut()
    {
        Storage.Delete("panel_session.json");   // first start: not logged in
        var panel = new PanelSync(() => new AppSettings(), new ContactBook());
        Assert.Equal("Usuário ou senha inválidos.", await panel.LoginAsync(server.Url, "ana", "errada"));
        Assert.False(panel.LoggedIn);
        Assert.Equal("Endereço do painel inválido.", await panel.LoginAsync("http://", "ana", "ana123"));

        Assert.Null(await panel.LoginAsync(server.Url, "ana", "ana123"));
        Assert.True(panel.LoggedIn);
        Assert.Equal("Ana Souza", panel.UserName);
        Assert.Equal(server.Url + "/api.php", panel.Url);
        Assert.DoesNotContain("ana123", File.ReadAllText(TestData.File("panel_session.json")));

        var restarted = new PanelSync(() => new AppSettings(), new ContactBook());   // program started again
        Assert.True(restarted.LoggedIn);
        await restarted.SyncAsync();
        Assert.Equal("", restarted.LastError);
        Assert.NotNull(restarted.LastSync);

        await restarted.LogoutAsync();
        Assert.False(restarted.LoggedIn);
        await panel.SyncAsync();   // the token was ended by the panel: back to login mode
        Assert.False(panel.LoggedIn);
    }

    [Fact]
    public async Task HistoryQueuedWhileServerDownIsUploadedLater()
    {
        var (panel, _, _) = await server.LoginAsync("bruno", "bruno123");
        server.Stop();
        panel.Add(new CallRecord { Id = "c1", Number = "200", Kind = CallKind.Outgoing, Time = DateTime.Now, DurationSeconds = 42 });
        panel.Add(new TransferRecord { CallId = "c1", Target = "203", Kind = TransferKind.Blind, Success = true });
        await panel.SyncAsync();
        Assert.Equal(2, panel.Pending);
        Assert.Equal("Não foi possível conectar ao painel.", panel.LastError);

        server.Start();
        await panel.SyncAsync();
        Assert.Equal(0, panel.Pending);
        Assert.Equal("", panel.LastError);

        var (admin, _, _) = await server.LoginAsync("admin", "admin123");
        var (dados, erro) = await admin.CallAsync("admin_dados");
        Assert.Null(erro);
        var call = Assert.Single(dados!["chamadas"]!.AsArray());
        Assert.Equal("Outgoing", (string)call!["kind"]!);
        Assert.Equal(42, (int)call["durationSeconds"]!);
        Assert.Equal("203", (string)Assert.Single(dados["transferencias"]!.AsArray())!["target"]!);
        await panel.LogoutAsync();
    }

    [Fact]
    public async Task CompanyContactsAndDepartmentsReachContactBook()
    {
        var (panel, _, contacts) = await server.LoginAsync("bruno", "bruno123");
        await panel.SyncAsync();
        Assert.Equal("Recepção", contacts.FindName("200"));
        Assert.All(contacts.Shared, c => Assert.True(c.Shared));
        Assert.Equal("Suporte", contacts.FindName("600"));   // department queue
        await panel.LogoutAsync();
        Assert.Empty(contacts.Shared);
        Assert.Empty(contacts.Departments);
    }

    [Fact]
    public async Task ProvisionGivesTheUsersSipAccountOrNone()
    {
        var (panel, _, _) = await server.LoginAsync("ana", "ana123");
        var (conta, erro) = await panel.FetchProvisionAsync();
        Assert.Null(erro);
        Assert.Equal("localhost:5072", conta!.Servidor);
        Assert.Equal("201", conta.Usuario);
        Assert.Equal("127.0.0.1", conta.Ip);

        var (carla, _, _) = await server.LoginAsync("carla", "carla123");
        var (none, noError) = await carla.FetchProvisionAsync();
        Assert.Null(none);
        Assert.Null(noError);
    }

    [Fact]
    public async Task DndAndScheduleSetByAdminReachSettingsOnce()
    {
        var (panel, settings, _) = await server.LoginAsync("ana", "ana123");
        var (admin, _, _) = await server.LoginAsync("admin", "admin123");
        int changed = 0;
        panel.SettingsChanged += () => changed++;
        await panel.SyncAsync();
        Assert.False(settings.DoNotDisturb);

        Assert.Null((await admin.CallAsync("admin_config", new { login = "ana", dnd = true, aa = true })).erro);
        await panel.SyncAsync();
        Assert.True(settings.DoNotDisturb);
        Assert.True(settings.AutoAnswer);
        Assert.Equal(1, changed);

        settings.DoNotDisturb = false;   // the user turns it off here: the panel's old order is not applied again
        await panel.SyncAsync();
        Assert.False(settings.DoNotDisturb);

        var closed = new { inicio = "00:00", fim = "00:00" };
        Assert.Null((await admin.CallAsync("admin_config", new { login = "ana", escala = closed })).erro);
        await panel.SyncAsync();
        Assert.True(panel.ForaDeEscala);
        await panel.LogoutAsync();
    }

    [Fact]
    public async Task TeamMemberDndRequestReachesTheMemberOnlyFromHisTeam()
    {
        var (ana, _, _) = await server.LoginAsync("ana", "ana123");
        var (bruno, brunoSettings, _) = await server.LoginAsync("bruno", "bruno123");
        bruno.Report(new PanelSnapshot("202", "Bruno Lima", "pbx", "Online", 1, false, false));
        await bruno.SyncAsync();
        await ana.SyncAsync();
        var member = ana.Team!.Single(m => m.Nome == "Bruno Lima");
        Assert.Equal("em_chamada", member.Estado);
        Assert.Equal("Suporte", member.Departamento);
        Assert.Null(bruno.Team);   // no team for a plain user

        Assert.Null(await ana.SetMemberAsync(member.Id, dnd: true));
        await bruno.SyncAsync();
        Assert.True(brunoSettings.DoNotDisturb);
        Assert.Equal("Sem permissão para alterar este ramal.", await bruno.SetMemberAsync(ana.UserId, aa: true));
    }

    [Fact]
    public void PanelAddressAndCallScheduleRules()
    {
        Assert.Equal("https://painel.example/api.php", PanelSync.NormalizeUrl(" painel.example "));
        Assert.Equal("http://127.0.0.1:5080/sub/api.php", PanelSync.NormalizeUrl("http://127.0.0.1:5080/sub/"));
        Assert.Equal("https://x.example/painel/api.php", PanelSync.NormalizeUrl("https://x.example/painel/api.php"));
        Assert.ThrowsAny<Exception>(() => PanelSync.NormalizeUrl("ftp://x.example"));
        Assert.ThrowsAny<Exception>(() => PanelSync.NormalizeUrl("http://a b"));

        var escala = System.Text.Json.Nodes.JsonNode.Parse("""{"inicio":"08:00","fim":"18:00","dias":[1,2,3,4,5]}""")!.AsObject();
        var monday = new DateTime(2026, 12, 14);
        Assert.True(PanelSync.InSchedule(escala, monday.AddHours(8)));
        Assert.False(PanelSync.InSchedule(escala, monday.AddHours(18)));
        Assert.False(PanelSync.InSchedule(escala, monday.AddDays(-1).AddHours(10)));   // sunday
        Assert.True(PanelSync.InSchedule(null, monday));
    }
}
