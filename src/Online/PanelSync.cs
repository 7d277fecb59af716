using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using FentaNor.Core;

namespace FentaNor.Online;

/// <summary>Conta SIP definida no painel para o ramal do usuário.</summary>
public sealed class SipProvision
{
    public string Servidor { get; set; } = "";
    /// <summary>IP do servidor SIP para o arquivo hosts (botão das contas do painel).</summary>
    public string Ip { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Login { get; set; } = "";
    public string Senha { get; set; } = "";
    public string Dominio { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Transporte { get; set; } = "UDP";
    public string Proxy { get; set; } = "";
}

/// <summary>
/// Opções de JSON do painel, num tipo à parte: ler <see cref="PanelSync.AppVersion"/> não carrega System.Text.Json
/// (o modo administrador da atualização roda o exe baixado sozinho, sem as DLLs ao lado).
/// </summary>
internal static class PanelJson
{
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

/// <summary>
/// Ligação com o painel web: login (token), fila de histórico/transferências em disco, contatos da empresa,
/// DND/atendimento automático/escala definidos pelo painel, equipe. Protocolo: POST {Url}?acao=nome com JSON,
/// resposta {"ok":true,...} ou {"ok":false,"erro":"..."}. Só trabalha depois do login.
/// </summary>
internal sealed class PanelSync
{
    public static string AppVersion => typeof(PanelSync).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>Intervalo da consulta ao painel enquanto logado.</summary>
    internal static TimeSpan Interval = TimeSpan.FromSeconds(10);

    sealed class Session
    {
        public string Url { get; set; } = "";
        public string Login { get; set; } = "";
        public string UserName { get; set; } = "";
        public int UserId { get; set; }
        public string Token { get; set; } = "";   // protegido como as senhas
        public int Versao { get; set; }            // última configuração do painel já aplicada
    }

    sealed class Queue
    {
        public List<CallRecord> Chamadas { get; set; } = new();
        public List<TransferRecord> Transferencias { get; set; } = new();
    }

    private readonly Func<AppSettings> settings;
    private readonly ContactBook contacts;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly SemaphoreSlim syncing = new(1, 1);
    private readonly Session session = Storage.Load<Session>("panel_session.json");
    private readonly Queue queue = Storage.Load<Queue>("panel_queue.json");
    private string token;
    private string lastShared = "";
    private PanelSnapshot? snapshot;
    private CancellationTokenSource? loopCts;

    public PanelSync(Func<AppSettings> settings, ContactBook contacts)
    {
        this.settings = settings;
        this.contacts = contacts;
        token = Secret.Unprotect(session.Token);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FentaNor/" + AppVersion);
    }

    public string Url => session.Url;
    /// <summary>Página do painel (sem o api.php).</summary>
    public string WebUrl => session.Url.EndsWith("api.php", StringComparison.OrdinalIgnoreCase) ? session.Url[..^7] : session.Url;
    public string Login => session.Login;
    public string UserName => session.UserName;
    public int UserId => session.UserId;
    public bool LoggedIn => token.Length > 0;
    public DateTime? LastSync { get; private set; }
    public int Pending => queue.Chamadas.Count + queue.Transferencias.Count;
    public string LastError { get; private set; } = "";
    /// <summary>Membros da equipe; null = o usuário não tem equipe.</summary>
    public List<TeamMember>? Team { get; private set; }
    /// <summary>Fora da escala de ligações definida no painel.</summary>
    public bool ForaDeEscala { get; private set; }

    public event Action? StatusChanged;
    /// <summary>DND, atendimento automático ou escala mudaram pelo painel (já gravados em AppSettings).</summary>
    public event Action? SettingsChanged;
    public event Action? TeamChanged;
    /// <summary>Cada resposta de "sincronizar" (outros módulos leem seus campos).</summary>
    internal event SyncedHandler? Synced;
    /// <summary>Delegate próprio: um Action&lt;JsonObject&gt; carregaria System.Text.Json junto com a classe.</summary>
    internal delegate void SyncedHandler(JsonObject resposta);

    /// <summary>"painel.example" → "https://painel.example/api.php"; endereço malformado lança exceção.</summary>
    public static string NormalizeUrl(string text)
    {
        text = text.Trim();
        if (!text.Contains("://")) text = "https://" + text;
        var uri = new Uri(text);
        if (uri.Scheme != "http" && uri.Scheme != "https" || uri.Host.Length == 0) throw new UriFormatException(text);
        var url = uri.GetLeftPart(UriPartial.Path);
        return url.EndsWith(".php", StringComparison.OrdinalIgnoreCase) ? url : url.TrimEnd('/') + "/api.php";
    }

    /// <summary>Chamada ao painel: (resposta, null) ou (resposta/null, mensagem de erro).</summary>
    internal async Task<(JsonNode? resposta, string? erro)> CallAsync(string acao, object? dados = null)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "?acao=" + Uri.EscapeDataString(acao));
            req.Content = new StringContent(JsonSerializer.Serialize(dados ?? new { }, PanelJson.Options), Encoding.UTF8, "application/json");
            if (token.Length > 0) req.Headers.Authorization = new("Bearer", token);
            using var resp = await http.SendAsync(req);
            var texto = await resp.Content.ReadAsStringAsync();
            // token recusado (sessão encerrada no painel): volta ao modo "entrar"
            if (resp.StatusCode == HttpStatusCode.Unauthorized && acao != "login" && LoggedIn) EndSession();
            var node = JsonNode.Parse(texto);
            if (node?["ok"]?.GetValue<bool>() == true) return (node, null);
            return (node, node?["erro"]?.GetValue<string>() ?? $"Resposta inválida do painel ({(int)resp.StatusCode}).");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return (null, "Resposta inválida do painel.");
        }
        catch (Exception)
        {
            // rede, DNS, tempo esgotado: a consulta periódica tenta de novo
            return (null, "Não foi possível conectar ao painel.");
        }
    }

    public async Task<string?> LoginAsync(string url, string login, string password)
    {
        try { session.Url = NormalizeUrl(url); }
        catch { return "Endereço do painel inválido."; }
        session.Login = login.Trim();
        var (r, erro) = await CallAsync("login", new { login = session.Login, senha = password });
        if (erro != null) return erro;
        token = r!["token"]!.GetValue<string>();
        session.Token = Secret.Protect(token);
        session.UserName = r["nome"]?.GetValue<string>() ?? session.Login;
        session.UserId = r["id"]?.GetValue<int>() ?? 0;
        session.Versao = 0;   // a configuração atual do painel vale na primeira sincronização
        Storage.Save("panel_session.json", session);
        LastError = "";
        StatusChanged?.Invoke();
        Start();
        return null;
    }

    public async Task LogoutAsync()
    {
        if (LoggedIn) await CallAsync("logout");
        EndSession();
    }

    /// <summary>Fim da sessão: para a consulta, esquece o token, a fila e os contatos da empresa.</summary>
    private void EndSession()
    {
        loopCts?.Cancel();
        loopCts = null;
        token = "";
        session.Token = "";
        session.Versao = 0;
        Storage.Save("panel_session.json", session);
        queue.Chamadas.Clear();
        queue.Transferencias.Clear();
        Storage.Delete("panel_queue.json");
        lastShared = "";
        contacts.SetShared(new(), new());
        Team = null;
        ForaDeEscala = false;
        LastSync = null;
        LastError = "";
        TeamChanged?.Invoke();
        SettingsChanged?.Invoke();
        StatusChanged?.Invoke();
    }

    /// <summary>Começa a consulta periódica (sessão salva ou login novo).</summary>
    public void Start()
    {
        if (!LoggedIn || loopCts != null) return;
        loopCts = new CancellationTokenSource();
        _ = LoopAsync(loopCts.Token);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await SyncAsync();
            try { await Task.Delay(Interval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Guarda a chamada na fila do painel (só logado) e envia.</summary>
    public void Add(CallRecord r)
    {
        if (!LoggedIn) return;
        queue.Chamadas.Add(r);
        Storage.Save("panel_queue.json", queue);
        StatusChanged?.Invoke();
        _ = SyncAsync();
    }

    public void Add(TransferRecord t)
    {
        if (!LoggedIn) return;
        queue.Transferencias.Add(t);
        Storage.Save("panel_queue.json", queue);
        StatusChanged?.Invoke();
        _ = SyncAsync();
    }

    /// <summary>Estado do ramal; mudou, vai ao painel na hora.</summary>
    public void Report(PanelSnapshot s)
    {
        if (s == snapshot) return;
        snapshot = s;
        if (LoggedIn) _ = SyncAsync();
    }

    /// <summary>Envia a fila e o estado do ramal; aplica o que o painel devolve.</summary>
    public async Task SyncAsync()
    {
        if (!LoggedIn) return;
        await syncing.WaitAsync();
        try
        {
            if (!LoggedIn) return;
            var calls = queue.Chamadas.ToList();
            var transfers = queue.Transferencias.ToList();
            var (r, erro) = await CallAsync("sincronizar", new { chamadas = calls, transferencias = transfers, snapshot });
            if (!LoggedIn) return;
            if (erro != null)
            {
                LastError = erro;
                StatusChanged?.Invoke();
                return;
            }
            if (calls.Count + transfers.Count > 0)
            {
                queue.Chamadas.RemoveAll(calls.Contains);
                queue.Transferencias.RemoveAll(transfers.Contains);
                if (Pending == 0) Storage.Delete("panel_queue.json");
                else Storage.Save("panel_queue.json", queue);
            }
            Apply((JsonObject)r!);
            LastSync = DateTime.Now;
            LastError = "";
            StatusChanged?.Invoke();
            Synced?.Invoke((JsonObject)r!);
        }
        finally { syncing.Release(); }
    }

    private void Apply(JsonObject r)
    {
        // contatos e departamentos da empresa, só quando mudam
        var shared = r["contatos"]?.ToJsonString() + r["departamentos"]?.ToJsonString();
        if (shared != lastShared)
        {
            lastShared = shared;
            var list = (r["contatos"]?.AsArray() ?? []).Select(c => new Contact
            {
                Name = Text(c, "nome"), Number = Text(c, "numero"), Company = Text(c, "empresa"), Note = Text(c, "obs"),
            }).ToList();
            var deps = (r["departamentos"]?.AsArray() ?? []).Select(d => new Department
            {
                Name = Text(d, "nome"), Queue = Text(d, "fila"), Phone = Text(d, "telefone"),
            }).ToList();
            contacts.SetShared(list, deps);
        }

        // DND / atendimento automático definidos no painel: aplicados uma vez por versão
        bool changed = false;
        var config = r["config"];
        int versao = config?["versao"]?.GetValue<int>() ?? 0;
        if (config != null && versao != session.Versao)
        {
            var s = settings();
            s.DoNotDisturb = config["dnd"]?.GetValue<bool>() ?? s.DoNotDisturb;
            if (!s.DoNotDisturb) s.AutoDndReason = DndAutoReason.None;
            s.AutoAnswer = config["aa"]?.GetValue<bool>() ?? s.AutoAnswer;
            session.Versao = versao;
            Storage.Save("panel_session.json", session);
            changed = true;
        }
        bool fora = !InSchedule(config?["escala"] as JsonObject, DateTime.Now);
        if (fora != ForaDeEscala) { ForaDeEscala = fora; changed = true; }
        if (changed) SettingsChanged?.Invoke();

        var team = r["equipe"]?.Deserialize<List<TeamMember>>(PanelJson.Options);
        if (team != null || Team != null)
        {
            Team = team;
            TeamChanged?.Invoke();
        }
    }

    /// <summary>Escala de ligações: {"inicio":"08:00","fim":"18:00","dias":[1,2,3,4,5]} (0 = domingo); sem escala, sempre dentro.</summary>
    internal static bool InSchedule(JsonObject? escala, DateTime now)
    {
        if (escala == null) return true;
        if (escala["dias"] is JsonArray dias && !dias.Any(d => d?.GetValue<int>() == (int)now.DayOfWeek)) return false;
        string hora = now.ToString("HH:mm"), inicio = Text(escala, "inicio") is { Length: > 0 } i ? i : "00:00",
            fim = Text(escala, "fim") is { Length: > 0 } f ? f : "24:00";
        // fim antes do início: a escala passa da meia-noite (22:00 → 06:00)
        return string.CompareOrdinal(inicio, fim) <= 0
            ? string.CompareOrdinal(hora, inicio) >= 0 && string.CompareOrdinal(hora, fim) < 0
            : string.CompareOrdinal(hora, inicio) >= 0 || string.CompareOrdinal(hora, fim) < 0;
    }

    private static string Text(JsonNode? n, string name) => n?[name]?.GetValue<string>() ?? "";

    public async Task<(SipProvision? conta, string? erro)> FetchProvisionAsync()
    {
        var (r, erro) = await CallAsync("conta_sip");
        if (erro != null) return (null, erro);
        return (r!["conta"]?.Deserialize<SipProvision>(PanelJson.Options), null);
    }

    /// <summary>Pede ao painel para ligar/desligar o DND ou o atendimento automático de um membro da equipe.</summary>
    public async Task<string?> SetMemberAsync(int id, bool? dnd = null, bool? aa = null)
    {
        var (_, erro) = await CallAsync("equipe_alterar", new { id, dnd, aa });
        if (erro == null) await SyncAsync();
        return erro;
    }

    public async Task<string?> ReportMigrationAsync(string uid, string status, string message)
        => (await CallAsync("migracao_status", new { uid, status, mensagem = message })).erro;

    /// <summary>Código de instalação liberado pelo administrador: (código, null) ou (null, mensagem).</summary>
    public async Task<(string? code, string? message)> MigrationCodeAsync(string uid)
    {
        var (r, erro) = await CallAsync("migracao_codigo", new { uid });
        if (erro != null) return (null, erro);
        var code = r!["codigo"]?.GetValue<string>();
        return (string.IsNullOrEmpty(code) ? null : code, r["mensagem"]?.GetValue<string>());
    }
}
