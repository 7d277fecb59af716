using FentaNor.Online;

namespace FentaNor.UI;

/// <summary>Chat interno na janela principal: botão com as não lidas, uma janela de chat,
/// avisos na bandeja (mensagens e mudanças de estado da equipe).</summary>
internal sealed partial class MainForm
{
    private ChatService chat = null!;
    private InternalChatForm? chatForm;
    private Dictionary<int, string> teamStates = new();

    partial void InitChat()
    {
        chat = new ChatService(panel);
        chat.UnreadChanged += () =>
        {
            chatButton.Badge = chat.Channels.Sum(c => chat.Unread(c.Key));
            chatButton.Invalidate();
        };
        chat.MessageReceived += NotifyChat;
        // o chat só existe com o painel: o botão aparece logado
        chatButton.Visible = panel.LoggedIn;
        panel.StatusChanged += () => chatButton.Visible = panel.LoggedIn;
        panel.TeamChanged += NotifyTeam;
        chat.Start();
    }

    partial void OpenChat()
    {
        if (!panel.LoggedIn) { ShowNotice("Entre no painel (menu Painel...) para usar o chat."); return; }
        if (chatForm == null || chatForm.IsDisposed)
        {
            chatForm = new InternalChatForm(chat);
            chatForm.DialRequested += Dial;
            chatForm.FormClosed += (_, _) => chatForm = null;
            chatForm.Show();
            return;
        }
        if (chatForm.WindowState == FormWindowState.Minimized) chatForm.WindowState = FormWindowState.Normal;
        chatForm.Activate();
    }

    private void NotifyChat(ChatChannel? c, ChatMessage m)
    {
        var kind = c?.Kind ?? (m.Canal.StartsWith("dm:") ? "dm" : m.Canal.StartsWith("dep:") ? "dep" : "geral");
        if (!(kind == "dm" ? settings.NotifyChatDirect : kind == "dep" ? settings.NotifyChatDepartment : settings.NotifyChatGeneral)) return;
        var title = kind == "dm" ? m.DeNome : m.DeNome + " em " + chat.Title(m.Canal);
        tray.ShowBalloonTip(6000, title, ChannelList.Preview(m.Texto), ToolTipIcon.Info);
        // som curto pela saída de áudio do programa (não atrapalha um tom de espera tocando)
        if (settings.ChatSound && !audio.CallWaiting.Active) { audio.EnsureOutput(); audio.CallWaiting.Start(60); }
    }

    /// <summary>Aviso quando alguém da equipe muda de estado (não na primeira lista).</summary>
    private void NotifyTeam()
    {
        var team = panel.Team ?? new();
        var before = teamStates;
        teamStates = team.ToDictionary(m => m.Id, m => m.Estado);
        if (!settings.NotifyTeamStatus) return;
        foreach (var m in team)
            if (before.TryGetValue(m.Id, out var old) && old != m.Estado)
                tray.ShowBalloonTip(5000, m.Nome, TeamPanel.StateText(m), ToolTipIcon.Info);
    }
}
