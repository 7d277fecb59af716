using FentaNor.Core;
using FentaNor.Online;
using FentaNor.Sip;

namespace FentaNor.UI;

// Painel web: login, fila do histórico, contatos da empresa, DND/AA/escala do painel, conta SIP, equipe.
internal sealed partial class MainForm
{
    internal PanelSync panel = null!;
    TeamPanel? team;
    ToolStripMenuItem? hostsItem;

    partial void InitPanel()
    {
        panel = new PanelSync(() => settings, contacts);
        sip.CallEnded += (_, r) => panel.Add(r);
        sip.TransferRecorded += t => panel.Add(t);
        // o estado do ramal vai ao painel quando muda (registro, chamadas, DND, AA)
        tick.Tick += (_, _) => ReportSnapshot();
        panel.SettingsChanged += () =>
        {
            sip.ForaDeEscala = panel.ForaDeEscala;
            SaveSettings();
            UpdateHeader();
        };
        panel.TeamChanged += ShowTeam;

        // botão do arquivo hosts das contas vindas do painel
        hostsItem = MenuItem(menu, "Gravar servidor SIP no arquivo hosts", () => _ = ApplyHostsAsync());
        menu.Items.Remove(hostsItem);
        menu.Items.Insert(2, hostsItem);
        menu.Opening += (_, _) => hostsItem.Visible = panel.LoggedIn && settings.Account?.FromPanel == true;

        panel.Start();   // só se já estava logado
    }

    partial void OpenPanel()
    {
        DialogResult r;
        do
        {
            using var f = new PanelForm(panel) { ApplyProvision = ApplyProvision };
            r = f.ShowDialog(this);
            if (f.JustLoggedIn) _ = panel.SyncAsync();
        } while (r == DialogResult.Retry);   // saiu da conta: reabre no modo "entrar"
    }

    void ReportSnapshot()
    {
        var calls = sip.Calls;
        var reason = settings.AutoDndReason == DndAutoReason.None ? "manual" : settings.AutoDndReason.ToString().ToLowerInvariant();
        panel.Report(new PanelSnapshot(settings.Account?.Username ?? "", settings.Account?.Title ?? "", settings.Account?.Server ?? "",
            sip.RegState.ToString(), calls.Count(c => c.State != CallState.Ended), settings.DoNotDisturb, settings.AutoAnswer,
            reason, calls.Any(c => c.IsRingingIn)));
    }

    /// <summary>Conta SIP do painel: substitui a conta do painel que houver (ou acrescenta) e registra.</summary>
    internal bool ApplyProvision(SipProvision p, IWin32Window owner)
    {
        var account = new AccountConfig
        {
            AccountName = "Painel · " + p.Usuario,
            Server = p.Servidor,
            Proxy = p.Proxy,
            Username = p.Usuario,
            Login = p.Login,
            Password = p.Senha,
            Domain = p.Dominio,
            DisplayName = p.Nome,
            Transport = p.Transporte.Length > 0 ? p.Transporte : "UDP",
            FromPanel = true,
        };
        int i = settings.Accounts.FindIndex(a => a.FromPanel);
        if (i >= 0) settings.Accounts[i] = account;
        else { settings.Accounts.Add(account); i = settings.Accounts.Count - 1; }
        settings.ActiveAccount = i;
        SaveSettings();
        UpdateHeader();
        _ = RestartSipAsync();
        ShowNotice("Conta SIP " + p.Usuario + "@" + account.EffectiveDomain + " configurada pelo painel.");
        return true;
    }

    /// <summary>Grava no hosts o IP que o painel informa para o servidor SIP; sem permissão, pede e tenta de novo.</summary>
    async Task ApplyHostsAsync()
    {
        var host = settings.Account?.Server.Split(':')[0].Trim() ?? "";
        var (p, erro) = await panel.FetchProvisionAsync();
        if (erro != null) { ShowNotice(erro); return; }
        if (p == null || p.Ip.Length == 0 || host.Length == 0) { ShowNotice("O painel não informou o IP do servidor SIP."); return; }
        bool ok = HostsManager.TryApply("adicionar", p.Ip, host)
               || HostsManager.TryGrantPermission() && HostsManager.TryApply("adicionar", p.Ip, host);
        ShowNotice(ok ? "Arquivo hosts: " + host + " → " + p.Ip + "." : "Não foi possível gravar o arquivo hosts.");
        if (ok) _ = RestartSipAsync();
    }

    /// <summary>Painel da equipe à direita: só para quem tem equipe no painel; a janela cresce para ele.</summary>
    void ShowTeam()
    {
        if (panel.Team == null)
        {
            if (teamHost.Visible) { Width -= teamHost.Width; teamHost.Visible = false; }
            return;
        }
        if (team == null)
        {
            team = new TeamPanel { Dock = DockStyle.Fill };
            team.SetCollapsed(settings.TeamCollapsed);
            team.CollapsedChanged += c =>
            {
                settings.TeamCollapsed = c;
                SaveSettings();
                int w = c ? TeamPanel.CollapsedWidth : TeamPanel.ExpandedWidth;
                Width += w - teamHost.Width;
                teamHost.Width = w;
            };
            team.DialRequested += Dial;
            team.DndChangeRequested += async (id, on) => { if (await panel.SetMemberAsync(id, dnd: on) is { } e) ShowNotice(e); };
            team.AutoAnswerChangeRequested += async (id, on) => { if (await panel.SetMemberAsync(id, aa: on) is { } e) ShowNotice(e); };
            teamHost.Controls.Add(team);
        }
        team.SetMembers(panel.Team);
        if (!teamHost.Visible)
        {
            teamHost.Width = team.Collapsed ? TeamPanel.CollapsedWidth : TeamPanel.ExpandedWidth;
            Width += teamHost.Width;
            teamHost.Visible = true;
        }
    }
}
