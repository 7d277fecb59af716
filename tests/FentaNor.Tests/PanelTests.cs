using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FentaNor.Core;
using System.Reflection;
using FentaNor.Online;
using FentaNor.UI;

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
        // Port 0 makes the OS pick a free loopback port. The listener is stopped only so the
        // server can bind that port, and the port is kept for every later Start.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Start();
    }

    /// <summary>
    /// Climbs from the test binaries' folder to the first ancestor holding stubs/PanelServer. Root
    /// and the paths below are built from that folder.
    /// </summary>
    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "PanelServer"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return dir;
    }

    public void Start()
    {
        // The server must already be built in Debug for net8.0 at this fixed path.
        var dll = Path.Combine(Root, "stubs/PanelServer/bin/Debug/net8.0/PanelServer.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --seed \"{Path.Combine(Root, "stubs/PanelServer/seed.json")}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        server = Process.Start(psi)!;
        // Both pipes are redirected and read asynchronously, with the lines thrown away, so the
        // child never blocks writing to a full pipe.
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        // Polls every 200 ms until the port accepts a connection. The filter stops retrying after
        // 30 s or once the process has exited, so the SocketException then escapes and fails the
        // test.
        var until = DateTime.Now.AddSeconds(30);
        while (true)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) when (DateTime.Now < until && !server.HasExited) { Thread.Sleep(200); }
        }
    }

    public void Stop()
    {
        // Only a running process is killed. The wait of up to 10 s lets the port be released
        // before a later Start binds it again.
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
        // LoginAsync returns null on success and an error message otherwise.
        Assert.Null(await panel.LoginAsync(Url, login, password));
        return (panel, settings, contacts);
    }
}

[Collection("MainForm")]   // the session file and settings.json are shared with the window's tests
public class PanelTests : IDisposable
{
    private readonly PanelStandIn server = new();

    /// <summary>
    /// A long interval, so the tests get syncs only where they call SyncAsync themselves.
    /// </summary>
    public PanelTests() => PanelSync.Interval = TimeSpan.FromMinutes(10);
    public void Dispose() => server.Dispose();

    [Fact]
    public async Task LoginRefusesWrongPasswordKeepsSessionWithoutPasswordAndLogsOut()
    {
        Storage.Delete("panel_session.json");   // first start: not logged in
        var panel = new PanelSync(() => new AppSettings(), new ContactBook());
        // Messages are compared word for word, so changing their text breaks these checks.
        Assert.Equal("Usuário ou senha inválidos.", await panel.LoginAsync(server.Url, "ana", "errada"));
        Assert.False(panel.LoggedIn);
        Assert.Equal("Endereço do painel inválido.", await panel.LoginAsync("http://", "ana", "ana123"));

        Assert.Null(await panel.LoginAsync(server.Url, "ana", "ana123"));
        Assert.True(panel.LoggedIn);
        Assert.Equal("Ana Souza", panel.UserName);
        // The stored Url is the normalized address, with /api.php appended.
        Assert.Equal(server.Url + "/api.php", panel.Url);
        // The session file must hold no password. A restart has to work from what is saved there.
        Assert.DoesNotContain("ana123", File.ReadAllText(TestData.File("panel_session.json")));

        var restarted = new PanelSync(() => new AppSettings(), new ContactBook());   // program started again
        // A new instance reads the saved session, so it is logged in without calling LoginAsync.
        Assert.True(restarted.LoggedIn);
        await restarted.SyncAsync();
        Assert.Equal("", restarted.LastError);
        Assert.NotNull(restarted.LastSync);

        // Logging out ends the token that both instances share. The other instance only notices on
        // its next sync.
        await restarted.LogoutAsync();
        Assert.False(restarted.LoggedIn);
        await panel.SyncAsync();   // the token was ended by the panel: back to login mode
        Assert.False(panel.LoggedIn);
    }

    [Fact]
    public async Task HistoryQueuedWhileServerDownIsUploadedLater()
    {
        var (panel, _, _) = await server.LoginAsync("bruno", "bruno123");
        // The server goes down after login, so both records stay queued and the sync reports the
        // connection error.
        server.Stop();
        panel.Add(new CallRecord { Id = "c1", Number = "200", Kind = CallKind.Outgoing, Time = DateTime.Now, DurationSeconds = 42 });
        panel.Add(new TransferRecord { CallId = "c1", Target = "203", Kind = TransferKind.Blind, Success = true });
        await panel.SyncAsync();
        Assert.Equal(2, panel.Pending);
        Assert.Equal("Não foi possível conectar ao painel.", panel.LastError);

        // Start reuses the same port, so the address the panel stored still reaches the server.
        server.Start();
        await panel.SyncAsync();
        Assert.Equal(0, panel.Pending);
        Assert.Equal("", panel.LastError);

        var (admin, _, _) = await server.LoginAsync("admin", "admin123");
        var (dados, erro) = await admin.CallAsync("admin_dados");
        Assert.Null(erro);
        // Exactly one call and one transfer on the server shows the queue was uploaded once, not
        // twice.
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
        // Logout removes everything the panel put into the contact book.
        Assert.Empty(contacts.Shared);
        Assert.Empty(contacts.Departments);
    }

    [Fact]
    public async Task ProvisionGivesTheUsersSipAccountOrNone()
    {
        var (panel, _, _) = await server.LoginAsync("ana", "ana123");
        var (conta, erro) = await panel.FetchProvisionAsync();
        Assert.Null(erro);
        Assert.Equal("localhost:5796", conta!.Servidor);
        Assert.Equal("201", conta.Usuario);
        Assert.Equal("127.0.0.1", conta.Ip);

        var (carla, _, _) = await server.LoginAsync("carla", "carla123");
        // A user without a SIP account gets (null, null), which is not an error.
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
        // A single sync that changed two settings raises SettingsChanged once. The first sync,
        // which changed nothing, raised nothing.
        Assert.Equal(1, changed);

        settings.DoNotDisturb = false;   // the user turns it off here: the panel's old order is not applied again
        await panel.SyncAsync();
        Assert.False(settings.DoNotDisturb);

        // Equal start and end times put every moment outside the schedule, as the check on
        // ForaDeEscala shows.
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
        // This report is what makes Bruno appear as em_chamada to Ana below.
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
        // A plain user may not change another user's extension and gets the refusal text.
        Assert.Equal("Sem permissão para alterar este ramal.", await bruno.SetMemberAsync(ana.UserId, aa: true));
    }

    [Fact]
    public void PanelAddressAndCallScheduleRules()
    {
        // The address is trimmed and gets https when it has no scheme. api.php is appended unless
        // the path already ends with it. Other schemes and malformed hosts throw.
        Assert.Equal("https://painel.example/api.php", PanelSync.NormalizeUrl(" painel.example "));
        Assert.Equal("http://127.0.0.1:5080/sub/api.php", PanelSync.NormalizeUrl("http://127.0.0.1:5080/sub/"));
        Assert.Equal("https://x.example/painel/api.php", PanelSync.NormalizeUrl("https://x.example/painel/api.php"));
        Assert.ThrowsAny<Exception>(() => PanelSync.NormalizeUrl("ftp://x.example"));
        Assert.ThrowsAny<Exception>(() => PanelSync.NormalizeUrl("http://a b"));

        // Days are DayOfWeek numbers (1..5 is Monday to Friday, Sunday is 0). The window includes
        // its start and excludes its end, so 08:00 is in and 18:00 is out.
        var escala = System.Text.Json.Nodes.JsonNode.Parse("""{"inicio":"08:00","fim":"18:00","dias":[1,2,3,4,5]}""")!.AsObject();
        var monday = new DateTime(2026, 12, 14);
        Assert.True(PanelSync.InSchedule(escala, monday.AddHours(8)));
        Assert.False(PanelSync.InSchedule(escala, monday.AddHours(18)));
        Assert.False(PanelSync.InSchedule(escala, monday.AddDays(-1).AddHours(10)));   // sunday
        // With no schedule, every time counts as inside.
        Assert.True(PanelSync.InSchedule(null, monday));
        // An end before the start wraps past midnight, so 23:00 and 05:00 are in and 12:00 is out.
        var night = System.Text.Json.Nodes.JsonNode.Parse("""{"inicio":"22:00","fim":"06:00"}""")!.AsObject();
        Assert.True(PanelSync.InSchedule(night, monday.AddHours(23)));
        Assert.True(PanelSync.InSchedule(night, monday.AddHours(5)));
        Assert.False(PanelSync.InSchedule(night, monday.AddHours(12)));
    }
}

/// <summary>The panel as the main window joins it: team panel, company contacts, admin DND, a member request, the panel's SIP account.</summary>
[Collection("MainForm")]
public class PanelWindowTests : IDisposable
{
    private readonly PanelStandIn server = new();
    public void Dispose() => server.Dispose();

    static readonly WindowsFormsSynchronizationContext Ui = StartUi();

    /// <summary>
    /// One STA thread with its own message loop serves every test in the class, since the window's
    /// controls need both. The wait lets ctx be set before it is returned.
    /// </summary>
    static WindowsFormsSynchronizationContext StartUi()
    {
        WindowsFormsSynchronizationContext? ctx = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() => { ctx = new WindowsFormsSynchronizationContext(); SynchronizationContext.SetSynchronizationContext(ctx); ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait(10000);
        return ctx!;
    }

    /// <summary>Runs on the window's thread and waits for the result (a Task is awaited there too).</summary>
    static T Run<T>(Func<Task<T>> f)
    {
        // Exceptions go into the TaskCompletionSource, so they fail the test thread instead of the
        // UI loop. The await inside resumes on the same UI context.
        var done = new TaskCompletionSource<T>();
        Ui.Post(async _ => { try { done.SetResult(await f()); } catch (Exception ex) { done.SetException(ex); } }, null);
        Assert.True(done.Task.Wait(20000), "UI parada");
        return done.Task.Result;
    }

    static T Run<T>(Func<T> f) => Run(() => Task.FromResult(f()));

    static bool WaitFor(Func<bool> cond)
    {
        var until = DateTime.Now.AddSeconds(10);
        while (!cond()) { if (DateTime.Now > until) return false; Thread.Sleep(50); }
        return true;
    }

    [Fact]
    public void LoggedInWindowShowsTeamFollowsAdminSendsMemberRequestAndTakesPanelAccount()
    {
        // Written before the window is created.
        Storage.Save("settings.json", new AppSettings { SipPort = 5481, WorkStart = "00:00", WorkEnd = "00:00", RunAtStartup = false, MinimizeToTrayOnClose = false, NeverOfferInstall = true });
        var f = Run(() => { var w = new MainForm(); w.Show(); return w; });
        try
        {
            Assert.Null(Run(() => f.panel.LoginAsync(server.Url, "ana", "ana123")));
            Run(async () => { await f.panel.SyncAsync(); return 0; });
            Assert.True(Run(() => f.teamHost.Visible));
            Assert.Equal("Recepção", Run(() => f.contacts.FindName("200")));

            // .Result blocks only the test thread. The admin session is not tied to the window.
            var (admin, _, _) = server.LoginAsync("admin", "admin123").Result;
            Assert.Null(admin.CallAsync("admin_config", new { login = "ana", dnd = true }).Result.erro);
            Run(async () => { await f.panel.SyncAsync(); return 0; });
            Assert.True(Run(() => f.settings.DoNotDisturb));
            // The change was also written to settings.json, not only to the live settings.
            Assert.True(Storage.Load<AppSettings>("settings.json").DoNotDisturb);

            // Finds the list by its nesting: teamHost's first control, that control's children,
            // then their children. A change in that layout breaks this lookup.
            TeamList Team() => f.teamHost.Controls[0].Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<TeamList>().Single();
            // a click on Bruno's DND pill in the team list
            Run(() =>
            {
                var list = Team();
                int i = list.Items.IndexOf(list.Items.OfType<TeamMember>().Single(m => m.Nome == "Bruno Lima"));
                var r = list.GetItemRectangle(i);
                // These offsets follow where TeamList draws the DND pill inside a member row. The
                // click misses if that drawing moves.
                var click = new MouseEventArgs(MouseButtons.Left, 1, r.Right - 8 - 28 - 4 - 14, r.Top + 29 + 8, 0);
                // OnMouseClick is protected, so it is called through reflection to run the list's
                // own handler.
                typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(list, [click]);
                return 0;
            });
            // The request is sent asynchronously, so this polls the admin view until Bruno's dnd
            // is true.
            Assert.True(WaitFor(() => admin.CallAsync("admin_dados").Result.resposta!["ramais"]!.AsArray()
                .Any(u => (string)u!["login"]! == "bruno" && (bool)u["dnd"]!)), "pedido de DND não chegou");
            // Bruno selected, then a right click on a department header: no member stays selected for the menu
            Assert.Null(Run(() =>
            {
                var list = Team();
                list.SelectedItem = list.Items.OfType<TeamMember>().Single(m => m.Nome == "Bruno Lima");
                // The first Group item is a department header, not a member.
                var r = list.GetItemRectangle(list.Items.IndexOf(list.Items.OfType<TeamList.Group>().First()));
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(list, [new MouseEventArgs(MouseButtons.Right, 1, r.Left + 4, r.Top + 4, 0)]);
                return list.SelectedItem;
            }));

            var (conta, _) = Run(() => f.panel.FetchProvisionAsync());
            Assert.True(Run(() => f.ApplyProvision(conta!, f)));
            var account = Run(() => f.settings.Account!);
            Assert.True(account.FromPanel);
            Assert.Equal("201", account.Username);
            Assert.Equal("s201", account.Password);
            // Applying twice must replace the panel's account, leaving exactly one with FromPanel.
            Run(() => f.ApplyProvision(conta!, f));   // again: replaced, not added
            Assert.Equal(1, Run(() => f.settings.Accounts.Count(a => a.FromPanel)));

            Run(async () => { await f.panel.LogoutAsync(); return 0; });
            Assert.False(Run(() => f.teamHost.Visible));
        }
        finally { Run(() => { f.Close(); return 0; }); }
    }
}
