using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using FentaNor.Core;
using FentaNor.Online;

namespace FentaNor.UI;

// Avisos, oferta de migração e comandos que chegam na sincronização do painel, e o que cada janela decide de volta.
internal sealed partial class MainForm
{
    /// <summary>
    /// These are the notice popups open now, keyed by notice id. A popup's entry is removed when it
    /// closes.
    /// </summary>
    private readonly Dictionary<int, NoticePopupForm> noticesOpen = new();
    /// <summary>
    /// These sets only grow for the life of the window, so each notice and command id is handled at
    /// most once per run.
    /// </summary>
    private readonly HashSet<int> noticesSeen = new(), noticesRead = new(), commandsSeen = new();
    private readonly HashSet<string> migrationsSeen = new();
    private static readonly HttpClient noticeHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    partial void InitNotices()
    {
        // BeginInvoke runs the handling on the UI thread, where the sets are used and the forms
        // are created.
        panel.Synced += r => BeginInvoke(new Action(() => OnNoticesSynced(r)));
    }

    /// <summary>Avisos ativos, oferta de migração e comandos pendentes que vieram na sincronização.</summary>
    internal void OnNoticesSynced(JsonObject r)
    {
        // If one field fails, the rest of this sync is skipped and the error is logged. Ids
        // already added to the sets stay added.
        try
        {
            // The keys are copied with ToList because closing a popup can remove its entry from
            // noticesOpen while the loop is running.
            var avisos = r["avisos"]?.Deserialize<PanelNotice[]>(PanelJson.Options) ?? [];
            // retirado pelo painel: o aviso some da lista
            foreach (var id in noticesOpen.Keys.Where(id => avisos.All(a => a.Id != id)).ToList())
                noticesOpen[id].ForceDismiss();
            // A notice read here is sent again on every sync until the panel stops listing it. Add
            // returns false for ids already shown.
            foreach (var a in avisos)
            {
                // lido aqui, mas o painel ainda não recebeu: manda de novo
                if (noticesRead.Contains(a.Id)) _ = panel.CallAsync("aviso_lido", new { id = a.Id });
                else if (noticesSeen.Add(a.Id)) _ = ShowNoticeAsync(a);
            }
            var offer = r["migracao"]?.Deserialize<MigrationOffer>(PanelJson.Options);
            // A migration offer is shown once per Uid. The callback tells the form whether any
            // call is in progress.
            if (offer is not null && migrationsSeen.Add(offer.Uid))
                new MigrationForm(panel, offer, () => sip.Calls.Count > 0).Show();
            // The cast throws if "id" is missing. The catch below then skips the remaining
            // commands of this sync.
            foreach (var c in r["comandos"]?.AsArray() ?? [])
                if (c is not null && commandsSeen.Add((int)c["id"]!)) RunPanelCommand(c);
        }
        catch (Exception ex) { sip.Log("Avisos do painel: " + ex.Message); }
    }

    private async Task ShowNoticeAsync(PanelNotice a)
    {
        Image? img = null;
        if (!string.IsNullOrWhiteSpace(a.ImagemUrl))
        {
            // baixada uma vez aqui; se falhar o popup tenta sozinho
            try
            {
                // The bytes are copied into a new Bitmap because an image from Image.FromStream
                // needs its stream to stay open; the copy lets both be disposed.
                using var ms = new MemoryStream(await noticeHttp.GetByteArrayAsync(a.ImagemUrl));
                using var tmp = Image.FromStream(ms);
                img = new Bitmap(tmp);
            }
            catch (Exception ex) { NoticeImgLog("download falhou", a.ImagemUrl, ex); }
        }
        // img stays null when there is no URL or the download failed.
        var popup = new NoticePopupForm(a.Id, a.Tipo, a.Titulo, a.Mensagem, a.ImagemUrl, a.Assinatura, a.OrdemSlide, img);
        popup.Confirmed += id =>
        {
            // The id is marked read before the call, so if the call fails the next sync sends it
            // again.
            noticesRead.Add(id);
            _ = panel.CallAsync("aviso_lido", new { id });
        };
        // When a popup closes, its entry is removed so that a later ForceDismiss does not reach a
        // closed form.
        popup.FormClosed += (_, _) => noticesOpen.Remove(a.Id);
        noticesOpen[a.Id] = popup;
        popup.Show();
    }

    private void RunPanelCommand(JsonNode c)
    {
        int id = (int)c["id"]!;
        var tipo = (string?)c["tipo"] ?? "";
        // The result is sent without waiting; a failed send is not reported here.
        void Report(bool ok, string mensagem) => _ = panel.CallAsync("comando_resultado", new { id, ok, mensagem });
        switch (tipo)
        {
            case "limpar_cache":
                var cache = new BrowserCacheDialog();
                cache.Completed += ok =>
                {
                    // A cancel from the user counts as a failed command.
                    if (!ok) { Report(false, "Cancelado pelo usuário."); return; }
                    var (apagados, falhas) = ClearBrowserData();
                    // ok only when nothing failed, e.g. "12 item(ns) apagado(s), 2 em uso."
                    Report(falhas == 0, $"{apagados} item(ns) apagado(s)" + (falhas > 0 ? $", {falhas} em uso" : "") + ".");
                };
                cache.Show();
                break;
            case "desligar":
            case "reiniciar":
                var dlg = new SystemCommandDialog(tipo);
                dlg.Completed += async ok =>
                {
                    if (!ok) { Report(false, "Cancelado pelo usuário."); return; }
                    // avisa o painel antes, o PC vai sair do ar
                    await panel.CallAsync("comando_resultado", new { id, ok = true, mensagem = "Executando." });
                    try
                    {
                        Process.Start(new ProcessStartInfo("shutdown.exe", tipo == "reiniciar" ? "/r /f /t 0" : "/s /f /t 0")
                            { UseShellExecute = false, CreateNoWindow = true });
                    }
                    catch (Exception ex) { Report(false, "Erro: " + ex.Message); }
                };
                dlg.Show();
                break;
            case "hosts":
                var acao = (string?)c["acao"] ?? "";
                string ip = (string?)c["ip"] ?? "", host = (string?)c["host"] ?? "";
                // sem permissão no arquivo: libera como administrador e tenta de novo
                var done = HostsManager.TryApply(acao, ip, host)
                           || (HostsManager.TryGrantPermission() && HostsManager.TryApply(acao, ip, host));
                // done is true if the first try worked or the retry after getting permission
                // worked.
                Report(done, done ? "Arquivo hosts atualizado." : "Sem permissão para alterar o arquivo hosts.");
                break;
            default:
                // Unknown types still get a reply, marked failed.
                Report(false, "Comando desconhecido: " + tipo);
                break;
        }
    }

    /// <summary>Apaga histórico, cookies e cache do Chrome, Edge e Firefox de todos os perfis do usuário.</summary>
    private static (int apagados, int falhas) ClearBrowserData()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var alvos = new List<string>();
        string[] chromium = ["History", "History-journal", "Cookies", "Cookies-journal", "Visited Links", "Top Sites",
                             Path.Combine("Network", "Cookies"), Path.Combine("Network", "Cookies-journal"),
                             "Cache", "Code Cache", "GPUCache"];
        // Only "Default" and "Profile ..." folders are treated as profiles. Other folders under
        // User Data are skipped.
        foreach (var dados in new[] { Path.Combine(local, "Google", "Chrome", "User Data"), Path.Combine(local, "Microsoft", "Edge", "User Data") })
            if (Directory.Exists(dados))
                foreach (var perfil in Directory.GetDirectories(dados).Where(d => Path.GetFileName(d) == "Default" || Path.GetFileName(d).StartsWith("Profile ")))
                    alvos.AddRange(chromium.Select(f => Path.Combine(perfil, f)));
        // Firefox: histórico e cookies no perfil (Roaming), cache no Local
        string[] firefox = ["places.sqlite", "places.sqlite-wal", "cookies.sqlite", "cookies.sqlite-wal", "cache2", "startupCache"];
        foreach (var raiz in new[] { roaming, local })
        {
            var perfis = Path.Combine(raiz, "Mozilla", "Firefox", "Profiles");
            if (Directory.Exists(perfis))
                foreach (var perfil in Directory.GetDirectories(perfis))
                    alvos.AddRange(firefox.Select(f => Path.Combine(perfil, f)));
        }
        // Paths that do not exist are skipped and not counted. Locked items count as failures,
        // even a folder that was partly deleted.
        int apagados = 0, falhas = 0;
        foreach (var alvo in alvos)
        {
            try
            {
                if (File.Exists(alvo)) File.Delete(alvo);
                else if (Directory.Exists(alvo)) Directory.Delete(alvo, true);
                else continue;
                apagados++;
            }
            catch { falhas++; }
        }
        return (apagados, falhas);
    }
}
