using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace FentaNor.Online;

/// <summary>Informação do release publicado no servidor de atualização.</summary>
public sealed record UpdateInfo(Version Version, string Url, long Size, string Sha256, string Notes)
{
    public string VersionText => $"{Version.Major}.{Version.Minor}.{Math.Max(0, Version.Build)}";
    public bool IsNewer => Version > Updater.Current;
}

/// <summary>
/// Atualização automática: consulta o manifesto do servidor de atualização,
/// baixa o instalador, confere tamanho, SHA-256 e versão e executa — grava por cima do app em uso.
/// </summary>
public static class Updater
{
    /// <summary>Endereço padrão dos releases.</summary>
    public const string DefaultFeed = "https://updates.example/update/";

    /// <summary>
    /// The 15-minute timeout covers the whole installer download; the manifest check narrows itself
    /// to 20 seconds with its own token.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(15) };

    static Updater()
    {
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FentaNor/" + PanelSync.AppVersion);
    }

    /// <summary>Versão atual (descarta revisão do assembly).</summary>
    public static Version Current
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version;
            // Revision is dropped so this compares equal to the three-part manifest version; a
            // missing Build (-1) becomes 0, e.g. 2.4 reads as 2.4.0.
            return v is null ? new Version(1, 0, 0) : new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    // ---------- Consulta do manifesto (erros voltam como mensagem) ----------

    public static async Task<(UpdateInfo? info, string? erro)> CheckAsync(string? feed, CancellationToken ct = default)
    {
        try
        {
            // Assumes a non-null feed; a null one throws here and comes back as the exception
            // message, not as a crash.
            var baseUrl = feed!.EndsWith('/') ? feed : feed + "/";
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // The feed must end in '/' so the relative installer URL below resolves inside the
            // feed folder instead of replacing its last segment.
            var texto = await http.GetStringAsync(baseUrl + "?v=" + PanelSync.AppVersion, timeout.Token);
            var doc = JsonNode.Parse(texto);
            var versao = doc?["versao"]?.GetValue<string>();
            // A manifest without a version means "no release published" and yields neither info
            // nor error.
            if (string.IsNullOrEmpty(versao)) return (null, null);
            if (!Version.TryParse(versao, out var v)) return (null, "Versão inválida no servidor: " + versao);
            var url = doc!["url"]?.GetValue<string>() ?? "";
            var uri = new Uri(new Uri(baseUrl), url);
            // An http installer link is refused only when the feed itself is https; a plain http
            // feed accepts any scheme.
            if (uri.Scheme != Uri.UriSchemeHttps && new Uri(baseUrl).Scheme == Uri.UriSchemeHttps)
                return (null, "Endereço da atualização inseguro.");
            // Missing size or hash become 0 and "", which makes VerifyAsync skip those checks; the
            // hash is lowercased to match the hex computed there.
            var info = new UpdateInfo(
                v,
                uri.ToString(),
                doc["tamanho"]?.GetValue<long>() ?? 0,
                (doc["sha256"]?.GetValue<string>() ?? "").ToLowerInvariant(),
                doc["notas"]?.GetValue<string>() ?? "");
            return (info, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, "O servidor de atualização não respondeu.");
        }
        catch (HttpRequestException ex)
        {
            return (null, ex.StatusCode is { } sc ? $"Servidor de atualização respondeu {(int)sc}." : "Sem conexão com o servidor de atualização.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, ex.Message);
        }
    }

    // ---------- Download (reaproveita o arquivo já baixado) ----------

    static readonly SemaphoreSlim dlSem = new(1, 1);

    static string DownloadFolder => Path.Combine(Path.GetTempPath(), "FentaNor-update");

    /// <summary>Baixa o instalador; se já existe igual no disco, reaproveita sem baixar de novo. Retorna o caminho.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        // Serializes downloads so two callers never write the same .part or final file at once.
        await dlSem.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(DownloadFolder);
            var path = Path.Combine(DownloadFolder, "FentaNor-" + info.VersionText + ".exe");
            // A file left from an earlier run is reused only if it still passes verification;
            // otherwise it is deleted and downloaded again.
            if (File.Exists(path))
            {
                try
                {
                    await VerifyAsync(path, info, ct);
                    progress?.Report(1);
                    return path;
                }
                catch (InvalidDataException)
                {
                    File.Delete(path);
                }
            }
            // Writing to .part and moving after verification means the final name only ever holds
            // a verified installer.
            var tmp = path + ".part";
            using var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // Falls back to the manifest size when the server sends no Content-Length; with both
            // zero no progress is reported.
            var total = resp.Content.Headers.ContentLength ?? info.Size;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(tmp))
            {
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    // Clamped to 1 because the transferred bytes can exceed a wrong length header.
                    if (total > 0) progress?.Report(Math.Min(1d, (double)done / total));
                }
            }
            await VerifyAsync(tmp, info, ct);
            File.Move(tmp, path, overwrite: true);
            return path;
        }
        finally
        {
            dlSem.Release();
        }
    }

    /// <summary>Tamanho, SHA-256 e versão precisam bater com o manifesto.</summary>
    static async Task VerifyAsync(string file, UpdateInfo info, CancellationToken ct)
    {
        var tamanho = new FileInfo(file).Length;
        if (info.Size > 0 && tamanho != info.Size)
            throw new InvalidDataException($"Download incompleto ({tamanho:N0} de {info.Size:N0} bytes). Tente novamente.");
        // Any hash that is not exactly 64 hex characters, including an empty one, skips the
        // SHA-256 check.
        if (info.Sha256.Length == 64)
        {
            await using var f = File.OpenRead(file);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(f, ct)).ToLowerInvariant();
            if (hash != info.Sha256)
                throw new InvalidDataException("O arquivo baixado está corrompido (SHA-256 não confere).");
        }
        var vi = FileVersionInfo.GetVersionInfo(file);
        if (!Version.TryParse(vi.FileVersion, out var fv) || new Version(fv.Major, fv.Minor, Math.Max(0, fv.Build)) != info.Version)
            throw new InvalidDataException($"O arquivo publicado não é o FentaNor {info.VersionText} (versão do arquivo: {vi.FileVersion ?? "?"}).");
    }

    // ---------- Instalação: renomeia o app em uso e grava por cima ----------

    /// <summary>
    /// Troca o executável atual pelo novo e abre o novo. Retorna null em sucesso (o chamador deve fechar o app) ou
    /// uma mensagem de erro. Se a pasta exigir administrador, eleva via o próprio instalador.
    /// </summary>
    public static string? Install(string newExe, bool allowElevation = true, string extraArgs = "")
    {
        var atual = Environment.ProcessPath;
        if (string.IsNullOrEmpty(atual)) return "Não foi possível localizar o executável atual.";
        var pid = Environment.ProcessId;
        // A stale .old from a failed earlier run must go first, or the rename below fails.
        var old = atual + ".old";
        try
        {
            if (File.Exists(old)) File.Delete(old);
            // Renaming frees the original path so the new exe can be copied there while this
            // process still runs.
            File.Move(atual, old);                       // renomear o app em execução é permitido no Windows
            try
            {
                File.Copy(newExe, atual, overwrite: true);
            }
            catch
            {
                File.Move(old, atual);                   // falhou: restaura o app antigo
                throw;
            }
            // The new process gets our PID so it can wait for this one to exit before deleting the
            // .old file.
            Process.Start(new ProcessStartInfo(atual, $"/atualizado:{pid} {extraArgs}".Trim())
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(atual) });
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return ElevateAndInstall(newExe, atual, pid, allowElevation);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    static string? ElevateAndInstall(string newExe, string alvo, int pid, bool allowElevation)
    {
        if (!allowElevation) return "A atualização precisa da permissão de administrador do Windows.";
        try
        {
            // The downloaded installer is started elevated and copies itself over the target path;
            // the caller should then close, as on success.
            Process.Start(new ProcessStartInfo(newExe, $"/instalar-atualizacao:{pid} \"{alvo}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "A atualização precisa da permissão de administrador do Windows.";
        }
    }

    // ---------- Comandos internos (rodam no exe baixado, antes do app subir) ----------

    /// <summary>
    /// <c>/atualizado:PID</c> (subiu depois de uma atualização — limpa o .old e o cache) e
    /// <c>/instalar-atualizacao:PID "caminho"</c> (modo administrador — grava no caminho informado).
    /// Retorna true se o processo deve encerrar, false se deve subir o app normalmente.
    /// </summary>
    public static bool HandleStartup(string[] args)
    {
        // Modo administrador: /instalar-atualizacao:PID "C:\Program Files\FentaNor\FentaNor.exe"
        var install = args.FirstOrDefault(a => a.StartsWith("/instalar-atualizacao:", StringComparison.OrdinalIgnoreCase));
        if (install is not null)
        {
            // The text after the first ':' is the PID of the app being replaced; waiting lets its
            // file lock go.
            WaitForExit(install[(install.IndexOf(':') + 1)..]);
            // The target path is the argument right after the install switch.
            var destino = args.SkipWhile(a => a != install).Skip(1).FirstOrDefault();
            var origem = Environment.ProcessPath;
            if (string.IsNullOrEmpty(destino) || string.IsNullOrEmpty(origem)) return true;
            // o app anterior pode ter acabado de fechar: tenta algumas vezes antes de desistir
            for (var i = 0; i < 20; i++)
            {
                // Up to 20 tries 500 ms apart, about 10 seconds; if all fail the loop ends
                // silently and setup continues.
                try { File.Copy(origem, destino, overwrite: true); break; }
                catch { Thread.Sleep(500); }
            }
            try { Setup.Installer.EnsureRenameTask(); } catch { }
            try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + destino + "\"") { UseShellExecute = false }); } catch { }
            return true;
        }

        // Passo de limpeza: roda quando o novo app sobe depois de uma atualização
        var depois = args.FirstOrDefault(a => a.StartsWith("/atualizado:", StringComparison.OrdinalIgnoreCase));
        // Cleanup runs on every normal start, not only after an update, so leftover .old files and
        // downloads are always removed.
        if (depois is not null) WaitForExit(depois[(depois.IndexOf(':') + 1)..]);
        Cleanup();
        return false;
    }

    static void WaitForExit(string pidText)
    {
        if (!int.TryParse(pidText, out var pid)) return;
        try
        {
            using var p = Process.GetProcessById(pid);
            // Waits at most 60 seconds; a process that has already exited or a reused PID just
            // ends the wait.
            p.WaitForExit(60000);
        }
        catch
        {
            // o processo antigo não mais está em execução
        }
    }

    /// <summary>
    /// Failures are ignored so cleanup never blocks startup; the .old file may still be locked
    /// briefly.
    /// </summary>
    static void Cleanup()
    {
        try
        {
            var old = (Environment.ProcessPath ?? "") + ".old";
            if (File.Exists(old)) File.Delete(old);
        }
        catch
        {
        }
        try
        {
            if (Directory.Exists(DownloadFolder)) Directory.Delete(DownloadFolder, recursive: true);
        }
        catch
        {
        }
    }
}
