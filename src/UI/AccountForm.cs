/*
 * Shows a dialog for adding or editing one SIP account, built on DialogBase's row helpers. The
 * constructor loads Result and creates one control per setting under three sections.
 * ValidateAndSave, which DialogBase calls when Salvar is clicked, copies the trimmed control
 * values back into Result. For an existing account a remove button is added; it closes with OK and
 * DeleteRequested set without calling ValidateAndSave, so Result keeps the values it was loaded
 * with.
 */
using FentaNor.Core;
using System.Windows.Forms;


namespace FentaNor.UI;

/// <summary>Janela de cadastro/edição da conta SIP.</summary>
internal sealed class AccountForm : DialogBase
{
    /// <summary>
    /// Written only by ValidateAndSave; after Cancel or removal it still holds the values loaded in
    /// the constructor.
    /// </summary>
    public AccountConfig Result { get; }
    /// <summary>
    /// Set only after the user confirms removal. Saving and removing both end with DialogResult.OK,
    /// so this flag is what tells them apart.
    /// </summary>
    public bool DeleteRequested { get; private set; }

    /// <summary>
    /// These hold the styled boxes returned by DialogBase.Field, not the temporary boxes made by
    /// Text_.
    /// </summary>
    private readonly TextBox name, server, proxy, user, domain, login, password, display, voicemail, prefix, publicAddr, stun;
    private readonly CheckBox hideId, showPass, tlsIgnore;
    private readonly ComboBox transport, encryption;
    private readonly NumericUpDown refresh, keepAlive;

    /// <summary>
    /// A null account means adding: the title changes and no remove button is created.
    /// </summary>
    public AccountForm(AccountConfig existing) : base(existing == null ? "Adicionar conta" : "Editar conta", 480, true)
    {
        Result = existing?.Clone() ?? new AccountConfig();
        AccountConfig c = Result;

        Section("Conta");
        name = Field("Nome da conta", Text_(c.AccountName), "Um nome para identificar esta conta (opcional).");
        server = Field("Servidor SIP *", Text_(c.Server), "Endereço do seu PABX/provedor, ex.: sip.provedor.com.br ou 192.168.0.10:5060.\nDeixe em branco para usar como conta local (chamadas diretas por IP).");
        proxy = Field("Proxy SIP", Text_(c.Proxy), "Opcional. Proxy de saída, ex.: proxy.provedor.com.br:5060.");
        user = Field("Usuário *", Text_(c.Username), "Seu ramal ou número SIP, ex.: 1001.");
        domain = Field("Domínio", Text_(c.Domain), "Opcional. Se vazio, é usado o servidor SIP.");
        login = Field("Login", Text_(c.Login), "Opcional. Usuário de autenticação, se for diferente do usuário.");
        // Written as base.Field, this still resolves to the TextBox overload, so password is the
        // styled box and the toggle below acts on it.
        password = base.Field("Senha", Text_(c.Password, true));
        showPass = Check("Exibir senha", false);
        showPass.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !showPass.Checked;
        Field("", showPass);
        display = Field("Nome de exibição", Text_(c.DisplayName), "Nome que aparece para quem recebe sua chamada.");
        voicemail = Field("Nº do correio de voz", Text_(c.VoicemailNumber), "Número usado pelo botão Correio de voz, ex.: *97.");
        prefix = Field("Prefixo de discagem", Text_(c.DialingPrefix), "Adicionado automaticamente antes de cada número discado, ex.: 0.");
        hideId = Field("", Check("Ocultar identificador de chamadas", c.HideCallerId));

        Section("Transporte e segurança");
        // Combo selects the stored value only if it is in the list, otherwise the first item, so
        // an unknown transport is saved back as UDP.
        transport = Field("Transporte", Combo(new[] { "UDP", "TCP", "TLS" }, c.Transport));
        tlsIgnore = Field("", Check("Aceitar certificado TLS não confiável", c.TlsIgnoreCertErrors));
        encryption = Field("Criptografia de mídia", Combo(new[] { "Desabilitado", "SRTP" }, c.MediaEncryption),
            "SRTP (SDES) criptografa o áudio. Use apenas se o servidor suportar — normalmente junto com TLS.");

        Section("Rede / NAT");
        publicAddr = Field("Endereço público", Text_(c.PublicAddress), "Opcional. Seu IP público, se estiver atrás de NAT e o áudio falhar.");
        stun = Field("Servidor STUN", Text_(c.StunServer), "Opcional. Descobre o IP público automaticamente, ex.: stun.l.google.com:19302.");
        // Number clamps the stored value into range: a stored refresh of 30 s is shown and saved
        // as 60.
        refresh = Field("Atualizar registro (s)", Number(c.RegisterRefresh, 60, 86400));
        keepAlive = Field("Manter ativo (s)", Number(c.KeepAlive, 0, 3600), "Intervalo para manter a conexão aberta no NAT. 0 desativa.");

        Hint("* Campos obrigatórios. Dúvidas? Peça ao seu provedor SIP os dados da conta.");

        if (existing != null)
        {
            FlatButton del = Ui.Button("Remover conta", Glyphs.Delete, null, Theme.Red);
            // In the right-to-left Buttons row, this button sits left of Cancel, and its right
            // margin of 60 keeps it apart from Cancel and Salvar.
            del.Width = 140; del.Height = 34; del.Margin = new Padding(0, 0, 60, 0);
            del.Click += (_, _) =>
            {
                if (MessageBox.Show(this, "Você realmente deseja remover esta conta?", "Remover conta",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                DeleteRequested = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            Buttons.Controls.Add(del);
        }

        // The height cap is 790 logical pixels instead of the default 640, because this form has
        // many rows.
        FinishLayout(790);
    }

    protected override bool ValidateAndSave()
    {
        // Username is required only when a server is given. A blank server with a blank user
        // passes as a local account; a server with a blank user is rejected and focus moves to the
        // user box.
        if (string.IsNullOrWhiteSpace(server.Text) == false && string.IsNullOrWhiteSpace(user.Text))
        {
            MessageBox.Show(this, "Preencha, pelo menos, os campos obrigatórios marcados com *.", "Conta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            user.Focus();
            return false;
        }
        AccountConfig c = Result;
        c.AccountName = name.Text.Trim();
        c.Server = server.Text.Trim();
        c.Proxy = proxy.Text.Trim();
        c.Username = user.Text.Trim();
        c.Domain = domain.Text.Trim();
        c.Login = login.Text.Trim();
        // The password is the only text value stored untrimmed, so leading or trailing spaces are
        // kept.
        c.Password = password.Text;
        c.DisplayName = display.Text.Trim();
        c.VoicemailNumber = voicemail.Text.Trim();
        c.DialingPrefix = prefix.Text.Trim();
        c.HideCallerId = hideId.Checked;
        // The casts always get a string, because each combo has items and Combo always selects
        // one.
        c.Transport = (string)transport.SelectedItem;
        c.TlsIgnoreCertErrors = tlsIgnore.Checked;
        c.MediaEncryption = (string)encryption.SelectedItem;
        c.PublicAddress = publicAddr.Text.Trim();
        c.StunServer = stun.Text.Trim();
        c.RegisterRefresh = (int)refresh.Value;
        c.KeepAlive = (int)keepAlive.Value;
        return true;
    }
}
