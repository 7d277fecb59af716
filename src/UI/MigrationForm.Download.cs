using System.Net;
using System.Net.Http.Headers;

namespace FentaNor.UI;

// A outra metade de MigrationForm: o download do instalador.
internal sealed partial class MigrationForm
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Baixa offer.Url para um .part na pasta temporária (retomando o que já veio), confere com
    /// VerifyAsync e devolve o caminho do instalador.
    /// </summary>
    internal async Task<string> DownloadAsync()
    {
        var file = Path.Combine(Path.GetTempPath(), "FentaNorDomain-" + offer.Uid + ".exe");
        var part = file + ".part";
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (offer.Tamanho <= 0 || have < offer.Tamanho)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, offer.Url);
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // 200 em vez de 206: o servidor mandou tudo de novo
            if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
            var total = offer.Tamanho > 0 ? offer.Tamanho : have + (resp.Content.Headers.ContentLength ?? 0);
            using (var src = await resp.Content.ReadAsStreamAsync())
            using (var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[81920];
                int n;
                ShowProgress(have, total);
                while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n);
                    have += n;
                    ShowProgress(have, total);
                }
            }
        }
        SetInfo("Conferindo o arquivo baixado...");
        await VerifyAsync(part);
        File.Move(part, file, true);
        return file;
    }
}
