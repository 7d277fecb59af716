using System.Text.Json;
using System.Text.Json.Nodes;

namespace FentaNor.Online;

/// <summary>Canal do chat: "geral" (todos), "dep:…" (um departamento) ou "dm:&lt;id&gt;" (uma pessoa).</summary>
public sealed class ChatChannel
{
    public string Key { get; set; } = "";
    public string Kind { get; set; } = "";     // geral | dep | dm
    public string Title { get; set; } = "";
    public TeamMember? Person { get; set; }    // só nas conversas diretas
}

/// <summary>Mensagem do chat; Canal é a chave do canal vista por quem recebe.</summary>
public sealed record ChatMessage(long Id, string Canal, int De, string DeNome, string Texto, DateTimeOffset Quando);

/// <summary>Chat interno pelo painel (sessão do PanelSync): canais, histórico, envio, anexos e não lidas.
/// Busca mensagens novas enquanto logado, com a janela aberta ou não, para a janela principal avisar.</summary>
internal sealed class ChatService
{
    static readonly JsonSerializerOptions Json = PanelJson.Options;
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(2) };

    private readonly PanelSync panel;
    private List<ChatChannel> channels = new();
    private readonly Dictionary<string, List<ChatMessage>> messages = new();
    private readonly Dictionary<string, int> unread = new();
    private long lastId;          // maior id já visto: a busca pede só o que veio depois
    private bool running;

    public IReadOnlyList<ChatChannel> Channels => channels;
    /// <summary>Id do usuário logado (as mensagens dele aparecem como "Você").</summary>
    public int MyId { get; private set; }
    /// <summary>Canal aberto na janela com foco: o que chega nele já conta como lido.</summary>
    public string? ActiveChannel { get; set; }
    /// <summary>Busca mais rápido enquanto a janela do chat está aberta.</summary>
    public bool Fast { get; set; }

    public event Action? ChannelsChanged;
    /// <summary>Mudou a contagem de não lidas ou chegaram/saíram mensagens.</summary>
    public event Action? UnreadChanged;
    /// <summary>Mensagem nova de outra pessoa fora do canal ativo (para o aviso da bandeja).</summary>
    public event Action<ChatChannel?, ChatMessage>? MessageReceived;

    public ChatService(PanelSync panel) { this.panel = panel; }

    /// <summary>Começa a buscar mensagens novas (uma vez; roda enquanto o programa roda).</summary>
    public void Start()
    {
        if (running) return;
        running = true;
        _ = LoopAsync();
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            await Task.Delay(Fast ? 2000 : 8000);
            try
            {
                if (!panel.LoggedIn) { if (channels.Count > 0) Clear(); continue; }
                if (channels.Count == 0) await LoadChannelsAsync(); else await PollAsync();
            }
            catch { } // falha de rede: tenta de novo na próxima volta
        }
    }

    private void Clear()
    {
        channels = new(); messages.Clear(); unread.Clear(); lastId = 0; MyId = 0;
        ChannelsChanged?.Invoke(); UnreadChanged?.Invoke();
    }

    public async Task<string?> LoadChannelsAsync()
    {
        var (r, err) = await panel.CallAsync("chat_canais");
        if (err != null || r == null) return err ?? "sem resposta";
        int me = (int)r["eu"]!;
        // outro usuário logou: nada do anterior fica
        if (me != MyId) { messages.Clear(); lastId = 0; MyId = me; }
        channels = r["canais"]!.Deserialize<List<ChatChannel>>(Json)!;
        // a última mensagem de cada canal, para a prévia e a ordem da lista antes do histórico
        foreach (var u in r["ultimas"]!.Deserialize<List<ChatMessage>>(Json)!)
            if (!messages.ContainsKey(u.Canal)) messages[u.Canal] = new() { u };
        // o que já existia ao entrar não é "novo" (não avisa)
        if (lastId == 0) lastId = (long)r["ultimo"]!;
        SetUnread(r["naoLidas"]);
        ChannelsChanged?.Invoke(); UnreadChanged?.Invoke();
        return null;
    }

    public async Task LoadHistoryAsync(string key)
    {
        var (r, err) = await panel.CallAsync("chat_historico", new { canal = key });
        if (err != null || r == null) return;
        var list = r["mensagens"]!.Deserialize<List<ChatMessage>>(Json)!;
        // mantém o que chegou pela busca depois do histórico
        if (messages.TryGetValue(key, out var old))
            list.AddRange(old.Where(m => list.Count == 0 || m.Id > list[^1].Id));
        messages[key] = list;
    }

    /// <summary>Busca mensagens novas e as não lidas.</summary>
    internal async Task PollAsync()
    {
        var (r, err) = await panel.CallAsync("chat_novas", new { desde = lastId });
        if (err != null || r == null) return;
        bool unknown = false, changed = false;
        foreach (var m in r["mensagens"]!.Deserialize<List<ChatMessage>>(Json)!)
        {
            lastId = Math.Max(lastId, m.Id);
            if (!messages.TryGetValue(m.Canal, out var list)) messages[m.Canal] = list = new();
            if (list.Any(x => x.Id == m.Id)) continue;
            list.Add(m);
            changed = true;
            var ch = channels.FirstOrDefault(c => c.Key == m.Canal);
            unknown |= ch == null;
            if (m.De != MyId && m.Canal != ActiveChannel) MessageReceived?.Invoke(ch, m);
        }
        changed |= SetUnread(r["naoLidas"]);
        // conversa nova (alguém que não estava na lista): recarrega os canais
        if (unknown) await LoadChannelsAsync();
        if (ActiveChannel != null) MarkRead(ActiveChannel);
        // nada novo: a janela não redesenha a cada busca
        if (changed) UnreadChanged?.Invoke();
    }

    /// <summary>Troca as não lidas pelas do painel; true se mudou alguma.</summary>
    private bool SetUnread(JsonNode? node)
    {
        var novas = node!.AsObject().ToDictionary(kv => kv.Key, kv => (int)kv.Value!);
        bool mudou = novas.Count != unread.Count || novas.Any(kv => Unread(kv.Key) != kv.Value);
        unread.Clear();
        foreach (var kv in novas) unread[kv.Key] = kv.Value;
        return mudou;
    }

    public IReadOnlyList<ChatMessage> Messages(string key) =>
        messages.TryGetValue(key, out var list) ? list : Array.Empty<ChatMessage>();

    public int Unread(string key) => unread.TryGetValue(key, out var n) ? n : 0;

    public void MarkRead(string key)
    {
        if (Unread(key) == 0) return;
        unread[key] = 0;
        UnreadChanged?.Invoke();
        _ = panel.CallAsync("chat_lido", new { canal = key });
    }

    public string Title(string key) => channels.FirstOrDefault(c => c.Key == key)?.Title ?? (key == "geral" ? "Geral" : "Conversa");

    public async Task<string?> SendAsync(string key, string text)
    {
        var (r, err) = await panel.CallAsync("chat_enviar", new { canal = key, texto = text });
        if (err != null || r == null) return err ?? "sem resposta";
        var m = r["mensagem"]!.Deserialize<ChatMessage>(Json)!;
        if (!messages.TryGetValue(key, out var list)) messages[key] = list = new();
        if (!list.Any(x => x.Id == m.Id)) list.Add(m);
        UnreadChanged?.Invoke();
        return null;
    }

    /// <summary>Envia um arquivo; o painel guarda e devolve a URL para a mensagem.</summary>
    public async Task<(string? url, string? error)> UploadAsync(byte[] data, string name, string key)
    {
        var (r, err) = await panel.CallAsync("chat_upload", new { canal = key, nome = name, dados = Convert.ToBase64String(data) });
        if (err != null || r == null) return (null, err ?? "sem resposta");
        return ((string?)r["url"], null);
    }

    /// <summary>Baixa um anexo pela URL; null se falhar.</summary>
    public async Task<byte[]?> DownloadAsync(string url)
    {
        try { return await http.GetByteArrayAsync(url); }
        catch { return null; }
    }
}
