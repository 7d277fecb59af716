/*
 * Builds a modal settings dialog with four tab pages whose controls are filled from a cloned
 * AppSettings, and copies the control values back into that clone only when OK is pressed. The
 * constructor lays out each page with small helpers (Page, Field, Full, Section, Hint, Row, Flow)
 * that append rows to a two-column table, raising RowCount each time. Save reads every control
 * into Result. Cancel and the title-bar close skip Save, so Result keeps the cloned values. Device
 * combos put "Padrão" at index 0, which Save stores as an empty string and the ringtone test
 * passes as device index -1.
 */
using System.Windows.Forms;

using System.Diagnostics;
using FentaNor.Audio;
using FentaNor.Core;

namespace FentaNor.UI;

/// <summary>Settings dialog: Áudio, Chamadas, Avançado, Geral.</summary>
internal sealed class SettingsForm : Form
{
    private readonly ToolTip tips = new();
    private readonly TabControl tabs = Ui.Tabs();

    // Áudio
    private readonly ComboBox mic, speaker, ringDev;
    private readonly TrackBar ringVol;
    private readonly TextBox ringFile;
    /// <summary>
    /// Plays the ringtone preview for the test button and is disposed when the form closes.
    /// </summary>
    private readonly RingPlayer testRing = new();
    private readonly CheckBox localDtmf;

    /// <summary>
    /// Wraps a codec name so the list shows CallAudio's description through ToString, while Save
    /// can still read back the raw Name.
    /// </summary>
    private sealed record CodecItem(string Name)
    {
        public override string ToString() => CallAudio.CodecDescription(Name);
    }
    /// <summary>
    /// The item order is the preference order, and the checked state decides which codecs Save
    /// keeps.
    /// </summary>
    private readonly CheckedListBox codecs;

    // Chamadas
    private readonly CheckBox autoAnswer, dnd, deny, single;
    private readonly NumericUpDown autoAnswerDelay;
    private readonly ComboBox forwardMode;
    private readonly TextBox forwardNumber;
    private readonly NumericUpDown forwardSeconds;

    // Avançado
    private readonly CheckBox autoRec;
    private readonly TextBox recFolder;
    private readonly NumericUpDown sipPort, rtpStart, rtpEnd;
    private readonly CheckBox enableLog;

    // Geral
    private readonly CheckBox startup, tray, front, topmost, telLinks;
    private readonly CheckBox chatGeneral, chatDepartment, chatDirect, chatSound, teamStatus;
    /// <summary>
    /// When false, the team-status checkbox is created but never added to a page, and Save leaves
    /// NotifyTeamStatus unchanged.
    /// </summary>
    private readonly bool canSeeTeam;

    /// <summary>
    /// The edited settings that the caller reads back; Save fills it only when OK is clicked.
    /// </summary>
    public AppSettings Result { get; }

    public SettingsForm(AppSettings current, bool canSeeTeam)
    {
        // The controls are initialised from this clone, and Save writes into it rather than into
        // current.
        Result = current.Clone();
        this.canSeeTeam = canSeeTeam;
        AppSettings s = Result;
        Text = "Configurações";
        Font = Theme.Normal;
        BackColor = Theme.Background;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 600);
        Icon = Theme.MakeAppIcon(Theme.Accent, 32);

        // Áudio
        var t = Page("Áudio");
        // Index 0 is "Padrão", so a real device at combo index k is engine device k-1. That shift
        // is why the test button passes SelectedIndex - 1 and why Save maps index 0 to an empty
        // string.
        var ins = new[] { "Padrão" }.Concat(AudioEngine.InputDevices()).ToList();
        var outs = new[] { "Padrão" }.Concat(AudioEngine.OutputDevices()).ToList();
        // Combo selects the saved device name only if it is still listed; an empty or vanished
        // name falls back to "Padrão".
        mic = Field(t, "Microfone", Combo(ins, s.MicDevice, "Padrão"));
        speaker = Field(t, "Alto-falante", Combo(outs, s.SpeakerDevice, "Padrão"));
        ringDev = Field(t, "Toque em", Combo(outs, s.RingDevice, "Padrão"));
        // The clamp stops an out-of-range stored volume from throwing on TrackBar.Value; for
        // example, 150 becomes 100.
        ringVol = Field(t, "Volume do toque", new TrackBar { Minimum = 0, Maximum = 100, TickFrequency = 10, Value = Math.Clamp(s.RingVolume, 0, 100), AutoSize = false, Height = 30 });
        ringFile = new TextBox { Text = s.RingtoneFile };
        Field(t, "Arquivo de toque", Row(ringFile, SmallButton("...", BrowseRingtone)));
        // Toggles the preview, so a second click stops playback; with "Padrão" selected, the
        // device index passed is -1.
        Field(t, "", Flow(SmallButton("Testar toque", () =>
        {
            if (testRing.IsPlaying) testRing.Stop();
            else testRing.Start(ringDev.SelectedIndex - 1, ringFile.Text.Trim(), ringVol.Value);
        }), SmallButton("Toque padrão", ClearRingtone)));
        localDtmf = Check("Tocar o som das teclas (DTMF) no alto-falante", s.LocalDtmfTones);
        Full(t, localDtmf);
        Section(t, "Codecs (na ordem de preferência)");
        codecs = new CheckedListBox { CheckOnClick = true, Height = 110, BorderStyle = BorderStyle.FixedSingle };
        var avail = CallAudio.AvailableCodecs();
        // The list is built in two passes. First come the saved codecs in their saved order,
        // checked, skipping any no longer available. Then come the remaining available codecs,
        // unchecked. For example, saved [PCMU, G729] with available [PCMA, PCMU] gives PCMU
        // checked, then PCMA unchecked.
        foreach (var n in s.Codecs.Where(avail.Contains)) codecs.Items.Add(new CodecItem(n), true);
        foreach (var n in avail.Where(n => !s.Codecs.Contains(n))) codecs.Items.Add(new CodecItem(n), false);
        Full(t, codecs);
        Field(t, "Prioridade", Flow(SmallButton("▲", MoveCodecUp), SmallButton("▼", MoveCodecDown)));

        // Chamadas
        t = Page("Chamadas");
        autoAnswer = Check("Atender automaticamente", s.AutoAnswer);
        Full(t, autoAnswer);
        autoAnswerDelay = Field(t, "Atender após (s)", Number(s.AutoAnswerDelay, 0, 60));
        dnd = Check("Não perturbe (recusa as chamadas recebidas)", s.DoNotDisturb);
        deny = Check("Bloquear todas as chamadas recebidas", s.DenyIncoming);
        single = Check("Apenas uma chamada por vez", s.SingleCallMode);
        Full(t, dnd); Full(t, deny); Full(t, single);
        Section(t, "Encaminhamento");
        // Stored values run parallel to the displayed labels and are kept on Tag so Save can map
        // SelectedIndex back. An unknown stored mode gives IndexOf -1, which the Math.Max turns
        // into 0, "Desligado".
        string[] modes = { "Desligado", "Sempre", "Ocupado", "SemResposta" };
        // Passing null makes Combo pick the fallback; the real selection is set two lines below.
        forwardMode = Field(t, "Encaminhar", Combo(new[] { "Desligado", "Sempre", "Quando ocupado", "Quando não atender" }, null, "Desligado"));
        forwardMode.Tag = modes;
        forwardMode.SelectedIndex = Math.Max(0, Array.IndexOf(modes, s.ForwardMode));
        forwardNumber = Field(t, "Para o número", new TextBox { Text = s.ForwardNumber });
        // Number clamps stored values into range, so a stored 2 shows as 5 and is saved as 5 on
        // OK.
        forwardSeconds = Field(t, "Sem resposta após (s)", Number(s.ForwardNoAnswerSeconds, 5, 120));

        // Avançado
        t = Page("Avançado");
        Section(t, "Gravação");
        autoRec = Check("Gravar todas as chamadas automaticamente", s.AutoRecord);
        Full(t, autoRec);
        recFolder = new TextBox { Text = s.RecordingFolder };
        Field(t, "Pasta das gravações", Row(recFolder, SmallButton("...", BrowseRecordingFolder)));
        Section(t, "Rede");
        // 0 is kept in range for every port field as the automatic value explained by the hint
        // below.
        sipPort = Field(t, "Porta SIP", Number(s.SipPort, 0, 65535));
        rtpStart = Field(t, "Portas RTP de", Number(s.RtpPortStart, 0, 65535));
        rtpEnd = Field(t, "até", Number(s.RtpPortEnd, 0, 65535));
        Hint(t, "0 = porta escolhida automaticamente. Ao salvar, a conta é registrada de novo.");
        Section(t, "Log");
        enableLog = Check("Gravar log (SIP e erros)", s.EnableLog);
        Full(t, enableLog);
        Field(t, "", Flow(SmallButton("Ver log", ShowLog)));

        // Geral
        t = Page("Geral");
        startup = Check("Iniciar com o Windows", s.RunAtStartup);
        tray = Check("Ao fechar, manter na bandeja do sistema", s.MinimizeToTrayOnClose);
        front = Check("Trazer a janela para a frente ao receber chamada", s.BringToFrontOnIncoming);
        topmost = Check("Sempre visível (acima das outras janelas)", s.AlwaysOnTop);
        telLinks = Check("Abrir links tel: e callto: com o FentaNor", s.HandleTelLinks);
        foreach (var c in new[] { startup, tray, front, topmost, telLinks }) Full(t, c);
        Section(t, "Chat interno");
        chatGeneral = Check("Notificar mensagens do canal geral", s.NotifyChatGeneral);
        chatDepartment = Check("Notificar mensagens do departamento", s.NotifyChatDepartment);
        chatDirect = Check("Notificar mensagens diretas", s.NotifyChatDirect);
        chatSound = Check("Tocar som ao receber mensagens", s.ChatSound);
        foreach (var c in new[] { chatGeneral, chatDepartment, chatDirect, chatSound }) Full(t, c);
        teamStatus = Check("Avisar quando alguém da equipe mudar de status", s.NotifyTeamStatus);
        // The checkbox exists even when it is not shown, and Save reads it only when canSeeTeam is
        // true.
        if (canSeeTeam) Full(t, teamStatus);

        // With right-to-left flow, OK, added first, sits at the right edge with Cancel to its
        // left.
        FlowLayoutPanel buttons = new()
        { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 54, Padding = new Padding(12, 10, 12, 10), BackColor = Theme.Surface };
        FlatButton ok = Ui.Primary("OK", Glyphs.Check), cancel = Ui.Button("Cancelar");
        ok.Width = 110; cancel.Width = 100; cancel.Height = 34;
        ok.Margin = cancel.Margin = new Padding(6, 0, 0, 0);
        ok.Click += OnOk;
        cancel.Click += OnCancel;
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        Controls.Add(tabs);
        Controls.Add(buttons);
        FormClosed += OnFormClosed;
    }

    /// <summary>Botões lado a lado (a linha Row só estica com uma caixa de texto antes).</summary>
    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        FlowLayoutPanel f = new() { Height = 32, WrapContents = false, Margin = Padding.Empty };
        foreach (var c in controls) { c.Margin = new Padding(0, 0, 6, 0); f.Controls.Add(c); }
        return f;
    }

    /// <summary>
    /// Copies every control into Result in page order; it is called only from OnOk.
    /// </summary>
    private void Save()
    {
        AppSettings s = Result;

        // Áudio
        s.MicDevice = mic.SelectedIndex <= 0 ? "" : (string)mic.SelectedItem!;
        s.SpeakerDevice = speaker.SelectedIndex <= 0 ? "" : (string)speaker.SelectedItem!;
        s.RingDevice = ringDev.SelectedIndex <= 0 ? "" : (string)ringDev.SelectedItem!;
        s.RingVolume = ringVol.Value;
        s.RingtoneFile = ringFile.Text.Trim();
        s.LocalDtmfTones = localDtmf.Checked;
        // CheckedItems follows list order, so the saved list keeps the order set with the arrow
        // buttons; unchecking everything falls back to PCMA and PCMU.
        s.Codecs = codecs.CheckedItems.Cast<CodecItem>().Select(o => o.Name).ToList();
        if (s.Codecs.Count == 0) s.Codecs = ["PCMA", "PCMU"];

        // Chamadas
        s.AutoAnswer = autoAnswer.Checked;
        s.AutoAnswerDelay = (int)autoAnswerDelay.Value;
        s.DoNotDisturb = dnd.Checked;
        s.DenyIncoming = deny.Checked;
        s.SingleCallMode = single.Checked;
        // Maps the displayed index back to its stored code through the Tag array. The constructor
        // always sets an index of 0 or more, and a DropDownList cannot be cleared by typing.
        s.ForwardMode = ((string[])forwardMode.Tag!)[forwardMode.SelectedIndex];
        s.ForwardNumber = forwardNumber.Text.Trim();
        s.ForwardNoAnswerSeconds = (int)forwardSeconds.Value;

        // Avançado
        s.AutoRecord = autoRec.Checked;
        s.RecordingFolder = recFolder.Text.Trim();
        s.SipPort = (int)sipPort.Value;
        s.RtpPortStart = (int)rtpStart.Value;
        s.RtpPortEnd = (int)rtpEnd.Value;
        s.EnableLog = enableLog.Checked;

        // Geral
        s.RunAtStartup = startup.Checked;
        s.MinimizeToTrayOnClose = tray.Checked;
        s.BringToFrontOnIncoming = front.Checked;
        s.AlwaysOnTop = topmost.Checked;
        s.HandleTelLinks = telLinks.Checked;
        s.NotifyChatGeneral = chatGeneral.Checked;
        s.NotifyChatDepartment = chatDepartment.Checked;
        s.NotifyChatDirect = chatDirect.Checked;
        s.ChatSound = chatSound.Checked;
        // Without this guard, a user who cannot see the option would still write the hidden
        // checkbox's value.
        if (canSeeTeam) s.NotifyTeamStatus = teamStatus.Checked;
    }

    /// <summary>
    /// Releases the preview player however the dialog closes: OK, Cancel or the title bar.
    /// </summary>
    private void OnFormClosed(object sender, FormClosedEventArgs e) => testRing.Dispose();

    private void BrowseRingtone()
    {
        using OpenFileDialog dlg = new() { Filter = "Áudio (*.wav;*.mp3)|*.wav;*.mp3|Todos|*.*", Title = "Escolher toque" };
        if (dlg.ShowDialog(this) == DialogResult.OK) ringFile.Text = dlg.FileName;
    }

    private void ClearRingtone() => ringFile.Text = "";

    /// <summary>
    /// Moves the selected codec by dir positions by removing it and inserting it again. The checked
    /// state is read first and restored at the new index, and the selection follows so repeated
    /// clicks keep moving the same item. No selection, or a move past either end (such as index 0
    /// with dir -1), does nothing.
    /// </summary>
    private void MoveCodec(int dir)
    {
        int i = codecs.SelectedIndex, to = i + dir;
        if (i < 0 || to < 0 || to >= codecs.Items.Count) return;
        object item = codecs.Items[i];
        bool wasChecked = codecs.GetItemChecked(i);
        codecs.Items.RemoveAt(i);
        codecs.Items.Insert(to, item);
        codecs.SetItemChecked(to, wasChecked);
        codecs.SelectedIndex = to;
    }
    private void MoveCodecUp() => MoveCodec(-1);
    private void MoveCodecDown() => MoveCodec(1);

    // ===== layout helpers =====

    private TableLayoutPanel Page(string title)
    {
        TabPage p = new(title) { BackColor = Theme.Background, AutoScroll = true };
        TableLayoutPanel t = new()
        { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12, 12, 12, 8) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        p.Controls.Add(t);
        tabs.TabPages.Add(p);
        return t;
    }
    /// <summary>
    /// Puts the label in column 0 and the control in column 1 of the next row, then raises
    /// RowCount. Numeric boxes stay left-anchored so they keep their 90-pixel width, and the
    /// control is returned so the constructor can assign it in one expression.
    /// </summary>
    private static T Field<T>(TableLayoutPanel t, string label, T control) where T : Control
    {
        Label l = Ui.Label(label);
        l.Anchor = AnchorStyles.Left; l.Margin = new Padding(0, 6, 6, 6);
        control.Anchor = control is NumericUpDown ? AnchorStyles.Left : AnchorStyles.Left | AnchorStyles.Right;
        control.Margin = new Padding(0, 3, 0, 3);
        t.Controls.Add(l, 0, t.RowCount); t.Controls.Add(control, 1, t.RowCount);
        t.RowCount++;
        return control;
    }
    /// <summary>
    /// Spans both columns; labels keep their own anchor so section titles are not stretched.
    /// </summary>
    private static void Full(TableLayoutPanel t, Control c)
    {
        c.Margin = new Padding(0, 3, 0, 3);
        if (c is not Label) c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        t.Controls.Add(c, 0, t.RowCount); t.SetColumnSpan(c, 2);
        t.RowCount++;
    }
    private static void Section(TableLayoutPanel t, string title)
    {
        Label l = Ui.Label(title, Theme.Bold, Theme.Accent);
        l.Margin = new Padding(0, 12, 0, 4);
        Full(t, l);
    }
    /// <summary>
    /// A MaximumSize of 440 logical units, scaled for DPI, with height 0 meaning unlimited, makes
    /// the label wrap instead of widening the table.
    /// </summary>
    private void Hint(TableLayoutPanel t, string text)
    {
        Label l = Ui.Label(text, Theme.Small, Theme.MutedText);
        l.MaximumSize = new Size(LogicalToDeviceUnits(440), 0);
        l.Margin = new Padding(0, 6, 0, 6);
        t.Controls.Add(l, 0, t.RowCount); t.SetColumnSpan(l, 2);
        t.RowCount++;
    }
    /// <summary>
    /// One column per control: text boxes and panels share the leftover width at 100 percent, and
    /// the rest size to content. For example, ringFile stretches while the "..." button stays 36
    /// pixels wide.
    /// </summary>
    private static Control Row(params Control[] controls)
    {
        TableLayoutPanel row = new()
        { ColumnCount = controls.Length, Height = 30, Margin = Padding.Empty, Padding = Padding.Empty };
        for (int i = 0; i < controls.Length; i++)
        {
            bool stretches = controls[i] is TextBox || controls[i] is Panel;
            row.ColumnStyles.Add(stretches
                ? new ColumnStyle(SizeType.Percent, 100)
                : new ColumnStyle(SizeType.AutoSize));
            controls[i].Anchor = AnchorStyles.Left | AnchorStyles.Right;
            controls[i].Margin = new Padding(0, 0, 6, 0);
            row.Controls.Add(controls[i], i, 0);
        }
        return row;
    }

    private static FlatButton SmallButton(string text, Action click)
    {
        FlatButton b = Ui.Button(text);
        // Texts of three characters or fewer ("...", "▲", "▼") get 36 pixels; longer captions get
        // 110.
        b.Height = 28; b.Width = text.Length <= 3 ? 36 : 110;
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// DropDownList rejects typed text, so the selection is always one of the items, and the
    /// fallback must be among them.
    /// </summary>
    private static ComboBox Combo(IEnumerable<string> items, string? selected, string fallback)
    {
        ComboBox c = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Normal };
        foreach (string i in items) c.Items.Add(i);
        c.SelectedItem = !string.IsNullOrEmpty(selected) && c.Items.Contains(selected) ? selected : fallback;
        return c;
    }
    private static NumericUpDown Number(int value, int min, int max) => new()
    { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Width = 90, BackColor = Theme.Surface };
    private static CheckBox Check(string text, bool value) => new() { Text = text, Checked = value, AutoSize = true };

    private void ShowLog()
    {
        // Opens the log with its associated program through the shell, or shows a notice when no
        // log file exists yet.
        if (File.Exists(Storage.LogFile))
            Process.Start(new ProcessStartInfo(Storage.LogFile) { UseShellExecute = true });
        else
            MessageBox.Show(this, "O arquivo de log ainda não existe.", "Log");
    }

    private void BrowseRecordingFolder()
    {
        using FolderBrowserDialog dlg = new() { SelectedPath = recFolder.Text, Description = "Pasta das gravações" };
        if (dlg.ShowDialog(this) == DialogResult.OK) recFolder.Text = dlg.SelectedPath;
    }

    /// <summary>
    /// Save runs before DialogResult is set, so Result is complete by the time ShowDialog returns
    /// OK.
    /// </summary>
    private void OnOk(object sender, EventArgs e) { Save(); DialogResult = DialogResult.OK; Close(); }

    /// <summary>
    /// Result stays as the unedited clone because Save is not called.
    /// </summary>
    private void OnCancel(object sender, EventArgs e) { DialogResult = DialogResult.Cancel; Close(); }
}
