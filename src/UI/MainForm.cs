using Microsoft.Win32;
using FentaNor.Audio;
using FentaNor.Core;
using FentaNor.Sip;

namespace FentaNor.UI;

/// <summary>Janela principal: conta e registro, teclado, chamadas, histórico, contatos e bandeja.</summary>
internal sealed partial class MainForm : Form
{
    // ganchos das outras partes (painel, chat, avisos, atualizações)
    partial void InitPanel();
    partial void OpenPanel();
    partial void InitChat();
    partial void OpenChat();
    partial void InitNotices();
    partial void InitUpdates();
    partial void CheckUpdates();

    /// <summary>
    /// This is loaded during field setup, before the constructor body hands it to the engine.
    /// </summary>
    internal AppSettings settings = Storage.Load<AppSettings>("settings.json");
    internal readonly AudioEngine audio = new();
    internal readonly SipEngine sip;
    internal readonly CallHistory history = new();
    internal readonly ContactBook contacts = new();
    internal readonly NotifyIcon tray = new() { Text = "FentaNor" };
    internal readonly ContextMenuStrip menu = new();
    internal readonly Panel teamHost = new() { Dock = DockStyle.Right, Width = TeamPanel.ExpandedWidth, Visible = false };
    internal readonly FlatButton chatButton = HeadButton(Glyphs.Message, "Chat");

    /// <summary>
    /// It is static so the static NoticeImgLog can log. Until a MainForm is built, those log lines
    /// are dropped.
    /// </summary>
    static SipEngine? logSip;   // o mesmo log do SipEngine, para NoticeImgLog
    /// <summary>
    /// One icon is cached per colour, so UpdateHeader does not make a new icon each time.
    /// </summary>
    readonly Dictionary<Color, Icon> trayIcons = new();   // um ícone por estado
    readonly ContextMenuStrip accountMenu = new();
    readonly ToolTip tips = new();
    readonly Label accountLabel = Ui.Label("", Theme.Bold, Theme.HeaderText), regLabel = Ui.Label("", Theme.Small, Theme.HeaderText);
    readonly FlatButton dndButton = HeadButton(Glyphs.Ringer, "Não perturbe"), menuButton = HeadButton(Glyphs.Menu, "Menu");
    readonly Label notice = new() { Dock = DockStyle.Bottom, Height = 34, Visible = false, BackColor = Theme.AccentLight, ForeColor = Theme.Text, Padding = new Padding(10, 0, 10, 0), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
    /// <summary>
    /// noticeTimer's interval is reset for every notice. tick (200 ms) drives OnTick.
    /// </summary>
    readonly System.Windows.Forms.Timer noticeTimer = new() { Interval = 8000 }, tick = new() { Interval = 200 };

    // páginas
    readonly Panel dialPage = new() { Dock = DockStyle.Fill }, historyPage = new() { Dock = DockStyle.Fill, Visible = false }, contactsPage = new() { Dock = DockStyle.Fill, Visible = false };
    readonly FlatButton navDial, navHistory, navContacts;

    // teclado e chamadas
    readonly TextBox numberBox;
    readonly CallList callList = new() { Dock = DockStyle.Top };
    readonly Panel callsPanel = new() { Dock = DockStyle.Top, Visible = false, BackColor = Theme.Surface };
    readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Top, Padding = new Padding(8, 4, 8, 4), BackColor = Theme.Background };
    readonly FlatButton answer, reject, silence, hangup, hold, mute, transfer, consult, complete, cancelConsult, conference, split, record, voicemail;
    readonly LevelBar micBar = new() { Height = 5 }, speakerBar = new() { Height = 5 };
    readonly FlatButton speakerMute = HeadButton(Glyphs.Volume, "Silenciar o alto-falante");
    /// <summary>
    /// These are volatile because the audio level events write them and the UI timer reads them.
    /// </summary>
    volatile float micLevel, speakerLevel;
    int ticks;

    // histórico e contatos
    readonly ListView historyList = new() { Dock = DockStyle.Fill }, contactList = new() { Dock = DockStyle.Fill };
    readonly TextBox search;

    bool exiting;
    bool? outOfHours;
    string lastMessageFrom = "";

    public MainForm()
    {
        // The engine is made here on the UI thread and given a context for that thread.
        sip = new SipEngine(audio, new WindowsFormsSynchronizationContext());
        logSip = sip;
        sip.UpdateSettings(settings);
        // Numbers with no contact resolve to "", never null.
        sip.ResolveName = n => contacts.FindName(n) ?? "";

        Text = "FentaNor";
        Font = Theme.Normal;
        BackColor = Theme.Background;
        Icon = Theme.MakeAppIcon(Theme.Accent, 32);
        ClientSize = new Size(380, 700);
        MinimumSize = new Size(360, 560);
        KeyPreview = true;
        // The saved spot is used only when a point 20 px inside it is on a screen's working area.
        // A position left on a removed monitor, or a negative one, opens centred.
        if (settings.WindowX >= 0 && settings.WindowY >= 0
            && Screen.AllScreens.Any(s => s.WorkingArea.Contains(settings.WindowX + 20, settings.WindowY + 20)))
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(settings.WindowX, settings.WindowY);
        }
        else StartPosition = FormStartPosition.CenterScreen;

        // ---- cabeçalho: conta, registro, não perturbe, chat, menu
        var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Theme.Header, Padding = new Padding(0, 11, 6, 11) };
        accountLabel.Location = new Point(12, 9);
        regLabel.Location = new Point(12, 31);
        accountLabel.Cursor = regLabel.Cursor = Cursors.Hand;
        accountLabel.Click += (_, _) => ShowAccountMenu();
        regLabel.Click += (_, _) => ShowAccountMenu();
        chatButton.Visible = false;
        chatButton.Click += (_, _) => OpenChat();
        dndButton.CheckedColor = Theme.Red;
        dndButton.CheckedForeColor = Color.White;
        dndButton.Click += (_, _) => SetDnd(!settings.DoNotDisturb);
        menuButton.Click += (_, _) => menu.Show(menuButton, 0, menuButton.Height);
        // The label moves into the tooltip and the text is cleared, so only the glyph shows.
        foreach (var b in new[] { dndButton, chatButton, menuButton }) { b.Dock = DockStyle.Right; tips.SetToolTip(b, b.Text); b.Text = ""; }
        header.Controls.AddRange(new Control[] { accountLabel, regLabel, dndButton, chatButton, menuButton });

        MenuItem(menu, "Configurações...", OpenSettings);
        MenuItem(menu, "Painel...", () => OpenPanel());
        MenuItem(menu, "Chat", () => OpenChat());
        MenuItem(menu, "Enviar mensagem...", () => SendMessageTo(lastMessageFrom));
        MenuItem(menu, "Ver log", ShowLog);
        MenuItem(menu, "Verificar atualizações", () => CheckUpdates());
        menu.Items.Add(new ToolStripSeparator());
        MenuItem(menu, "Sair", ExitApp);

        // ---- navegação
        var nav = new TableLayoutPanel { Dock = DockStyle.Top, Height = 44, ColumnCount = 3, Padding = new Padding(8, 5, 8, 3), BackColor = Theme.Surface };
        navDial = NavButton(nav, "Teclado", Glyphs.Dialpad, dialPage);
        navHistory = NavButton(nav, "Histórico", Glyphs.History, historyPage);
        navContacts = NavButton(nav, "Contatos", Glyphs.People, contactsPage);

        // ---- página do teclado
        var (numHost, box) = Ui.StyledInput("Número ou usuario@ip");
        numberBox = box;
        numberBox.Font = Theme.Title;
        numberBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Dial(numberBox.Text); } };
        numHost.Dock = DockStyle.Fill;
        var back = Ui.Button("", Glyphs.Backspace, Color.Transparent);
        back.Dock = DockStyle.Right; back.Width = 40;
        tips.SetToolTip(back, "Apagar");
        // [..^1] removes the last character. An empty box is left alone.
        back.Click += (_, _) => { if (numberBox.Text.Length > 0) numberBox.Text = numberBox.Text[..^1]; };
        var numberRow = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(12, 8, 8, 4) };
        numberRow.Controls.Add(numHost);
        numberRow.Controls.Add(back);

        // Focus moves to the call list so digits typed next go out as DTMF.
        answer = CallAction("Atender", Glyphs.Phone, c => { _ = sip.AnswerAsync(c); callList.Focus(); }, Theme.Green, Color.White);
        reject = CallAction("Recusar", Glyphs.HangUp, sip.Reject, Theme.Red, Color.White);
        silence = CallAction("Silenciar", Glyphs.VolumeMute, sip.SilenceRing);
        hangup = CallAction("Desligar", Glyphs.HangUp, c => sip.Hangup(c), Theme.Red, Color.White);
        hold = CallAction("Espera", Glyphs.Pause, c => sip.SetHold(c, !c.OnHold));
        mute = CallAction("Mudo", Glyphs.MicOff, sip.ToggleMute);
        transfer = CallAction("Transferir", Glyphs.Swap, c =>
        {
            // AskNumber returns null if the dialog was cancelled.
            if (AskNumber("Transferir para", "") is { } n) _ = sip.BlindTransferAsync(c, n);
        });
        consult = CallAction("Consultar", Glyphs.Forward, c =>
        {
            // The new consult leg is selected only if StartConsult returned one.
            if (AskNumber("Consultar antes de transferir", "") is { } n && sip.StartConsult(c, n) is { } k) callList.SelectedItem = k;
        });
        // This button is shown only for a consult leg (ConsultOf not null), so the ! holds.
        complete = CallAction("Concluir", Glyphs.Check, c => _ = sip.CompleteAttendedTransferAsync(c.ConsultOf!, c));
        cancelConsult = CallAction("Cancelar", Glyphs.Cancel, sip.CancelConsult);
        conference = CallAction("Conferência", Glyphs.People, _ => sip.Conference());
        split = CallAction("Separar", Glyphs.Contact, sip.SplitConference);
        record = CallAction("Gravar", Glyphs.Record, c => { if (c.IsRecording) sip.StopRecording(c); else sip.StartRecording(c); });
        callList.SelectedIndexChanged += (_, _) => UpdateActions();
        callsPanel.Controls.Add(actions);
        callsPanel.Controls.Add(callList);

        var pad = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(14, 6, 14, 4) };
        for (int i = 0; i < 3; i++) pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        for (int i = 0; i < 4; i++) pad.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
        // Indexed in step with "123456789*0#": "+" belongs to 0, and * and # have no letters.
        string[] letters = { "", "ABC", "DEF", "GHI", "JKL", "MNO", "PQRS", "TUV", "WXYZ", "", "+", "" };
        for (int i = 0; i < 12; i++)
        {
            // Keys fill row by row, e.g. i = 10 ('0') goes to column 1, row 3.
            var key = new DialKey("123456789*0#"[i], letters[i]) { Dock = DockStyle.Fill, Margin = new Padding(5) };
            key.Click += (_, _) => Key(key.Digit);
            // Two quick presses raise Click and then DoubleClick, so both are handled to count
            // each press.
            key.DoubleClick += (_, _) => Key(key.Digit);
            pad.Controls.Add(key, i % 3, i / 3);
        }

        var callRow = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 56, ColumnCount = 3, Padding = new Padding(14, 4, 14, 8) };
        for (int i = 0; i < 3; i++) callRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        voicemail = Ui.Button("Correio", Glyphs.Mail);
        voicemail.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(settings.Account?.VoicemailNumber)) ShowNotice("Informe o número do correio de voz na conta.");
            else Dial(settings.Account!.VoicemailNumber);
        };
        var call = Ui.Primary("Ligar", Glyphs.Phone);
        call.BaseColor = Theme.Green;
        call.Click += (_, _) => Dial(numberBox.Text);
        var message = Ui.Button("Mensagem", Glyphs.Message);
        message.Click += (_, _) => SendMessageTo(numberBox.Text.Trim());
        foreach (var b in new[] { voicemail, call, message }) { b.Dock = DockStyle.Fill; b.Margin = new Padding(4, 0, 4, 0); callRow.Controls.Add(b); }

        var levels = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 74, ColumnCount = 3, RowCount = 2, Padding = new Padding(12, 4, 12, 4), BackColor = Theme.Surface };
        levels.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
        levels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        levels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        var micIcon = Ui.Label(Glyphs.Mic, Theme.Icon(12), Theme.MutedText);
        tips.SetToolTip(micIcon, "Microfone");
        speakerMute.BaseColor = Color.Transparent;
        speakerMute.ForeColor = Theme.MutedText;
        speakerMute.CheckedColor = Theme.AccentLight;
        speakerMute.Glyph = Glyphs.Volume;
        speakerMute.Click += (_, _) => { audio.SpeakerMuted = !audio.SpeakerMuted; speakerMute.Checked = audio.SpeakerMuted; speakerMute.Glyph = audio.SpeakerMuted ? Glyphs.VolumeMute : Glyphs.Volume; };
        tips.SetToolTip(speakerMute, speakerMute.Text);
        speakerMute.Text = "";
        speakerMute.Size = new Size(30, 30);
        var micVol = Volume(settings.MicVolume, v => { settings.MicVolume = v; audio.MicGain = v / 100f; });
        var spkVol = Volume(settings.SpeakerVolume, v => { settings.SpeakerVolume = v; audio.SpeakerGain = v / 100f; });
        tips.SetToolTip(micVol, "Volume do microfone");
        tips.SetToolTip(spkVol, "Volume do alto-falante");
        foreach (var c in new Control[] { micIcon, micBar, micVol, speakerMute, speakerBar, spkVol }) c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // The icon and the mute button keep their size. The others stretch across their column.
        micIcon.Anchor = speakerMute.Anchor = AnchorStyles.Left;
        levels.Controls.AddRange(new Control[] { micIcon, micBar, micVol, speakerMute, speakerBar, spkVol });
        audio.MicLevel += v => micLevel = v;
        audio.SpeakerLevel += v => speakerLevel = v;

        dialPage.Controls.AddRange(new Control[] { pad, callRow, levels, callsPanel, numberRow });
        // The Fill pad must be in front so the Top and Bottom rows dock first and the pad takes
        // what is left.
        pad.BringToFront();

        // ---- página do histórico
        Ui.StyleList(historyList);
        historyList.Columns.Add("", 26);
        historyList.Columns.Add("Nome / número", 115);
        historyList.Columns.Add("Quando", 160);
        historyList.Columns.Add("Duração", 55);
        historyList.OwnerDraw = true;
        // Only column 0 is custom drawn, in DrawHistoryGlyph. The rest fall back to default
        // drawing there.
        historyList.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        historyList.DrawItem += (_, e) => e.DrawDefault = false;
        historyList.DrawSubItem += DrawHistoryGlyph;
        historyList.DoubleClick += (_, _) => { if (SelectedRecord is { } r) Dial(r.Number); };
        var historyBar = Toolbar(historyPage,
            ("Ligar", Glyphs.Phone, () => { if (SelectedRecord is { } r) Dial(r.Number); }),
            ("Adicionar", Glyphs.Add, () => { if (SelectedRecord is { } r) AddContact(r.Number); }),
            ("Excluir", Glyphs.Delete, () => { if (SelectedRecord is { } r) { history.Items.Remove(r); history.Save(); } }),
            ("Limpar", Glyphs.Cancel, () =>
            {
                if (history.Items.Count > 0 && MessageBox.Show(this, "Apagar todo o histórico de chamadas?", "Histórico", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                { history.Items.Clear(); history.Save(); }
            }));
        historyPage.Controls.Add(historyList);
        historyPage.Controls.Add(historyBar);
        history.Changed += FillHistory;

        // ---- página dos contatos
        Ui.StyleList(contactList);
        contactList.Columns.Add("Nome", 130);
        contactList.Columns.Add("Número", 130);
        contactList.Columns.Add("Observação", 90);
        contactList.DoubleClick += (_, _) => { if (SelectedContact is { } c) Dial(c.Number); };
        var (searchHost, sbox) = Ui.StyledInput("Pesquisar contatos");
        search = sbox;
        search.TextChanged += (_, _) => FillContacts();
        searchHost.Dock = DockStyle.Fill;
        var searchRow = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 8, 10, 4) };
        searchRow.Controls.Add(searchHost);
        var contactBar = Toolbar(contactsPage,
            ("Ligar", Glyphs.Phone, () => { if (SelectedContact is { } c) Dial(c.Number); }),
            ("Mensagem", Glyphs.Message, () => { if (SelectedContact is { } c) SendMessageTo(c.Number); }),
            ("Adicionar", Glyphs.Add, () => AddContact("")),
            ("Editar", Glyphs.Edit, EditContact),
            ("Excluir", Glyphs.Delete, DeleteContact),
            ("Importar", Glyphs.Import, () =>
            {
                using var dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv|Todos|*.*", Title = "Importar contatos" };
                if (dlg.ShowDialog(this) == DialogResult.OK) ImportContacts(dlg.FileName);
            }),
            ("Exportar", Glyphs.Export, () =>
            {
                using var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "contatos.csv", Title = "Exportar contatos" };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                contacts.ExportCsv(dlg.FileName);
                ShowNotice(contacts.Items.Count + " contato(s) exportado(s).");
            }));
        contactsPage.Controls.Add(contactList);
        contactsPage.Controls.Add(contactBar);
        contactsPage.Controls.Add(searchRow);
        contacts.Changed += FillContacts;

        notice.Click += (_, _) => notice.Visible = false;
        noticeTimer.Tick += (_, _) => { noticeTimer.Stop(); notice.Visible = false; };
        // Docking works from the last control in the list, so header sits above nav, teamHost and
        // notice take their edges, and the pages fill the rest.
        Controls.AddRange(new Control[] { dialPage, historyPage, contactsPage, teamHost, notice, nav, header });
        ShowPage(dialPage);

        // ---- motor SIP
        sip.RegistrationChanged += UpdateHeader;
        sip.CallsChanged += RefreshCalls;
        sip.IncomingCall += OnIncoming;
        // Every call that ends is added to history.
        sip.CallEnded += (_, r) => history.Add(r);
        sip.Notice += ShowNotice;
        sip.VoicemailChanged += () => { voicemail.Badge = sip.VoicemailNew; voicemail.Invalidate(); };
        sip.MessageReceived += (from, body) =>
        {
            lastMessageFrom = from;
            string who = contacts.FindName(from) ?? from;
            ShowNotice("Mensagem de " + who + ": " + body, 20000);
            tray.ShowBalloonTip(8000, "Mensagem de " + who, body, ToolTipIcon.Info);
        };

        // ---- bandeja
        tray.ContextMenuStrip = new ContextMenuStrip();
        MenuItem(tray.ContextMenuStrip, "Abrir", ShowWindow);
        MenuItem(tray.ContextMenuStrip, "Não perturbe", () => SetDnd(!settings.DoNotDisturb));
        MenuItem(tray.ContextMenuStrip, "Sair", ExitApp);
        tray.DoubleClick += (_, _) => ShowWindow();
        tray.BalloonTipClicked += (_, _) => ShowWindow();
        tray.Visible = true;

        // ---- teclado físico: fora da caixa do número, os dígitos são teclas do teclado (DTMF na chamada)
        KeyPress += (_, e) =>
        {
            // Digits typed into numberBox, or while another page is showing, are left to normal
            // handling.
            if ("0123456789*#".IndexOf(e.KeyChar) < 0 || !dialPage.Visible || numberBox.Focused) return;
            Key(e.KeyChar);
            e.Handled = true;
        };

        tick.Tick += (_, _) => OnTick();
        tick.Start();
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        FormClosing += OnClosing;
        // Runs on Shown so the install offer and the update dialogs have a visible owner.
        Shown += (_, _) => InitUpdates();

        FillHistory();
        FillContacts();
        ApplySettings();
        CheckSchedule();
        _ = RestartSipAsync();

        // The part hooks run after SIP has started. A hook with no body is removed by the
        // compiler.
        InitPanel();
        InitChat();
        InitNotices();
    }

    // =================================================================== contrato das partes
    public void SaveSettings()
    {
        Storage.Save("settings.json", settings);
        // Saving also sends the settings to the engine, so every setting change reaches it.
        sip.UpdateSettings(settings);
    }

    public Task RestartSipAsync() => sip.StartAsync(settings);

    public void Dial(string number)
    {
        number = (number ?? "").Trim();
        // null, empty or spaces-only numbers are ignored.
        if (number.Length == 0) return;
        ShowPage(dialPage);
        ShowWindow();
        // If no call was placed, the number stays in the box.
        if (sip.Dial(number) is not { } call) return;
        callList.SelectedItem = call;
        numberBox.Clear();
        callList.Focus();   // os dígitos digitados a seguir vão como DTMF
    }

    public void ShowNotice(string text) => ShowNotice(text, 8000);

    void ShowNotice(string text, int ms)
    {
        notice.Text = text;
        notice.Visible = true;
        noticeTimer.Stop();
        noticeTimer.Interval = ms;
        // Stopping before setting Interval restarts the countdown, so a new notice gets its full
        // time.
        noticeTimer.Start();
    }

    /// <summary>Linha de log do NoticePopupForm quando a imagem de um aviso falha.</summary>
    public static void NoticeImgLog(string what, string url, Exception ex) =>
        logSip?.Log("Aviso: imagem " + what + " (" + url + "): " + ex.Message);

    /// <summary>Link tel:/callto:/sip: recebido de outra instância (vazio: só mostra a janela).</summary>
    public void OpenLink(string link)
    {
        ShowWindow();
        if (link.Length > 0) Dial(link);
    }

    // =================================================================== cabeçalho, conta, DND
    void UpdateHeader()
    {
        accountLabel.Text = (settings.Account?.Title ?? "Conta local (IP direto)") + "  ▾";
        regLabel.Text = settings.DoNotDisturb ? "Não perturbe · " + sip.RegText : sip.RegText;
        regLabel.ForeColor = sip.RegState switch
        {
            RegState.Online or RegState.Local => Color.FromArgb(170, 240, 190),
            RegState.Error => Color.FromArgb(255, 180, 180),
            _ => Theme.HeaderText
        };
        dndButton.Checked = settings.DoNotDisturb;
        var color = settings.DoNotDisturb ? Theme.Red : sip.RegState is RegState.Online or RegState.Local ? Theme.Green
            : sip.RegState == RegState.Error ? Theme.Orange : Theme.MutedText;
        // Colours map to one of a few fixed states, so the cache stays small.
        if (!trayIcons.TryGetValue(color, out var icon)) trayIcons[color] = icon = Theme.MakeAppIcon(color, 32);
        tray.Icon = icon;
        // This keeps the tooltip well under NotifyIcon's length limit; longer text makes setting
        // Text throw.
        tray.Text = "FentaNor — " + (sip.RegText.Length > 50 ? sip.RegText[..50] : sip.RegText);
    }

    void SetDnd(bool on)
    {
        settings.DoNotDisturb = on;
        // A manual change clears the reason, so the automatic rules will not undo it.
        settings.AutoDndReason = DndAutoReason.None;
        SaveSettings();
        UpdateHeader();
    }

    /// <summary>Não perturbe automático: liga pelo motivo dado e desliga só se foi ele quem ligou.</summary>
    void AutoDnd(DndAutoReason reason, bool on)
    {
        // It only turns DND on when DND is off. It only turns DND off when the same reason turned
        // it on, so a manual or other-reason DND stays.
        if (on && !settings.DoNotDisturb) { settings.DoNotDisturb = true; settings.AutoDndReason = reason; }
        else if (!on && settings.DoNotDisturb && settings.AutoDndReason == reason) { settings.DoNotDisturb = false; settings.AutoDndReason = DndAutoReason.None; }
        else return;
        SaveSettings();
        UpdateHeader();
    }

    /// <summary>Expediente (WorkStart..WorkEnd): fora dele liga o não perturbe; só age quando muda.</summary>
    void CheckSchedule()
    {
        // An unparsable time, or start equal to end, turns the schedule off.
        if (!TimeSpan.TryParse(settings.WorkStart, out var start) || !TimeSpan.TryParse(settings.WorkEnd, out var end) || start == end) return;
        var now = DateTime.Now.TimeOfDay;
        // A window that crosses midnight, e.g. 22:00 to 06:00, counts 12:00 as outside and 23:00
        // as inside.
        bool outside = start < end ? now < start || now >= end : now < start && now >= end;
        // outOfHours starts null, so the first check always applies its result.
        if (outside == outOfHours) return;
        outOfHours = outside;
        AutoDnd(DndAutoReason.Schedule, outside);
    }

    void OnSessionSwitch(object? s, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionUnlock)
            BeginInvoke(new Action(() => AutoDnd(DndAutoReason.Lock, e.Reason == SessionSwitchReason.SessionLock)));
    }

    void OnPowerModeChanged(object? s, PowerModeChangedEventArgs e)
    {
        if (e.Mode is PowerModes.Suspend or PowerModes.Resume)
            BeginInvoke(new Action(() => AutoDnd(DndAutoReason.Sleep, e.Mode == PowerModes.Suspend)));
    }

    void ShowAccountMenu()
    {
        accountMenu.Items.Clear();
        var active = settings.Account;
        for (int i = 0; i < settings.Accounts.Count; i++)
        {
            // k copies i, so each item keeps its own index.
            int k = i;
            var it = MenuItem(accountMenu, settings.Accounts[i].Title, () => { settings.ActiveAccount = k; SaveSettings(); UpdateHeader(); _ = RestartSipAsync(); });
            it.Checked = settings.Accounts[i] == active;
        }
        if (settings.Accounts.Count > 0) accountMenu.Items.Add(new ToolStripSeparator());
        MenuItem(accountMenu, "Adicionar conta...", () => EditAccount(null));
        if (active != null) MenuItem(accountMenu, "Editar ou remover conta...", () => EditAccount(active));
        accountMenu.Show(accountLabel, 0, accountLabel.Height + 4);
    }

    void EditAccount(AccountConfig? existing)
    {
        using var f = new AccountForm(existing);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // existing is null when adding, so i is -1. After a delete, the first account becomes
        // active.
        int i = existing == null ? -1 : settings.Accounts.IndexOf(existing);
        if (f.DeleteRequested) { settings.Accounts.RemoveAt(i); settings.ActiveAccount = 0; }
        else if (i >= 0) settings.Accounts[i] = f.Result;
        else { settings.Accounts.Add(f.Result); settings.ActiveAccount = settings.Accounts.Count - 1; }
        SaveSettings();
        UpdateHeader();
        _ = RestartSipAsync();
    }

    // =================================================================== configurações
    void OpenSettings()
    {
        using var f = new SettingsForm(settings, teamHost.Visible);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The old settings are kept to compare against the new ones.
        var old = settings;
        settings = f.Result;
        // Toggling DND in the dialog counts as manual.
        if (settings.DoNotDisturb != old.DoNotDisturb) settings.AutoDndReason = DndAutoReason.None;
        SaveSettings();
        ApplySettings();
        audio.Restart();
        // Only port and log changes restart the engine. Other settings are applied in place.
        if (settings.SipPort != old.SipPort || settings.RtpPortStart != old.RtpPortStart || settings.RtpPortEnd != old.RtpPortEnd || settings.EnableLog != old.EnableLog)
            _ = RestartSipAsync();
    }

    void ApplySettings()
    {
        audio.MicDevice = AudioEngine.FindDevice(AudioEngine.InputDevices(), settings.MicDevice);
        audio.SpeakerDevice = AudioEngine.FindDevice(AudioEngine.OutputDevices(), settings.SpeakerDevice);
        audio.MicGain = settings.MicVolume / 100f;
        audio.SpeakerGain = settings.SpeakerVolume / 100f;
        TopMost = settings.AlwaysOnTop;
        ApplyRegistry();
        UpdateHeader();
    }

    /// <summary>Iniciar com o Windows (chave Run) e links tel:/callto: no registro do usuário.</summary>
    void ApplyRegistry()
    {
        try
        {
            string exe = Environment.ProcessPath ?? Application.ExecutablePath;
            using (var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                if (settings.RunAtStartup) run.SetValue("FentaNor", "\"" + exe + "\"");
                else run.DeleteValue("FentaNor", false);
            foreach (var scheme in new[] { "tel", "callto" })
            {
                string key = @"Software\Classes\" + scheme;
                if (settings.HandleTelLinks)
                {
                    using var k = Registry.CurrentUser.CreateSubKey(key);
                    k.SetValue("", "URL:" + scheme);
                    // An empty "URL Protocol" value marks the key as a URL scheme. "%1" passes the
                    // whole link to the exe.
                    k.SetValue("URL Protocol", "");
                    using var cmd = k.CreateSubKey(@"shell\open\command");
                    cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
                else
                {
                    // só remove se a associação for nossa
                    using var cmd = Registry.CurrentUser.OpenSubKey(key + @"\shell\open\command");
                    // Only removed when the open command mentions this exe (any case), so another
                    // program's handler is kept.
                    if ((cmd?.GetValue("") as string)?.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The open key is closed before its tree is deleted.
                        cmd!.Close();
                        Registry.CurrentUser.DeleteSubKeyTree(key, false);
                    }
                }
            }
        }
        catch (Exception ex) { sip.Log("Registro do Windows: " + ex.Message); }
    }

    void ShowLog()
    {
        // The whole log file is read into memory.
        var text = File.Exists(Storage.LogFile) ? File.ReadAllText(Storage.LogFile)
            : settings.EnableLog ? "O arquivo de log ainda não existe." : "O log está desligado (Configurações › Avançado).";
        var f = new Form { Text = "Log — " + Storage.LogFile, Size = new Size(760, 520), StartPosition = FormStartPosition.CenterParent, Icon = Icon };
        var tb = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9f), Text = text };
        f.Controls.Add(tb);
        f.Shown += (_, _) => { tb.SelectionStart = tb.TextLength; tb.ScrollToCaret(); };
        f.Show(this);
    }

    // =================================================================== chamadas
    SipCall? Selected => callList.SelectedItem as SipCall;

    void Key(char digit)
    {
        // During a connected call, keys send DTMF and leave the number box alone.
        if (Selected is { } c && c.State == CallState.Connected) { sip.SendDtmf(c, digit); return; }
        if (settings.LocalDtmfTones) audio.PlayDtmf(digit);
        numberBox.AppendText(digit.ToString());
    }

    void RefreshCalls()
    {
        var sel = Selected;
        var calls = sip.Calls;
        // altura antes dos itens e rolagem no topo: o ListBox do Mono invalida pelo TopIndex antigo
        callList.Height = Math.Min(3, calls.Count) * callList.ItemHeight;
        if (callList.Items.Count > 0) callList.TopIndex = 0;
        callList.Items.Clear();
        foreach (var c in calls) callList.Items.Add(c);
        // The previous selection is kept if it still exists. Otherwise the ringing call is picked,
        // or else the newest call.
        callList.SelectedItem = sel != null && calls.Contains(sel) ? sel
            : calls.FirstOrDefault(c => c.State == CallState.Incoming) ?? calls.LastOrDefault();
        UpdateActions();
    }

    void UpdateActions()
    {
        var c = Selected;
        var calls = sip.Calls;
        bool inc = c?.State == CallState.Incoming, con = c?.State == CallState.Connected, cons = c?.ConsultOf != null;
        answer.Visible = reject.Visible = inc;
        silence.Visible = inc && !c!.RingSilenced;
        hangup.Visible = c != null && !inc;
        hold.Visible = mute.Visible = record.Visible = con;
        transfer.Visible = consult.Visible = con && !cons;
        complete.Visible = con && cons;
        cancelConsult.Visible = cons;
        // Conference needs at least two connected calls, with the selected one not already in a
        // conference.
        conference.Visible = calls.Count(x => x.State == CallState.Connected) >= 2 && c?.InConference != true;
        split.Visible = c?.InConference == true;
        hold.Checked = c?.OnHold == true;
        hold.Text = hold.Checked ? "Retomar" : "Espera";
        hold.Glyph = hold.Checked ? Glyphs.Play : Glyphs.Pause;
        mute.Checked = c?.Muted == true;
        record.Checked = c?.IsRecording == true;
        callsPanel.Visible = calls.Count > 0;
        // Height of the wrapped action buttons at the page's width. Hidden buttons take no space.
        actions.Height = actions.GetPreferredSize(new Size(dialPage.Width, 0)).Height;
        callsPanel.Height = callList.Height + actions.Height;
    }

    FlatButton CallAction(string text, string glyph, Action<SipCall> run, Color? back = null, Color? fore = null)
    {
        var b = Ui.Button(text, glyph, back, fore);
        b.Size = new Size(112, 32);
        b.Margin = new Padding(3);
        // UpdateActions runs after every click, even with nothing selected, because the action may
        // change hold, mute or the call list.
        b.Click += (_, _) => { if (Selected is { } c) run(c); UpdateActions(); };
        actions.Controls.Add(b);
        return b;
    }

    void OnIncoming(SipCall call)
    {
        if (settings.BringToFrontOnIncoming) { ShowPage(dialPage); ShowWindow(); }
        // The number is added in brackets only when the name is not just the number.
        tray.ShowBalloonTip(6000, "Chamada recebida", call.Display + (call.Name.Length > 0 && call.Name != call.Number ? " (" + call.Number + ")" : ""), ToolTipIcon.Info);
        RefreshCalls();
        callList.SelectedItem = call;
    }

    string? AskNumber(string title, string initial)
    {
        using var f = new NumberDialog(title, contacts, initial, false);
        return f.ShowDialog(this) == DialogResult.OK ? f.Number : null;
    }

    void SendMessageTo(string number)
    {
        using var f = new NumberDialog("Enviar mensagem", contacts, number, true);
        if (f.ShowDialog(this) == DialogResult.OK && sip.SendMessage(f.Number, f.Message))
            ShowNotice("Mensagem enviada para " + f.Number + ".");
    }

    void OnTick()
    {
        if (callList.Items.Count == 0) micLevel = speakerLevel = 0;   // sem chamada o motor para de medir
        micBar.Level = micLevel;
        speakerBar.Level = speakerLevel;
        // Every 5 ticks (5 × 200 ms = 1 s) the list is redrawn so call times move.
        if (++ticks % 5 == 0 && callList.Items.Count > 0) callList.Invalidate();   // duração das chamadas
        // Every 150 ticks (150 × 200 ms = 30 s) the schedule is checked.
        if (ticks % 150 == 0) CheckSchedule();
    }

    // =================================================================== páginas
    FlatButton NavButton(TableLayoutPanel nav, string text, string glyph, Panel page)
    {
        nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
        var b = Ui.Button(text, glyph, Color.Transparent);
        b.Dock = DockStyle.Fill;
        b.Margin = new Padding(3, 0, 3, 0);
        b.Tag = page;
        b.Click += (_, _) => ShowPage(page);
        nav.Controls.Add(b);
        return b;
    }

    void ShowPage(Panel page)
    {
        foreach (var p in new[] { dialPage, historyPage, contactsPage }) p.Visible = p == page;
        // Tag holds the button's page, so this marks the button for the page shown.
        foreach (var b in new[] { navDial, navHistory, navContacts }) b.Checked = b.Tag == page;
    }

    FlowLayoutPanel Toolbar(Panel page, params (string text, string glyph, Action run)[] items)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 4, 6, 4), BackColor = Theme.Background };
        foreach (var (text, glyph, run) in items)
        {
            var b = Ui.Button(text, glyph);
            // Text width plus 36 px leaves room for the glyph and padding.
            b.Size = new Size(TextRenderer.MeasureText(text, Theme.Normal).Width + 36, 30);
            b.Margin = new Padding(3);
            b.Click += (_, _) => run();
            bar.Controls.Add(b);
        }
        return bar;
    }

    static ToolStripMenuItem MenuItem(ContextMenuStrip m, string text, Action run)
    {
        var it = new ToolStripMenuItem(text);
        it.Click += (_, _) => run();
        m.Items.Add(it);
        return it;
    }

    static FlatButton HeadButton(string glyph, string text) => new()
    {
        Glyph = glyph, Text = text, GlyphSize = 14, BaseColor = Theme.Header, ForeColor = Theme.HeaderText, Size = new Size(38, 36)
    };

    TrackBar Volume(int value, Action<int> set)
    {
        // Clamped so a saved value outside 0..100 does not make TrackBar throw.
        var t = new TrackBar { Minimum = 0, Maximum = 100, Value = Math.Clamp(value, 0, 100), TickStyle = TickStyle.None, AutoSize = false, Height = 30 };
        // Every step of the slider writes the settings file.
        t.ValueChanged += (_, _) => { set(t.Value); SaveSettings(); };
        return t;
    }

    // ---- histórico
    CallRecord? SelectedRecord => historyList.SelectedItems.Count > 0 ? historyList.SelectedItems[0].Tag as CallRecord : null;

    static string KindText(CallKind k) => k switch
    {
        CallKind.Outgoing => "Efetuada",
        CallKind.Incoming => "Recebida",
        CallKind.Missed => "Perdida",
        CallKind.NotAnsweredHere => "Atendida em outro ramal",
        CallKind.Rejected => "Recusada",
        CallKind.DndRejected => "Não perturbe",
        CallKind.OutOfSchedule => "Fora da escala",
        _ => k.ToString()
    };

    void FillHistory()
    {
        historyList.BeginUpdate();
        historyList.Items.Clear();
        foreach (var r in history.Items)   // a mais nova primeiro
        {
            string who = string.IsNullOrEmpty(r.Name) || r.Name == r.Number ? r.Number : r.Name + " (" + r.Number + ")";
            var it = new ListViewItem(new[] { "", who, KindText(r.Kind) + " · " + r.Time.ToString("dd/MM HH:mm"),
                r.DurationSeconds > 0 ? SipCall.FormatDuration(TimeSpan.FromSeconds(r.DurationSeconds)) : "" }) { Tag = r };
            // Missed, rejected and out-of-schedule rows get red text.
            if (r.Kind is CallKind.Missed or CallKind.Rejected or CallKind.DndRejected or CallKind.OutOfSchedule) it.ForeColor = Theme.Red;
            historyList.Items.Add(it);
        }
        historyList.EndUpdate();
    }

    void DrawHistoryGlyph(object? s, DrawListViewSubItemEventArgs e)
    {
        // Only column 0 with a CallRecord gets the glyph. Other cells draw as normal.
        if (e.ColumnIndex > 0 || e.Item.Tag is not CallRecord r) { e.DrawDefault = true; return; }
        e.DrawBackground();
        if (e.Item.Selected) using (var b = new SolidBrush(Theme.AccentLight)) e.Graphics.FillRectangle(b, e.Bounds);
        // perdida em vermelho, recusada (também por não perturbe/escala) em laranja
        var color = r.Kind switch
        {
            CallKind.Missed or CallKind.NotAnsweredHere => Theme.Red,
            CallKind.Rejected or CallKind.DndRejected or CallKind.OutOfSchedule => Theme.Orange,
            _ => Theme.Green
        };
        using var font = Theme.Icon(10);
        TextRenderer.DrawText(e.Graphics, r.Kind == CallKind.Outgoing ? Glyphs.Outgoing : Glyphs.Incoming, font, e.Bounds, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    // ---- contatos
    Contact? SelectedContact => contactList.SelectedItems.Count > 0 ? contactList.SelectedItems[0].Tag as Contact : null;

    void FillContacts()
    {
        string q = search.Text.Trim();
        contactList.BeginUpdate();
        contactList.Items.Clear();
        foreach (var c in contacts.All.Concat(contacts.DepartmentEntries))
        {
            // Names match case-insensitively by the current culture, numbers by ordinal. An empty
            // search shows everything.
            if (q.Length > 0 && c.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0 && c.Number.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Shared entries show the company, or "Empresa", where the note would go.
            var it = new ListViewItem(new[] { c.Name, c.Number, c.Shared ? (c.Company.Length > 0 ? c.Company : "Empresa") : c.Note }) { Tag = c };
            if (c.Shared) it.ForeColor = Theme.MutedText;
            contactList.Items.Add(it);
        }
        contactList.EndUpdate();
    }

    void AddContact(string number)
    {
        using var f = new ContactForm(null, number);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        contacts.Items.Add(f.Result);
        contacts.Save();
    }

    void EditContact()
    {
        if (SelectedContact is not { } c) return;
        if (c.Shared) { ShowNotice("Contatos da empresa e departamentos não podem ser alterados."); return; }
        using var f = new ContactForm(c);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // Fields are copied into the same instance, so anything holding this contact sees the
        // change.
        c.Name = f.Result.Name;
        c.Number = f.Result.Number;
        c.Note = f.Result.Note;
        contacts.Save();
    }

    void DeleteContact()
    {
        if (SelectedContact is not { } c) return;
        if (c.Shared) { ShowNotice("Contatos da empresa e departamentos não podem ser alterados."); return; }
        if (MessageBox.Show(this, "Excluir o contato " + c.Name + "?", "Contatos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        contacts.Items.Remove(c);
        contacts.Save();
    }

    internal void ImportContacts(string file)
    {
        try { ShowNotice(contacts.ImportCsv(file) + " contato(s) importado(s)."); }
        catch (Exception ex) { ShowNotice("Não foi possível importar: " + ex.Message); }
    }

    // =================================================================== janela e bandeja
    void ShowWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Setting TopMost on and back to the saved value brings the window to the front without
        // leaving it on top.
        TopMost = true;   // traz para a frente mesmo atrás de outras janelas
        TopMost = settings.AlwaysOnTop;
        Activate();
    }

    void ExitApp()
    {
        exiting = true;
        Close();
    }

    void OnClosing(object? s, FormClosingEventArgs e)
    {
        // Only a close by the user, when set to minimise to tray, just hides. ExitApp and shutdown
        // go on to clean up.
        if (!exiting && e.CloseReason == CloseReason.UserClosing && settings.MinimizeToTrayOnClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // Position is saved only in Normal state; bounds saved while minimised or maximised would
        // restore wrong.
        if (WindowState == FormWindowState.Normal) { settings.WindowX = Left; settings.WindowY = Top; }
        // Errors are swallowed so the rest of the cleanup still runs.
        try { SaveSettings(); } catch { }
        tick.Stop();
        // SystemEvents is static and holds its handlers, so they are removed here.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        sip.Dispose();
        audio.Dispose();
        tray.Visible = false;
        tray.Dispose();
    }
}

/// <summary>Pede um número (ou contato) e, para mensagens, o texto.</summary>
internal sealed class NumberDialog : DialogBase
{
    private readonly ComboBox number;
    private readonly TextBox? text;

    public NumberDialog(string title, ContactBook contacts, string initial, bool message) : base(title, 420, false)
    {
        number = Field("Número ou contato", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, BackColor = Theme.Surface, Font = Theme.Normal });
        foreach (var c in contacts.All.Concat(contacts.DepartmentEntries)) number.Items.Add(c.Name + " <" + c.Number + ">");
        number.Text = initial;
        // Enter accepts only when the input is valid.
        number.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && ValidateAndSave()) DialogResult = DialogResult.OK; };
        if (message)
        {
            var raw = Text_();
            raw.Multiline = true;
            text = Field("Mensagem", raw);
        }
        OkButton.Text = message ? "Enviar" : "OK";
        FinishLayout();
    }

    /// <summary>"Nome &lt;número&gt;" dá o número; texto livre vale como está.</summary>
    public string Number
    {
        get
        {
            var t = number.Text.Trim();
            int open = t.LastIndexOf('<');
            // "Ana <201>" gives "201". LastIndexOf takes the last '<', so a '<' in the name does
            // not break it. Text with no brackets is used as is.
            return open >= 0 && t.EndsWith(">") ? t[(open + 1)..^1].Trim() : t;
        }
    }

    public string Message => text?.Text.Trim() ?? "";

    /// <summary>
    /// In message mode, the text must also be non-empty.
    /// </summary>
    protected override bool ValidateAndSave() => Number.Length > 0 && (text == null || Message.Length > 0);
}
