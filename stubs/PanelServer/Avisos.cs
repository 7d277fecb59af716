// STAND-IN for the company's web panel (its api.php), part 2: notices, migration offers and remote
// commands. The admin posts them (admin_aviso, admin_aviso_retirar, admin_comando, admin_migracao,
// admin_arquivo for the images/installers it serves at GET /arquivos/<nome>, with Range) and reads the
// answers (admin_avisos). The program gets them in the "sincronizar" answer (avisos, comandos, migracao)
// and answers with aviso_lido, comando_resultado, migracao_status and migracao_codigo.
// "para" = login of the user, or empty/absent for every user.
using System.Text.Json.Nodes;

public sealed partial class PanelState
{
    readonly List<JsonObject> avisos = [], comandos = [], migracoes = [];
    readonly Dictionary<string, byte[]> arquivos = [];
    int ultimoId;

    static bool Para(JsonObject o, Usuario u) => Texto(o, "para") is "" || Texto(o, "para").Equals(u.Login, StringComparison.OrdinalIgnoreCase);

    /// <summary>Cópia do que o admin mandou, sem os campos do painel.</summary>
    static JsonObject Publico(JsonObject o, params string[] campos)
    {
        var r = new JsonObject();
        foreach (var c in campos) r[c] = o[c]?.DeepClone();
        return r;
    }

    JsonObject Achar(List<JsonObject> lista, JsonObject d, string chave = "id") =>
        lista.FirstOrDefault(o => o[chave]?.ToJsonString() == d[chave]?.ToJsonString()) ?? throw new Erro("Não encontrado.");

    /// <summary>Guarda a resposta do usuário em o["respostas"][login].</summary>
    static void Responder(JsonObject o, Usuario u, JsonObject resposta)
    {
        resposta["em"] = DateTimeOffset.Now;
        var respostas = o["respostas"] as JsonObject ?? (JsonObject)(o["respostas"] = new JsonObject());
        respostas[u.Login] = resposta;
    }

    static bool Respondeu(JsonObject o, Usuario u) => o["respostas"]?[u.Login] != null;

    JsonObject Novo(List<JsonObject> lista, JsonObject d)
    {
        var o = (JsonObject)d.DeepClone();
        o["id"] = ++ultimoId;
        o["respostas"] = new JsonObject();
        lista.Add(o);
        return new JsonObject { ["id"] = ultimoId };
    }

    partial void MapAvisos(WebApplication app)
    {
        AoSincronizar.Add((u, r) =>
        {
            r["avisos"] = new JsonArray(avisos.Where(a => Para(a, u) && a["retirado"] == null && !Respondeu(a, u))
                .Select(a => (JsonNode)Publico(a, "id", "titulo", "mensagem", "tipo", "imagemUrl", "assinatura", "ordemSlide")).ToArray());
            r["comandos"] = new JsonArray(comandos.Where(c => Para(c, u) && !Respondeu(c, u))
                .Select(c => (JsonNode)Publico(c, "id", "tipo", "acao", "ip", "host")).ToArray());
            // a oferta vale até o instalador abrir
            r["migracao"] = migracoes.LastOrDefault(m => Para(m, u) && Texto(m["respostas"]?[u.Login] as JsonObject ?? new JsonObject(), "status") != "instalando")
                is JsonObject m ? Publico(m, "uid", "versao", "url", "tamanho", "sha256") : null;
        });
        Acoes["aviso_lido"] = p =>
        {
            Responder(Achar(avisos, p.Dados), p.Eu, new JsonObject { ["lido"] = true });
            return new JsonObject();
        };
        Acoes["comando_resultado"] = p =>
        {
            Responder(Achar(comandos, p.Dados), p.Eu, new JsonObject { ["ok"] = p.Dados["ok"]?.DeepClone(), ["mensagem"] = Texto(p.Dados, "mensagem") });
            return new JsonObject();
        };
        Acoes["migracao_status"] = p =>
        {
            var m = Achar(migracoes, p.Dados, "uid");
            Responder(m, p.Eu, new JsonObject { ["status"] = Texto(p.Dados, "status"), ["mensagem"] = Texto(p.Dados, "mensagem") });
            (m["historico"] as JsonArray ?? (JsonArray)(m["historico"] = new JsonArray())).Add(p.Eu.Login + ": " + Texto(p.Dados, "status") + " - " + Texto(p.Dados, "mensagem"));
            return new JsonObject();
        };
        Acoes["migracao_codigo"] = p =>
        {
            var m = Achar(migracoes, p.Dados, "uid");
            var codigo = Texto(m, "codigo");
            return codigo.Length > 0 ? new JsonObject { ["codigo"] = codigo } : new JsonObject { ["mensagem"] = "A T.I. ainda não liberou o código." };
        };

        // ---- administrador ----
        Acoes["admin_aviso"] = p => Novo(avisos, p.Dados);
        Acoes["admin_aviso_retirar"] = p =>
        {
            Achar(avisos, p.Dados)["retirado"] = true;
            return new JsonObject();
        };
        Acoes["admin_comando"] = p => Novo(comandos, p.Dados);
        Acoes["admin_migracao"] = p =>
        {
            if (Texto(p.Dados, "uid").Length == 0) p.Dados["uid"] = Guid.NewGuid().ToString("N");
            Novo(migracoes, p.Dados);
            return new JsonObject { ["uid"] = Texto(p.Dados, "uid") };
        };
        Acoes["admin_arquivo"] = p =>
        {
            var nome = Path.GetFileName(Texto(p.Dados, "nome"));
            lock (arquivos) arquivos[nome] = Convert.FromBase64String(Texto(p.Dados, "base64"));
            return new JsonObject { ["caminho"] = "/arquivos/" + Uri.EscapeDataString(nome) };
        };
        Acoes["admin_avisos"] = p => new JsonObject
        {
            ["avisos"] = new JsonArray(avisos.Select(a => a.DeepClone()).ToArray()),
            ["comandos"] = new JsonArray(comandos.Select(c => c.DeepClone()).ToArray()),
            ["migracoes"] = new JsonArray(migracoes.Select(m => m.DeepClone()).ToArray()),
        };

        app.MapGet("/arquivos/{nome}", (string nome) =>
        {
            byte[]? dados;
            lock (arquivos) arquivos.TryGetValue(nome, out dados);
            return dados == null ? Results.NotFound() : Results.Bytes(dados, "application/octet-stream", enableRangeProcessing: true);
        });
    }
}
