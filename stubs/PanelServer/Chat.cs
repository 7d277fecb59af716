// STAND-IN for the company's web panel: the internal chat (what ChatService calls): chat_canais,
// chat_historico, chat_novas, chat_enviar, chat_lido, chat_upload, and admin_chat (the admin posts as
// another user). Uploaded files are kept in memory and served back at GET /chat/arquivo/{id}/{nome}.
// Channels: "geral" (everyone), "dep:<departamento>" (its members), "dm:<id>" (as seen by each side;
// kept as "dm:<menor>-<maior>").
using System.Security.Cryptography;
using System.Text.Json.Nodes;

public sealed partial class PanelState
{
    sealed record Mensagem(long Id, string Canal, int De, string Texto, DateTimeOffset Quando);

    readonly List<Mensagem> mensagens = [];
    // última mensagem lida por usuário e canal (chave interna)
    readonly Dictionary<(int, string), long> lidas = [];
    readonly Dictionary<string, (string Nome, byte[] Dados)> anexos = [];

    partial void MapChat(WebApplication app)
    {
        Acoes["chat_canais"] = p =>
        {
            var eu = p.Eu;
            var canais = Canais(eu).ToList();
            var ultimas = new JsonArray();
            foreach (var c in canais)
                if (mensagens.LastOrDefault(m => m.Canal == Interno(eu, c.Key)) is { } m) ultimas.Add(Ver(eu, m));
            return new JsonObject
            {
                ["eu"] = eu.Id,
                ["canais"] = new JsonArray(canais.Select(c => (JsonNode)new JsonObject
                {
                    ["key"] = c.Key, ["kind"] = c.Kind, ["title"] = c.Title,
                    ["person"] = c.Pessoa == null ? null : Membro(c.Pessoa, c.Pessoa.Departamentos.FirstOrDefault() ?? ""),
                }).ToArray()),
                ["ultimas"] = ultimas,
                ["ultimo"] = mensagens.Count == 0 ? 0 : mensagens[^1].Id,
                ["naoLidas"] = NaoLidas(eu),
            };
        };
        Acoes["chat_historico"] = p =>
        {
            var eu = p.Eu;
            string canal = Permitido(eu, Texto(p.Dados, "canal"));
            return new JsonObject { ["mensagens"] = new JsonArray(mensagens.Where(m => m.Canal == canal).TakeLast(100).Select(m => Ver(eu, m)).ToArray()) };
        };
        Acoes["chat_novas"] = p =>
        {
            var eu = p.Eu;
            long desde = p.Dados["desde"]?.GetValue<long>() ?? 0;
            var meus = Canais(eu).Select(c => Interno(eu, c.Key)).ToHashSet();
            return new JsonObject
            {
                ["mensagens"] = new JsonArray(mensagens.Where(m => m.Id > desde && meus.Contains(m.Canal)).Select(m => Ver(eu, m)).ToArray()),
                ["naoLidas"] = NaoLidas(eu),
            };
        };
        Acoes["chat_enviar"] = p => new JsonObject { ["mensagem"] = Postar(p.Eu, Texto(p.Dados, "canal"), Texto(p.Dados, "texto")) };
        Acoes["chat_lido"] = p =>
        {
            var eu = p.Eu;
            string canal = Permitido(eu, Texto(p.Dados, "canal"));
            lidas[(eu.Id, canal)] = mensagens.LastOrDefault(m => m.Canal == canal)?.Id ?? 0;
            return new JsonObject();
        };
        Acoes["chat_upload"] = p =>
        {
            Permitido(p.Eu, Texto(p.Dados, "canal"));
            string nome = Path.GetFileName(Texto(p.Dados, "nome"));
            byte[] dados;
            try { dados = Convert.FromBase64String(Texto(p.Dados, "dados")); }
            catch (FormatException) { throw new Erro("Arquivo inválido."); }
            if (nome.Length == 0 || dados.Length == 0) throw new Erro("Arquivo vazio.");
            if (dados.Length > 25 * 1024 * 1024) throw new Erro("O arquivo é muito grande. O limite é 25 MB.");
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            anexos[id] = (nome, dados);
            return new JsonObject { ["url"] = $"{app.Urls.First().TrimEnd('/')}/chat/arquivo/{id}/{Uri.EscapeDataString(nome)}" };
        };
        // administrador: posta como outro usuário, no canal como esse usuário o vê
        Acoes["admin_chat"] = p =>
        {
            var como = PorLogin(Texto(p.Dados, "login")) ?? throw new Erro("Usuário não encontrado.");
            return new JsonObject { ["mensagem"] = Postar(como, Texto(p.Dados, "canal"), Texto(p.Dados, "texto")) };
        };

        app.MapGet("/chat/arquivo/{id}/{nome}", (string id) =>
        {
            lock (this)
                return anexos.TryGetValue(id, out var a) ? Results.File(a.Dados, "application/octet-stream", a.Nome) : Results.NotFound();
        });
    }

    /// <summary>Canais de um usuário: geral, os departamentos dele e uma conversa direta com cada pessoa.</summary>
    IEnumerable<(string Key, string Kind, string Title, Usuario? Pessoa)> Canais(Usuario eu)
    {
        yield return ("geral", "geral", "Geral", null);
        foreach (var d in eu.Departamentos) yield return ("dep:" + d, "dep", d, null);
        foreach (var u in Usuarios.Where(u => u != eu)) yield return ("dm:" + u.Id, "dm", u.Nome, u);
    }

    /// <summary>Chave do canal como o usuário vê → chave interna ("dm:2" de 3 → "dm:2-3").</summary>
    static string Interno(Usuario eu, string canal)
    {
        if (!canal.StartsWith("dm:") || !int.TryParse(canal[3..], out int outro)) return canal;
        return $"dm:{Math.Min(eu.Id, outro)}-{Math.Max(eu.Id, outro)}";
    }

    string Permitido(Usuario eu, string canal)
    {
        if (!Canais(eu).Any(c => c.Key == canal)) throw new Erro("Conversa não encontrada.");
        return Interno(eu, canal);
    }

    JsonObject Postar(Usuario de, string canal, string texto)
    {
        string interno = Permitido(de, canal);
        if (texto.Trim().Length == 0) throw new Erro("Mensagem vazia.");
        var m = new Mensagem(mensagens.Count == 0 ? 1 : mensagens[^1].Id + 1, interno, de.Id, texto, DateTimeOffset.Now);
        mensagens.Add(m);
        lidas[(de.Id, interno)] = m.Id;   // quem escreve já leu
        return Ver(de, m);
    }

    /// <summary>A mensagem como o usuário a vê (a conversa direta leva o id da outra pessoa).</summary>
    JsonObject Ver(Usuario eu, Mensagem m)
    {
        string canal = m.Canal;
        if (canal.StartsWith("dm:"))
        {
            var ids = canal[3..].Split('-').Select(int.Parse).ToArray();
            canal = "dm:" + (ids[0] == eu.Id ? ids[1] : ids[0]);
        }
        return new JsonObject
        {
            ["id"] = m.Id, ["canal"] = canal, ["de"] = m.De, ["deNome"] = PorId(m.De)?.Nome ?? "",
            ["texto"] = m.Texto, ["quando"] = m.Quando,
        };
    }

    JsonObject NaoLidas(Usuario eu)
    {
        var r = new JsonObject();
        foreach (var c in Canais(eu))
        {
            string interno = Interno(eu, c.Key);
            long lida = lidas.TryGetValue((eu.Id, interno), out var l) ? l : 0;
            int n = mensagens.Count(m => m.Canal == interno && m.Id > lida && m.De != eu.Id);
            if (n > 0) r[c.Key] = n;
        }
        return r;
    }
}
