using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FentaNor.Core;
using FentaNor.Online;
using FentaNor.UI;

namespace FentaNor.Tests;

/// <summary>Notices, panel commands and the migration download, posted by the stand-in's admin.</summary>
[Collection("MainForm")]
public class NoticeTests : IDisposable
{
    private readonly PanelStandIn server = new();

    public NoticeTests() => PanelSync.Interval = TimeSpan.FromMinutes(10);
    public void Dispose() => server.Dispose();

    /// <summary>One STA thread with a WinForms message loop for every test here, as the main window runs.</summary>
    static readonly SynchronizationContext Ui = StartUi();

    static SynchronizationContext StartUi()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var t = new Thread(() =>
        {
            var ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            ready.SetResult(ctx);
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return ready.Task.Result;
    }

    static void OnUi(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Ui.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "tempo esgotado");
    }

    static Task Until(Func<bool> ok) => Until(() => Task.FromResult(ok()));
    static async Task Until(Func<Task<bool>> ok)
    {
        for (int i = 0; i < 200 && !await ok(); i++) await Task.Delay(50);
        Assert.True(await ok());
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    static void Click(Form f, string text) => All(f).OfType<Button>().First(b => b.Text == text).PerformClick();
    static List<T> Open<T>() => Application.OpenForms.OfType<T>().ToList();

    async Task<MainForm> MainWindowAsync()
    {
        Storage.Save("settings.json", new AppSettings { RunAtStartup = false, MinimizeToTrayOnClose = false, NeverOfferInstall = true });
        var form = new MainForm();
        form.Show();
        Assert.Null(await form.panel.LoginAsync(server.Url, "ana", "ana123"));
        return form;
    }

    async Task<JsonNode> Admin(string acao, object dados)
    {
        var (admin, _, _) = await server.LoginAsync("admin", "admin123");
        var (r, erro) = await admin.CallAsync(acao, dados);
        Assert.Null(erro);
        return r!;
    }

    [Fact]
    public void NoticeShownOnceConfirmedToAdminAndWithdrawnOneCloses() => OnUi(async () =>
    {
        using var form = await MainWindowAsync();
        int id = (int)(await Admin("admin_aviso", new { para = "ana", tipo = "aviso", titulo = "Manutenção", mensagem = "O sistema para às 18h." }))["id"]!;
        int other = (int)(await Admin("admin_aviso", new { para = "ana", titulo = "Retirado", mensagem = "Será retirado." }))["id"]!;
        await form.panel.SyncAsync();
        await Until(() => Open<NoticePopupForm>().Count == 2);
        await form.panel.SyncAsync();
        await Task.Delay(300);
        Assert.Equal(2, Open<NoticePopupForm>().Count);   // never shown twice

        Click(Open<NoticePopupForm>().Single(p => p.NoticeId == id), "Ciente");
        await Until(async () => (await Admin("admin_avisos", new { }))["avisos"]![0]!["respostas"]!["ana"] != null);

        await Admin("admin_aviso_retirar", new { id = other });
        await form.panel.SyncAsync();
        await Until(() => Open<NoticePopupForm>().Count == 0);
        await form.panel.SyncAsync();
        await Task.Delay(300);
        Assert.Empty(Open<NoticePopupForm>());
    });

    [Fact]
    public void ShutdownRunsFakeShutdownExeOnlyWhenConfirmedAndHostsEntryIsWritten()
    {
        var dir = Path.Combine(TestData.Folder, "comandos");
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        Directory.CreateDirectory(Path.Combine(dir, "drivers", "etc"));
        File.WriteAllText(Path.Combine(dir, "drivers", "etc", "hosts"), "127.0.0.1\tlocalhost\n");
        var fake = Path.Combine(dir, "bin", "shutdown.exe");
        var record = Path.Combine(dir, "shutdown.txt");
        File.WriteAllText(fake, $"#!/bin/sh\necho \"$@\" >> '{record}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{fake}\"")!.WaitForExit();
        // the machine's own shutdown is never reached: the fake comes first on PATH; hosts lands in the temp folder
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(fake) + ":" + Environment.GetEnvironmentVariable("PATH"));
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = dir;
        try
        {
            OnUi(async () =>
            {
                using var form = await MainWindowAsync();
                await Admin("admin_comando", new { para = "ana", tipo = "desligar" });
                await Admin("admin_comando", new { para = "ana", tipo = "reiniciar" });
                await Admin("admin_comando", new { para = "ana", tipo = "hosts", acao = "adicionar", ip = "10.1.2.3", host = "pbx.fentanor.local" });
                await form.panel.SyncAsync();
                await Until(() => Open<SystemCommandDialog>().Count == 2);
                var dialogs = Open<SystemCommandDialog>();
                Click(dialogs.Single(d => All(d).Any(c => c.Text == "Reinicialização do computador")), "Cancelar");
                Click(dialogs.Single(d => All(d).Any(c => c.Text == "Desligamento do computador")), "Executar agora");
                await Until(() => File.Exists(record));
                await Until(async () => (await Admin("admin_avisos", new { }))["comandos"]!.AsArray().All(c => c!["respostas"]!["ana"] != null));
                var results = (await Admin("admin_avisos", new { }))["comandos"]!.AsArray().Select(c => c!["respostas"]!["ana"]!).ToList();
                Assert.Equal(new[] { true, false, true }, results.Select(r => (bool)r["ok"]!));
                Assert.Equal("Cancelado pelo usuário.", (string)results[1]["mensagem"]!);
            });
            Assert.Equal(new[] { "/s /f /t 0" }, File.ReadAllLines(record));
            Assert.Contains("10.1.2.3\tpbx.fentanor.local", File.ReadAllLines(Path.Combine(dir, "drivers", "etc", "hosts")));
        }
        finally { Environment.CurrentDirectory = cwd; }
    }

    [Fact]
    public void MigrationDownloadResumesVerifiesSizeAndSha256AndRefusesCorruptedFile() => OnUi(async () =>
    {
        var (ana, _, _) = await server.LoginAsync("ana", "ana123");
        var bytes = new byte[300_000];
        new Random(6).NextBytes(bytes);
        var bad = (byte[])bytes.Clone();
        bad[1234] ^= 0xFF;
        string url = server.Url + (string)(await Admin("admin_arquivo", new { nome = "domain.exe", base64 = Convert.ToBase64String(bytes) }))["caminho"]!;
        string badUrl = server.Url + (string)(await Admin("admin_arquivo", new { nome = "ruim.exe", base64 = Convert.ToBase64String(bad) }))["caminho"]!;
        string sha;
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "");

        var offer = new MigrationOffer(Guid.NewGuid().ToString("N"), "2.0", url, bytes.Length, sha);
        var part = Path.Combine(Path.GetTempPath(), "FentaNorDomain-" + offer.Uid + ".exe.part");
        File.WriteAllBytes(part, bytes.Take(100_000).ToArray());   // an interrupted download
        using (var form = new MigrationForm(ana, offer, () => false))
        {
            var file = await form.DownloadAsync();
            Assert.Equal(bytes, File.ReadAllBytes(file));
            Assert.False(File.Exists(part));
            File.Delete(file);
        }

        var corrupted = offer with { Uid = Guid.NewGuid().ToString("N"), Url = badUrl };
        using (var form = new MigrationForm(ana, corrupted, () => false))
        {
            var ex = await Assert.ThrowsAsync<InvalidDataException>(form.DownloadAsync);
            Assert.Contains("SHA-256", ex.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "FentaNorDomain-" + corrupted.Uid + ".exe.part")));
        }

        var shorter = offer with { Uid = Guid.NewGuid().ToString("N"), Tamanho = bytes.Length + 10 };
        using (var form = new MigrationForm(ana, shorter, () => false))
            Assert.Contains("incompleto", (await Assert.ThrowsAsync<InvalidDataException>(form.DownloadAsync)).Message);
        File.Delete(Path.Combine(Path.GetTempPath(), "FentaNorDomain-" + shorter.Uid + ".exe.part"));
    });
}
