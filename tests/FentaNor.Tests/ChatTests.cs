using FentaNor.Online;

namespace FentaNor.Tests;

/// <summary>ChatService through logged-in PanelSync sessions against the panel stand-in.</summary>
[Collection("MainForm")]   // the session file is shared with the panel's tests: not in parallel
public class ChatTests : IDisposable
{
    private readonly PanelStandIn server = new();

    public ChatTests() => PanelSync.Interval = TimeSpan.FromMinutes(10);
    public void Dispose() => server.Dispose();

    private async Task<ChatService> ChatAsync(string login, string password)
    {
        var (panel, _, _) = await server.LoginAsync(login, password);
        var chat = new ChatService(panel);
        Assert.Null(await chat.LoadChannelsAsync());
        return chat;
    }

    [Fact]
    public async Task ChannelsFollowTheUserAndAMessageReachesTheOtherSide()
    {
        var ana = await ChatAsync("ana", "ana123");
        var bruno = await ChatAsync("bruno", "bruno123");
        Assert.True(ana.Channels.Any(c => c.Key == "dep:Vendas"));
        Assert.False(bruno.Channels.Any(c => c.Key == "dep:Vendas"));
        Assert.Equal("202", ana.Channels.Single(c => c.Key == "dm:3").Person!.Ramal);
        Assert.Equal("Conversa não encontrada.", await bruno.SendAsync("dep:Vendas", "oi"));

        Assert.Null(await ana.SendAsync("dm:3", "> Bruno Lima: tudo certo?\nsim 👍"));
        await bruno.LoadHistoryAsync("dm:2");
        var m = Assert.Single(bruno.Messages("dm:2"));
        Assert.Equal("Ana Souza", m.DeNome);
        Assert.Equal(2, m.De);
        Assert.Equal("> Bruno Lima: tudo certo?\nsim 👍", m.Texto);
        Assert.Equal("Ana Souza", bruno.Title("dm:2"));
    }

    [Fact]
    public async Task UploadComesBackByteEqual()
    {
        var ana = await ChatAsync("ana", "ana123");
        var bytes = new byte[70000];
        new Random(7).NextBytes(bytes);
        var (url, err) = await ana.UploadAsync(bytes, "audio_1.wav", "geral");
        Assert.Null(err);
        Assert.Equal(bytes, await ana.DownloadAsync(url!));
    }

    [Fact]
    public async Task UnreadRisesOutsideTheActiveChannelAndMarkReadClearsIt()
    {
        var ana = await ChatAsync("ana", "ana123");
        var bruno = await ChatAsync("bruno", "bruno123");
        var notified = new List<string>();
        bruno.MessageReceived += (_, m) => notified.Add(m.Texto);
        bruno.ActiveChannel = "dm:2";

        await ana.SendAsync("geral", "um");
        await ana.SendAsync("geral", "dois");
        await ana.SendAsync("dm:3", "direto");
        await bruno.PollAsync();
        Assert.Equal(2, bruno.Unread("geral"));
        Assert.Equal(0, bruno.Unread("dm:2"));          // the open conversation is read as it arrives
        Assert.Equal(new[] { "um", "dois" }, notified);
        Assert.Equal("direto", bruno.Messages("dm:2").Last().Texto);

        bruno.MarkRead("geral");
        Assert.Equal(0, bruno.Unread("geral"));
        // the panel keeps it read: a new session of bruno sees no unread
        var again = new ChatService((await server.LoginAsync("bruno", "bruno123")).panel);
        for (var until = DateTime.Now.AddSeconds(10); ; await Task.Delay(100))
        {
            Assert.Null(await again.LoadChannelsAsync());
            if (again.Unread("geral") == 0 && again.Unread("dm:2") == 0 || DateTime.Now > until) break;
        }
        Assert.Equal(0, again.Unread("geral"));
        Assert.Equal(0, again.Unread("dm:2"));
    }
}
