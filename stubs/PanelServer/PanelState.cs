// STAND-IN for the company's web panel: its state (in memory, from the seed file) and the actions
// PanelSync calls: login, logout, sincronizar, conta_sip, equipe_alterar, and the admin's.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Recusa com a mensagem para o usuário; Sessao = token inválido (401).</summary>
public sealed class Erro(string texto, bool sessao = false) : Exception(texto)
{
    public bool Sessao { get; } = sessao;
}

public sealed class Pedido(PanelState state, JsonObject dados, string token)
{
    public JsonObject Dados { get; } = dados;
    public string Token { get; } = token;
    public Usuario? Usuario { get; } = state.PorToken(token);
    /// <summary>O usuário logado; sem sessão válida, recusa.</summary>
    public Usuario Eu => Usuario ?? throw new Erro("Sessão expirada. Entre novamente no painel.", true);
}

public sealed class Departamento
{
    public string Nome { get; set; } = "";
    public string Fila { get; set; } = "";
    public string Telefone { get; set; } = "";
}

public sealed class Contato
{
    public string Nome { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Empresa { get; set; } = "";
    public string Obs { get; set; } = "";
}

public sealed class Usuario
{
    public int Id { get; set; }
    public string Login { get; set; } = "";
    public string Senha { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Ramal { get; set; } = "";
    public List<string> Departamentos { get; set; } = [];
    public bool Admin { get; set; }
    /// <summary>Vê a equipe dos seus departamentos e liga/desliga o DND/AA deles.</summary>
    public bool Equipe { get; set; }
    /// <summary>Conta SIP do ramal (servidor, ip, usuario, login, senha, dominio, nome, transporte, proxy).</summary>
    public JsonObject? Sip { get; set; }
    // definido pelo painel (admin ou equipe); Versao sobe a cada mudança
    public bool Dnd { get; set; }
    public bool Aa { get; set; }
    public JsonObject? Escala { get; set; }
    public int Versao { get; set; }
    // vindo do programa
    public JsonObject? Snapshot { get; set; }
    public DateTimeOffset? VistoEm { get; set; }
    public string Estado { get; set; } = "offline";
    public DateTimeOffset? Desde { get; set; }
}

public sealed partial class PanelState
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Sem sincronizar por este tempo, o ramal aparece offline.</summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);

    public List<Usuario> Usuarios { get; set; } = [];
    public List<Departamento> Departamentos { get; set; } = [];
    public List<Contato> Contatos { get; set; } = [];
    public string Segredo { get; set; } = "";
    public List<JsonObject> Chamadas { get; } = [];
    public List<JsonObject> Transferencias { get; } = [];
    public Dictionary<string, Func<Pedido, JsonObject>> Acoes { get; } = [];
    /// <summary>Campos extras na resposta de "sincronizar" (avisos, comandos, ...).</summary>
    public List<Action<Usuario, JsonObject>> AoSincronizar { get; } = [];
    readonly HashSet<string> encerrados = [];

    public static PanelState Load(string seed)
    {
        var s = JsonSerializer.Deserialize<PanelState>(File.ReadAllText(seed), Json)!;
        if (s.Segredo.Length == 0) s.Segredo = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        s.MapActions();
        return s;
    }

    public Usuario? PorId(int id) => Usuarios.FirstOrDefault(u => u.Id == id);
    public Usuario? PorLogin(string login) => Usuarios.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));

    // token = id.aleatório.assinatura: vale também depois de reiniciar o servidor com o mesmo seed
    string Assinar(string corpo) => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Segredo), Encoding.UTF8.GetBytes(corpo)));

    public string NovoToken(Usuario u)
    {
        string corpo = u.Id + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        return corpo + "." + Assinar(corpo);
    }

    public Usuario? PorToken(string token)
    {
        int p = token.LastIndexOf('.');
        if (p < 0 || encerrados.Contains(token) || Assinar(token[..p]) != token[(p + 1)..]) return null;
        return int.TryParse(token.Split('.')[0], out int id) ? PorId(id) : null;
    }

    partial void MapChat(WebApplication app);
    partial void MapAvisos(WebApplication app);
    public void MapExtensions(WebApplication app)
    {
        MapChat(app);
        MapAvisos(app);
    }

    static string Texto(JsonObject d, string nome) => d[nome]?.GetValue<string>() ?? "";

    void MapActions()
    {
        Acoes["login"] = p =>
        {
            var u = PorLogin(Texto(p.Dados, "login"));
            if (u == null || u.Senha != Texto(p.Dados, "senha")) throw new Erro("Usuário ou senha inválidos.");
            return new JsonObject { ["token"] = NovoToken(u), ["id"] = u.Id, ["nome"] = u.Nome };
        };
        Acoes["logout"] = p =>
        {
            var u = p.Eu;
            encerrados.Add(p.Token);
            u.Snapshot = null;
            Atualizar(u);
            return new JsonObject();
        };
        Acoes["sincronizar"] = Sincronizar;
        Acoes["conta_sip"] = p => new JsonObject { ["conta"] = p.Eu.Sip?.DeepClone() };
        Acoes["equipe_alterar"] = p =>
        {
            var eu = p.Eu;
            var alvo = PorId(p.Dados["id"]?.GetValue<int>() ?? 0);
            if (alvo == null || !(eu.Admin || eu.Equipe && alvo.Departamentos.Intersect(eu.Departamentos).Any()))
                throw new Erro("Sem permissão para alterar este ramal.");
            Configurar(alvo, p.Dados);
            return new JsonObject();
        };

        // ---- administrador ----
        Acoes["admin_config"] = p =>
        {
            var alvo = PorLogin(Texto(p.Dados, "login")) ?? throw new Erro("Usuário não encontrado.");
            Configurar(alvo, p.Dados);
            return new JsonObject { ["versao"] = alvo.Versao };
        };
        Acoes["admin_dados"] = p =>
        {
            foreach (var u in Usuarios) Atualizar(u);
            return new JsonObject
            {
                ["chamadas"] = new JsonArray(Chamadas.Select(c => c.DeepClone()).ToArray()),
                ["transferencias"] = new JsonArray(Transferencias.Select(c => c.DeepClone()).ToArray()),
                ["ramais"] = new JsonArray(Usuarios.Select(u => (JsonNode)new JsonObject
                {
                    ["login"] = u.Login, ["estado"] = u.Estado, ["dnd"] = u.Dnd, ["aa"] = u.Aa,
                    ["escala"] = u.Escala?.DeepClone(), ["snapshot"] = u.Snapshot?.DeepClone(),
                }).ToArray()),
            };
        };
    }

    /// <summary>DND, atendimento automático e escala definidos pelo painel; o programa aplica ao ver a versão nova.</summary>
    static void Configurar(Usuario u, JsonObject d)
    {
        if (d["dnd"] is JsonValue dnd) u.Dnd = dnd.GetValue<bool>();
        if (d["aa"] is JsonValue aa) u.Aa = aa.GetValue<bool>();
        if (d.ContainsKey("escala")) u.Escala = d["escala"]?.DeepClone() as JsonObject;
        u.Versao++;
    }

    JsonObject Sincronizar(Pedido p)
    {
        var u = p.Eu;
        foreach (var c in p.Dados["chamadas"]?.AsArray() ?? [])
            if (c is JsonObject o && !Chamadas.Any(x => Texto(x, "id") == Texto(o, "id") && x["usuario"]?.GetValue<int>() == u.Id))
            {
                var copia = (JsonObject)o.DeepClone();
                copia["usuario"] = u.Id;
                Chamadas.Add(copia);
            }
        foreach (var t in p.Dados["transferencias"]?.AsArray() ?? [])
            if (t is JsonObject o && !Transferencias.Any(x => Texto(x, "id") == Texto(o, "id") && x["usuario"]?.GetValue<int>() == u.Id))
            {
                var copia = (JsonObject)o.DeepClone();
                copia["usuario"] = u.Id;
                Transferencias.Add(copia);
            }
        if (p.Dados["snapshot"] is JsonObject snap) u.Snapshot = (JsonObject)snap.DeepClone();
        u.VistoEm = DateTimeOffset.Now;
        Atualizar(u);

        var resposta = new JsonObject
        {
            ["contatos"] = JsonSerializer.SerializeToNode(Contatos, Json),
            ["departamentos"] = JsonSerializer.SerializeToNode(Departamentos, Json),
            ["config"] = new JsonObject { ["dnd"] = u.Dnd, ["aa"] = u.Aa, ["versao"] = u.Versao, ["escala"] = u.Escala?.DeepClone() },
        };
        if (u.Equipe)
        {
            var equipe = new JsonArray();
            foreach (var m in Usuarios.Where(m => m != u))
                if (m.Departamentos.Intersect(u.Departamentos).FirstOrDefault() is string dep)
                    equipe.Add(Membro(m, dep));
            resposta["equipe"] = equipe;
        }
        foreach (var extra in AoSincronizar) extra(u, resposta);
        return resposta;
    }

    /// <summary>Estado do ramal a partir do último snapshot; Desde muda só quando o estado muda.</summary>
    void Atualizar(Usuario u)
    {
        var s = u.Snapshot;
        string estado = u.VistoEm == null || DateTimeOffset.Now - u.VistoEm > Timeout || s == null ? "offline"
            : s["ringing"]?.GetValue<bool>() == true ? "recebendo"
            : (s["callsInProgress"]?.GetValue<int>() ?? 0) > 0 ? "em_chamada"
            : s["doNotDisturb"]?.GetValue<bool>() == true ? "dnd"
            : Texto(s, "registration") is not ("Online" or "Local") ? "sem_registro"
            : "online";
        if (estado != u.Estado || u.Desde == null)
        {
            u.Estado = estado;
            u.Desde = estado == "offline" ? u.VistoEm : DateTimeOffset.Now;
        }
    }

    /// <summary>Um membro como TeamMember o lê, com as chamadas de hoje.</summary>
    public JsonObject Membro(Usuario m, string departamento)
    {
        Atualizar(m);
        var hoje = Chamadas.Where(c => c["usuario"]?.GetValue<int>() == m.Id
            && DateTime.TryParse(Texto(c, "time"), out var t) && t.Date == DateTime.Today).ToList();
        int Tipo(params string[] tipos) => hoje.Count(c => tipos.Contains(Texto(c, "kind")));
        var snap = m.Estado == "offline" ? null : m.Snapshot;
        return new JsonObject
        {
            ["id"] = m.Id, ["nome"] = m.Nome, ["ramal"] = m.Ramal, ["departamento"] = departamento,
            ["estado"] = m.Estado, ["desde"] = m.Desde,
            ["dnd"] = snap?["doNotDisturb"]?.GetValue<bool>() ?? m.Dnd,
            ["aa"] = snap?["autoAnswer"]?.GetValue<bool>() ?? m.Aa,
            ["chamadas"] = hoje.Count, ["recebidas"] = Tipo("Incoming"), ["efetuadas"] = Tipo("Outgoing"),
            ["perdidas"] = Tipo("Missed", "NotAnsweredHere"),
            ["falado"] = hoje.Sum(c => c["durationSeconds"]?.GetValue<int>() ?? 0),
        };
    }
}
