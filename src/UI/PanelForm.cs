/*
 * Presents the panel connection dialog in one of two modes, chosen once at construction from
 * panel.LoggedIn. When logged out, it collects the address, user and password and passes them to
 * an asynchronous login, which closes the form with OK on success. When logged in, it shows
 * account and sync status, refreshed through the panel's StatusChanged event. It also offers a
 * manual sync, opening the web panel, fetching the SIP account, and logging out, which closes the
 * form with Retry. During each awaited panel call, SetBusy sets a busy flag that disables the
 * dialog buttons, blocks new logins and keeps the form from closing, and the error label doubles
 * as the progress line.
 */
using FentaNor.Online;

namespace FentaNor.UI;

/// <summary>Tela do painel: login na primeira vez; depois status, sincronização manual e logout.</summary>
internal sealed class PanelForm : DialogBase
{
    private readonly PanelSync panel;
    /// <summary>
    /// Assigned only in login mode and left null in connected mode.
    /// </summary>
    private readonly TextBox url, login, password;
    /// <summary>
    /// Assigned only in connected mode, which is why UpdateStatus checks it for null.
    /// </summary>
    private readonly Label status;
    /// <summary>
    /// Shared by both modes for error messages and for progress text.
    /// </summary>
    private readonly Label error;
    /// <summary>
    /// True while a login, logout or SIP fetch is waiting on the panel.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Set only after a successful login, just before the form closes with OK.
    /// </summary>
    public bool JustLoggedIn { get; private set; }

    /// <summary>
    /// Chamado quando o painel devolve a conta SIP do ramal do usuário.
    /// </summary>
    public Func<SipProvision, IWin32Window, bool>? ApplyProvision { get; set; }

    public PanelForm(PanelSync panel) : base("Painel FentaNor", 440, false)
    {
        this.panel = panel;
        error = Ui.Label("", Theme.Small, Theme.Red);
        error.AutoSize = true;
        // Together with AutoSize, a maximum height of 0 makes the text wrap at 400 logical units
        // and grow downward.
        error.MaximumSize = new Size(LogicalToDeviceUnits(400), 0);

        if (!panel.LoggedIn)
        {
            Section("Entrar no painel");
            Hint("O login é opcional: o FentaNor funciona normalmente sem ele. " +
                 "Conectado ao painel, o histórico de chamadas e de transferências deste ramal é enviado " +
                 "para o painel online, os contatos da empresa aparecem na sua agenda e o administrador pode " +
                 "ligar/desligar o Não perturbe e o Atendimento automático. " +
                 "Se o seu ramal foi definido no painel, a conta SIP é configurada automaticamente.");
            // Prefilled with the stored address in shortened form, or with a placeholder address
            // when none is stored.
            url = Field("Endereço do painel", Text_(panel.Url.Length > 0 ? Shorten(panel.Url) : "https://painel.example", false),
                "Endereço informado pelo administrador, ex.: painel.example");
            login = Field("Usuário", Text_(panel.Login, false), "Usuário criado no painel (menu Usuários).");
            password = Field("Senha", Text_("", true), null);
            Full(error);
            OkButton.Text = "Entrar";
            OkButton.Glyph = Glyphs.Check;
            AcceptButton = null; // Enter é tratado manualmente abaixo
            // Enter in the password box submits the form, and Enter in the user box moves focus to
            // the password. SuppressKeyPress keeps the key from reaching the text box.
            password.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ValidateAndSave(); } };
            login.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; password.Focus(); } };
            // Focuses the password box when a stored user name is already filled in, and the user
            // box otherwise.
            Shown += (_, _) => (login.Text.Length == 0 ? login : password).Focus();
        }
        else
        {
            Section("Conectado ao painel");
            Full(Ui.Label(panel.UserName + (panel.Login.Length > 0 ? "  (" + panel.Login + ")" : ""), Theme.Bold, Theme.Text));
            Full(Ui.Label(Shorten(panel.Url), Theme.Small, Theme.MutedText));
            status = (Label)Full(Ui.Label("", Theme.Small, Theme.Text));
            status.AutoSize = true;
            status.MaximumSize = new Size(LogicalToDeviceUnits(400), 0);
            Full(error);

            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 8, 0, 0) };
            var sync = Ui.Button("Sincronizar agora", "\uE8AB", null, null);
            sync.Width = 150;
            sync.Height = 32;
            // The button stays disabled while SyncAsync runs, so a second click cannot start
            // another sync. The status text is refreshed afterward.
            sync.Click += async (_, _) =>
            {
                sync.Enabled = false;
                await panel.SyncAsync();
                sync.Enabled = true;
                UpdateStatus();
            };
            var openPanel = Ui.Button("Abrir painel", Glyphs.Forward, null, null);
            openPanel.Width = 120;
            openPanel.Height = 32;
            openPanel.Click += (_, _) =>
            {
                // UseShellExecute must be true for a URL to open in the default browser on .NET,
                // where it defaults to false.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(panel.WebUrl) { UseShellExecute = true }); }
                catch { /* sem navegador associado: ignora */ }
            };
            var sipBtn = Ui.Button("Receber conta SIP", Glyphs.Check, null, null);
            sipBtn.Width = 150;
            sipBtn.Height = 32;
            sipBtn.Click += async (_, _) => await FetchProvisionAsync(sipBtn);
            sync.Margin = openPanel.Margin = sipBtn.Margin = new Padding(0, 0, 6, 6);
            actions.Controls.Add(sync);
            actions.Controls.Add(openPanel);
            actions.Controls.Add(sipBtn);
            Full(actions);

            Hint("O histórico deste computador é enviado ao painel automaticamente. Os contatos da empresa aparecem " +
                 "na aba Contatos. \"Receber conta SIP\" configura o ramal definido para você no painel " +
                 "(a configuração manual continua disponível).");
            OkButton.Text = "Fechar";
            CancelBtn.Visible = false;
            var logout = Ui.Button("Sair da conta", Glyphs.Cancel, null, Theme.Red);
            logout.Width = 130;
            logout.Height = 34;
            logout.Margin = new Padding(0, 0, 40, 0);
            logout.Click += async (_, _) => await LogoutAsync();
            Buttons.Controls.Add(logout);

            // Keeps the status text live while the form is open. The handler is removed on close,
            // so the panel no longer calls into this form.
            panel.StatusChanged += UpdateStatus;
            FormClosed += (_, _) => panel.StatusChanged -= UpdateStatus;
            UpdateStatus();
        }

        FinishLayout(560);
    }

    /// <summary>
    /// LogoutAsync and FetchProvisionAsync also set busy, so closing is refused during any awaited
    /// panel call, not only during a login.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (busy) { e.Cancel = true; return; } // login em curso, aguarda terminar
        base.OnFormClosing(e);
    }

    private async Task LogoutAsync()
    {
        var msg = "Sair da conta do painel?\n\n" +
                  "O FentaNor continua funcionando normalmente, mas deixa de enviar o " +
                  "histórico ao painel e os contatos da empresa são removidos da agenda.";
        // Nothing happens unless the user confirms with Yes.
        if (MessageBox.Show(this, msg, "Painel FentaNor", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question) != DialogResult.Yes) return;
        SetBusy(true, "Saindo...");
        await panel.LogoutAsync();
        SetBusy(false, "");
        DialogResult = DialogResult.Retry; // pede para reabrir (agora em modo "entrar")
        Close();
    }

    /// <summary>
    /// Returns true in connected mode, where there is nothing to save. In login mode every path
    /// returns false: empty fields show a message, a busy state ignores the request, and otherwise
    /// the login runs in the background and closes the form itself on success.
    /// </summary>
    protected override bool ValidateAndSave()
    {
        if (panel.LoggedIn) return true;
        if (busy) return false;
        if (string.IsNullOrWhiteSpace(login.Text) || password.Text.Length == 0)
        {
            error.Text = "Informe o usuário e a senha.";
            return false;
        }
        // Started without awaiting. The busy flag set inside it makes a repeated Enter or click
        // return early until the login finishes.
        _ = DoLoginAsync();
        return false;
    }

    private async Task DoLoginAsync()
    {
        // Avisa antes de mandar a senha em texto claro (http:// sem TLS).
        try
        {
            // NormalizeUrl may throw for an unusable address, and the catch turns that into a
            // message. If the user declines the plain-http warning, the method returns before any
            // request is made, so the password is not sent.
            if (PanelSync.NormalizeUrl(url.Text).StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                MessageBox.Show(this, "O endereço usa http:// (sem criptografia). Sua senha seria enviada sem proteção.\n\n" +
                    "Continuar mesmo assim?", "Painel FentaNor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
        }
        catch { error.Text = "Endereço do painel inválido."; return; }

        SetBusy(true, "Conectando...");
        // A null result means success. Any other value is the message to show.
        var err = await panel.LoginAsync(url.Text, login.Text, password.Text);
        SetBusy(false, err ?? "");
        if (err != null)
        {
            error.ForeColor = Theme.Red;
            // Selecting the password text lets the user retype it directly after a failed attempt.
            password.SelectAll();
            password.Focus();
            return;
        }
        JustLoggedIn = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    private async Task FetchProvisionAsync(Control button)
    {
        button.Enabled = false;
        SetBusy(true, "Buscando a conta SIP no painel...");
        // An error is shown through SetBusy. A null account without an error means the panel has
        // no SIP account for this user.
        var (prov, err) = await panel.FetchProvisionAsync();
        SetBusy(false, err ?? "");
        button.Enabled = true;
        // Skips the follow-up when the form was disposed during the wait.
        if (err != null || IsDisposed) return;
        if (prov == null)
        {
            MessageBox.Show(this, "O painel ainda não tem uma conta SIP definida para o seu usuário.\n\n" +
                "Peça ao administrador para preencher o ramal (e o servidor) no cadastro do usuário, ou configure a conta manualmente.",
                "Painel FentaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Aplica a conta SIP do painel; a tela do painel continua aberta.
        ApplyProvision?.Invoke(prov, this);
    }

    /// <summary>
    /// While on, it disables OK and Cancel and shows the wait cursor. The text is drawn muted while
    /// busy and red afterward, so a progress message looks neutral and a returned error stands out.
    /// SetBusy(false, "") simply clears the label.
    /// </summary>
    private void SetBusy(bool on, string text)
    {
        busy = on;
        OkButton.Enabled = CancelBtn.Enabled = !on;
        error.ForeColor = on ? Theme.MutedText : Theme.Red;
        error.Text = text;
        UseWaitCursor = on;
    }

    private void UpdateStatus()
    {
        if (status == null || IsDisposed) return;
        var last = panel.LastSync;
        // A sync from today shows hours, minutes and seconds, an older one shows day/month plus
        // hours and minutes, and no sync yet reads "ainda não".
        var when = !last.HasValue ? "ainda não"
            : last.Value.Date == DateTime.Today ? last.Value.ToString("HH:mm:ss")
            : last.Value.ToString("dd/MM HH:mm");
        // The pending-count line is appended only when records are still queued.
        status.Text = "Última sincronização: " + when +
                      (panel.Pending > 0 ? $"\nAguardando envio: {panel.Pending} registro(s)" : "");
        // A mensagem de erro do servidor aparece junto com o aviso da fila.
        error.Text = panel.LastError.Length > 0 ? panel.LastError + " Tentando novamente automaticamente." : "";
    }

    private static string Shorten(string apiUrl) =>
        apiUrl.Replace("https://", "", StringComparison.OrdinalIgnoreCase)
              .Replace("/api.php", "", StringComparison.OrdinalIgnoreCase);
}
