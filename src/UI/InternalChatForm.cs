/*
 * A Windows Forms chat window lists group, department and direct-message channels on the left and
 * shows the open channel's messages on the right. Text, replies, emojis, stickers, attached files
 * and recorded audio are all sent through the shared ChatService. `current` holds the open channel
 * key, and most handlers check it before acting. Audio capture runs as a small state machine:
 * recording, then stopped-and-pending or sent at once, then cleared. The recording flags and the
 * temp WAV path are shared by the record, stop, cancel, send and cleanup methods.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using FentaNor.Online;
using NAudio.Wave;
using NAudio.Lame;

namespace FentaNor.UI;

/// <summary>Chat interno do FentaNor: canais de grupo/departamento e mensagens diretas, com histórico.</summary>
internal sealed class InternalChatForm : Form
{
    /// <summary>
    /// Shared service: the form subscribes to its channel and unread events and unsubscribes them
    /// again in FormClosed.
    /// </summary>
    private readonly ChatService chat;
    private readonly ChannelList channels;
    private readonly MessageList messagesView;
    private readonly TextBox search;
    private readonly WebInput input;
    private readonly Label title, subtitle;
    private readonly Label empty;
    private readonly FlatButton sendBtn, callBtn, emojiBtn;
    /// <summary>
    /// Debounce timer. Each resize of the message list restarts it, so the list is rebuilt once,
    /// 150 ms after resizing stops.
    /// </summary>
    private readonly System.Windows.Forms.Timer relayout = new() { Interval = 150 };
    /// <summary>
    /// Key of the open channel, such as "geral", a "dep:" key or "dm:" plus a user id. It is null
    /// until Open runs.
    /// </summary>
    private string? current;
    private ChatMessage? _replyTo;
    private Panel? _replyBar;
    private Label? _replyLabel;
    /// <summary>
    /// Raised with the person's Ramal when the header call button is clicked.
    /// </summary>
    public event Action<string>? DialRequested; // number
    /// <summary>
    /// Pending attachment bytes, name and image flag. They stay set until a send succeeds or the
    /// user cancels, so a failed send can be retried.
    /// </summary>
    private byte[]? _attachData;
    private string _attachName = "";
    private bool    _attachIsImage;
    private Panel?  _attachBar;
    private Label?  _attachLabel;

    // ── Input row & recording state ───────────────────────────────────────
private Panel?        _inputRow;
private Panel?        _recActivePanel;
private Label?        _recTimeLabel;
private FlatButton?   _stopRecBtn;
/// <summary>
/// Capture device and WAV writer. Both are created by StartRecording and disposed by stop, cancel
/// or cleanup.
/// </summary>
private WaveInEvent?      _waveIn;
private WaveFileWriter?   _audioWriter;
private string?           _audioTempFile;
/// <summary>
/// True while the microphone is capturing.
/// </summary>
private bool          _recording;
/// <summary>
/// True after a recording has stopped and is waiting for Send, shown in the attachment bar.
/// </summary>
private bool          _recPending;
/// <summary>
/// Read by the RecordingStopped handler to choose between uploading at once and entering the
/// pending state.
/// </summary>
private bool          _stopToSend;
/// <summary>
/// Makes the RecordingStopped handler discard the recording instead of sending or pending it.
/// </summary>
private bool          _cancelRecording;
/// <summary>
/// Ticks once per second to advance the recording clock, which also enforces the 120-second limit.
/// </summary>
private readonly System.Windows.Forms.Timer _recTimer = new() { Interval = 1000 };
private int           _recSeconds;

// ── Mic button ────────────────────────────────────────────────────────
private FlatButton? _micBtn;

    /// <summary>
    /// Builds the whole layout while layout is suspended, then wires service, resize and lifecycle
    /// events. Channels are loaded in Shown, not here.
    /// </summary>
    public InternalChatForm(ChatService chat)
    {
        this.chat = chat;
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Chat interno — FentaNor";
        Font = Theme.Normal;
        BackColor = Theme.Background;
        Icon = Theme.MakeAppIcon(Theme.Accent, 32);
        // The window is sized to the screen under the cursor, with fallbacks to the primary screen
        // and then a fixed 1920x1080 area.
        var wa = Screen.FromPoint(Cursor.Position)?.WorkingArea ?? Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        // Width is 65% of the working area, clamped to 860–1100. For 1920x1040 this gives
        // min(1100, 1248) = 1100, and height is min(1000, 884) = 884.
        int w = Math.Max(860, Math.Min(1100, (int)(wa.Width * 0.65)));
        int h = Math.Min(wa.Height - 40, (int)(wa.Height * 0.85));
        StartPosition = FormStartPosition.Manual; Size = new Size(w, h);
        // Centered in the working area. Max(0, …) keeps the window from starting left of or above
        // the area when it is larger than the area.
        Location = new Point(wa.Left + Math.Max(0, (wa.Width - w) / 2), wa.Top + Math.Max(0, (wa.Height - h) / 2));
        MinimumSize = new Size(640, 500); KeyPreview = true;

        // coluna de conversas
        var side = new Panel { Dock = DockStyle.Left, Width = 250, BackColor = Theme.Surface };
        var sideHead = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 8, 10, 6), BackColor = Theme.Surface };
        // Every keystroke in the search box refilters the channel list.
        var (searchBox, searchText) = Ui.StyledInput("Pesquisar conversa ou pessoa", false, 6);
        search = searchText;
        searchBox.Dock = DockStyle.Fill; searchBox.Padding = new Padding(8, 3, 8, 3);
        search.TextChanged += (_, _) => FillChannels();
        sideHead.Controls.Add(searchBox);
        channels = new ChannelList(chat) { Dock = DockStyle.Fill };
        // Header rows in the list are not ChatChannel items, so selecting one opens nothing.
        channels.SelectedIndexChanged += (_, _) => { if (channels.SelectedItem is ChatChannel c) Open(c.Key); };
        side.Controls.Add(channels); side.Controls.Add(sideHead);
        var divider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Border };

        // área de mensagens
        var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Surface };
        title = Ui.Label("", Theme.Bold, Theme.Text); title.Location = new Point(14, 8);
        subtitle = Ui.Label("", Theme.Small, Theme.MutedText); subtitle.Location = new Point(14, 30);
        callBtn = Ui.Button("Ligar", Glyphs.Phone); callBtn.Size = new Size(90, 32); callBtn.Visible = false;
        // Dialing needs a channel with a Person who has a non-empty Ramal. Otherwise the click
        // does nothing.
        callBtn.Click += (_, _) => { if (current != null) { var m = Find(current)?.Person; if (m != null && !string.IsNullOrEmpty(m.Ramal)) DialRequested?.Invoke(m.Ramal); } };
        header.Controls.AddRange(new Control[] { title, subtitle, callBtn });
        // Keeps the call button right-aligned with a 12 px margin and vertically centered whenever
        // the header resizes.
        header.Resize += (_, _) => callBtn.Location = new Point(header.Width - callBtn.Width - 12, (header.Height - callBtn.Height) / 2);
        var headerLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
        messagesView = new MessageList(chat) { Dock = DockStyle.Fill };
        empty = Ui.Label("Escolha uma conversa à esquerda.", Theme.Normal, Theme.MutedText);
        empty.AutoSize = false; empty.Dock = DockStyle.Fill; empty.TextAlign = ContentAlignment.MiddleCenter;
        var inputBar = new Panel { Dock = DockStyle.Bottom, Height = 74, Padding = new Padding(12, 8, 12, 10), BackColor = Theme.Surface };
        var inputHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(6, 4, 6, 4) };
        // Draws a 6 px rounded border around the text input, inset by one pixel so the pen stays
        // inside the panel.
        inputHost.Paint += (_, pe) =>
        {
            pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rc = new Rectangle(0, 0, inputHost.Width - 1, inputHost.Height - 1);
            using var op = new Pen(Theme.Border, 1.5f);
            using var pp = Theme.RoundRect(rc, 6);
            pe.Graphics.DrawPath(op, pp);
        };
        input = new WebInput { Dock = DockStyle.Fill };
        // Enter and the send button share SendAsync, so both also trigger audio sending while
        // recording or pending.
        input.EnterPressed += async (_, _) => await SendAsync();
        inputHost.Controls.Add(input);
        sendBtn = Ui.Primary("", Glyphs.Forward); sendBtn.Dock = DockStyle.Right; sendBtn.Width = 44;
        sendBtn.Click += async (_, _) => await SendAsync();
        emojiBtn = new FlatButton { Glyph = "\uE76E", GlyphSize = 15, Dock = DockStyle.Left, Width = 44, BaseColor = Theme.Surface, ForeColor = Theme.MutedText, Radius = 10 };
        new ToolTip().SetToolTip(emojiBtn, "Emojis e figurinhas");
        emojiBtn.Click += (_, _) => ShowEmojiPicker();
        var attachBtn = new FlatButton { Glyph = Glyphs.Attach, GlyphSize = 14f, Dock = DockStyle.Left, Width = 44, BaseColor = Theme.Surface, ForeColor = Theme.MutedText, Radius = 10 };
        new ToolTip().SetToolTip(attachBtn, "Anexar arquivo (máx 25 MB)");
        attachBtn.Click += (_, _) => PickAttachment();
        // A pasted image becomes the pending attachment, just like a picked file.
        input.ImagePasted += (data, name) => SetAttachment(data, name);

        var micSendGap = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Theme.Surface };

        // The mic button only starts recording. Stopping is done from the recording panel, which
        // replaces this row while capture runs.
        _micBtn = new FlatButton { Glyph = Glyphs.Mic, GlyphSize = 14f, Dock = DockStyle.Right, Width = 44, BaseColor = Theme.Surface, ForeColor = Theme.MutedText, Radius = 10 };
        new ToolTip().SetToolTip(_micBtn, "Gravar mensagem de áudio");
        _micBtn.Click += (_, _) => StartRecording();

        // Counts elapsed seconds for the label. At 120 the recording is stopped without sending,
        // so it becomes pending.
        _recTimer.Tick += (_, _) =>
{
    _recSeconds++;
    if (_recSeconds >= 120) { StopRecording(); return; }
    var ts = TimeSpan.FromSeconds(_recSeconds);
    if (_recTimeLabel != null) _recTimeLabel.Text = $"● Gravando  {ts:m\\:ss}";
};

        // Docking runs from the last-added control to the first. The Fill host is added first so
        // it takes what is left, and sendBtn, added last among the right-docked controls, ends up
        // at the far right, with the gap and mic to its left.
        _inputRow = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
        _inputRow.Controls.Add(inputHost);       // Fill (largest free space, added first)
        _inputRow.Controls.Add(_micBtn);          // Right
        _inputRow.Controls.Add(micSendGap);       // Right  (8px gap between mic and send)
        _inputRow.Controls.Add(sendBtn);          // Right
        _inputRow.Controls.Add(attachBtn);        // Left
        _inputRow.Controls.Add(emojiBtn);         // Left

        // Shares the input bar with _inputRow. Exactly one of the two is shown, depending on
        // whether capture is running.
        _recActivePanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };

        _stopRecBtn = new FlatButton
        {
            Glyph = Glyphs.Record, GlyphSize = 16f, Dock = DockStyle.Left, Width = 56,
            BaseColor = Color.FromArgb(210, 40, 40), ForeColor = Color.White, Radius = 8
        };
        new ToolTip().SetToolTip(_stopRecBtn, "Parar gravação");
        _stopRecBtn.Click += (_, _) => StopRecording();

        // Takes the remaining width between the stop and cancel buttons and shows the running
        // "Gravando m:ss" time.
        _recTimeLabel = new Label
        {
            Dock = DockStyle.Fill, Font = Theme.Normal,
            ForeColor = Color.FromArgb(170, 20, 20), TextAlign = ContentAlignment.MiddleCenter
        };

        var cancelRecBtn = new FlatButton
        {
            Dock = DockStyle.Right, Width = 100, Text = "✕ Cancelar",
            Font = Theme.Small, BaseColor = Theme.Surface, ForeColor = Theme.MutedText
        };
        cancelRecBtn.Click += (_, _) => CancelRecording();

        _recActivePanel.Controls.Add(_recTimeLabel);
        _recActivePanel.Controls.Add(cancelRecBtn);
        _recActivePanel.Controls.Add(_stopRecBtn);

        // Both panels are Fill in the same bar. Visibility, not docking, decides which one
        // appears.
        inputBar.Controls.Add(_recActivePanel);
        inputBar.Controls.Add(_inputRow);

        // barra de resposta
        var barDiv = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };
        // Reply bar: shows the quoted message until the reply is sent or cancelled.
        _replyBar = new Panel { Dock = DockStyle.Bottom, Height = 36, Visible = false, BackColor = Theme.Surface };
        var replyAccent = new Panel { Dock = DockStyle.Left, Width = 3, BackColor = Theme.Accent };
        _replyLabel = new Label { Dock = DockStyle.Fill, Font = Theme.Small, ForeColor = Theme.MutedText, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
        var replyCancel = new FlatButton { Dock = DockStyle.Right, Width = 30, Text = "✕", Font = Theme.Small, BaseColor = Theme.Surface, ForeColor = Theme.MutedText };
        replyCancel.Click += (_, _) => CancelReply();
        _replyBar.Controls.Add(_replyLabel);
        _replyBar.Controls.Add(replyAccent);
        _replyBar.Controls.Add(replyCancel);

        // The attachment bar doubles as the pending-audio bar: EnterPendingState reuses its label.
        _attachBar = new Panel { Dock = DockStyle.Bottom, Height = 36, Visible = false, BackColor = Theme.Surface };
        var attachAccent = new Panel { Dock = DockStyle.Left, Width = 3, BackColor = Color.FromArgb(99, 102, 241) };
        _attachLabel = new Label { Dock = DockStyle.Fill, Font = Theme.Small, ForeColor = Theme.Text, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
        var attachCancel = new FlatButton { Dock = DockStyle.Right, Width = 30, Text = "✕", Font = Theme.Small, BaseColor = Theme.Surface, ForeColor = Theme.MutedText };
        attachCancel.Click += (_, _) => ClearAttachment();
        _attachBar.Controls.Add(_attachLabel);
        _attachBar.Controls.Add(attachAccent);
        _attachBar.Controls.Add(attachCancel);

        // Controls added later dock further out. header ends up topmost and inputBar bottommost,
        // with the attachment, reply and divider bars stacked above the input.
        main.Controls.Add(messagesView); main.Controls.Add(empty); main.Controls.Add(barDiv);
        main.Controls.Add(_replyBar); main.Controls.Add(_attachBar); main.Controls.Add(inputBar); main.Controls.Add(headerLine); main.Controls.Add(header);
        // side is added last so it docks leftmost, with the 1 px divider next to it and main
        // filling the rest.
        Controls.Add(main); Controls.Add(divider); Controls.Add(side);
        ResumeLayout(true);

        // Lets the message list ask for a re-render of the open channel. It is ignored after
        // disposal or before any channel is opened.
        messagesView.RebuildCallback = () => { if (!IsDisposed && current != null) messagesView.Rebuild(current); };
        chat.ChannelsChanged += OnChannels;
        chat.UnreadChanged += OnUnread;
        relayout.Tick += (_, _) => { relayout.Stop(); messagesView.Rebuild(current!); };
        messagesView.Resize += (_, _) => { relayout.Stop(); relayout.Start(); };
        messagesView.SenderClicked += (userId, _) => Open("dm:" + userId);
        messagesView.ReplyRequested += m => ShowReplyBar(m);
        // On activation the open channel is marked active and read. On deactivation no channel is
        // active, so the service can tell the user is not looking.
        Activated += (_, _) => { chat.Fast = true; chat.ActiveChannel = current; if (current != null) chat.MarkRead(current); };
        Deactivate += (_, _) => { chat.ActiveChannel = null; };
        // Stops any recording and deletes its temp file, then detaches from the long-lived service
        // so it no longer calls into the closed form.
        FormClosed += (_, _) =>
        {
            CleanupRecorder();
            chat.ChannelsChanged -= OnChannels; chat.UnreadChanged -= OnUnread;
            chat.ActiveChannel = null; chat.Fast = false;
            relayout.Dispose();
        };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Cached channels are listed first, then refreshed from the service. A load error is shown
        // only when there is nothing at all to list.
        Shown += async (_, _) =>
        {
            FillChannels();
            var err = await chat.LoadChannelsAsync();
            if (err != null && chat.Channels.Count == 0) empty.Text = "Não foi possível carregar o chat: " + err;
            // Opens the first channel with unread messages, else "geral", unless the user already
            // opened one during the load.
            if (current == null) Open(chat.Channels.FirstOrDefault(c => chat.Unread(c.Key) > 0)?.Key ?? "geral");
        };
        UpdateHeader();
    }

    private ChatChannel? Find(string key) => chat.Channels.FirstOrDefault(c => c.Key == key);

    /// <summary>
    /// Switches the view to a channel. It renders cached messages at once and lets LoadAsync fetch
    /// history in the background.
    /// </summary>
    public void Open(string key)
    {
        // Reopening the current channel only refocuses the input. This also stops the loop when
        // SelectInList raises SelectedIndexChanged.
        if (current == key) { input.Focus(); return; }
        current = key;
        // The channel is marked active only when the window has focus. Otherwise the Activated
        // handler sets it later.
        if (ContainsFocus || Form.ActiveForm == this) chat.ActiveChannel = key;
        UpdateHeader(); SelectInList(key);
        messagesView.Rebuild(key); empty.Visible = false;
        chat.MarkRead(key);
        input.Focus();
        // Fire-and-forget: the history fetch must not block the UI thread, and LoadAsync checks on
        // its own whether it is still relevant.
        _ = LoadAsync(key);
    }

    /// <summary>
    /// Fetches history and then rebuilds and marks read. The result is dropped if the user switched
    /// channels or closed the form meanwhile.
    /// </summary>
    private async Task LoadAsync(string key)
    {
        await chat.LoadHistoryAsync(key);
        if (current != key || IsDisposed) return;
        messagesView.Rebuild(key);
        chat.MarkRead(key);
    }

    /// <summary>
    /// Fills the title and subtitle from the open channel. Only direct messages with a Person show
    /// contact details and the call button.
    /// </summary>
    private void UpdateHeader()
    {
        var ch = current == null ? null : Find(current);
        title.Text = current == null ? "Chat interno" : chat.Title(current);
        var m = ch?.Person;
        if (m != null)
        {
            // Empty parts are skipped. With Ramal "201" and no department the subtitle reads
            // "Ramal 201 · " followed by the state text.
            subtitle.Text = (m.Ramal.Length > 0 ? "Ramal " + m.Ramal + " · " : "") + TeamPanel.StateText(m) + (m.Departamento.Length > 0 ? " · " + m.Departamento : "");
            subtitle.ForeColor = m.Estado == "offline" ? Theme.MutedText : TeamPanel.StateColor(m.Estado);
            callBtn.Visible = m.Ramal.Length > 0;
        }
        else
        {
            // Channels without a person get a fixed description for "geral" and "dep:" keys, and
            // no subtitle for anything else.
            subtitle.Text = current == "geral" ? "Todos os usuários do FentaNor" : current?.StartsWith("dep:") == true ? "Grupo do departamento" : "";
            subtitle.ForeColor = Theme.MutedText;
            callBtn.Visible = false;
        }
    }

    /// <summary>
    /// Selects the list row for a key, skipping header rows. It assigns only when the index
    /// differs, because assigning raises SelectedIndexChanged.
    /// </summary>
    private void SelectInList(string key)
    {
        for (int i = 0; i < channels.Items.Count; i++)
            if (channels.Items[i] is ChatChannel ch && ch.Key == key)
            { if (channels.SelectedIndex != i) channels.SelectedIndex = i; return; }
    }

    /// <summary>
    /// Rebuilds the channel list. Groups come first, then people, each section sorted by newest
    /// message, with a section header only when that section has rows.
    /// </summary>
    private void FillChannels()
    {
        var q = search.Text.Trim(); bool searching = q.Length > 0;
        // Matches the search text against the title ignoring case, or against the person's Ramal.
        // An empty query matches every channel.
        bool Match(ChatChannel c) => q.Length == 0 || c.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                     || (c.Person?.Ramal.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false);
        // The scroll position is saved before clearing, so refreshes from service events don't
        // jump the list back to the top.
        int top = channels.TopIndex; channels.BeginUpdate(); channels.Items.Clear();
        // Channels with no messages sort as DateTimeOffset.MinValue, so they go to the bottom.
        var groups = chat.Channels.Where(c => c.Kind != "dm" && Match(c)).OrderByDescending(c => chat.Messages(c.Key).LastOrDefault()?.Quando ?? DateTimeOffset.MinValue).ToList();
        var people = chat.Channels.Where(c => c.Kind == "dm" && Match(c)).ToList();
        // Without a search, only people you have talked with or who have unread messages are
        // listed. While searching, every matching person is listed.
        var shown = (searching ? people : people.Where(c => chat.Messages(c.Key).Count > 0 || chat.Unread(c.Key) > 0))
                    .OrderByDescending(c => chat.Messages(c.Key).LastOrDefault()?.Quando ?? DateTimeOffset.MinValue).ToList();
        if (groups.Count > 0) channels.Items.Add(new ChannelList.Header("Grupos"));
        foreach (var c in groups) channels.Items.Add(c);
        if (shown.Count > 0) channels.Items.Add(new ChannelList.Header("Pessoas"));
        foreach (var c in shown) channels.Items.Add(c);
        if (top < channels.Items.Count) channels.TopIndex = top;
        // Reselects the open channel, because clearing the items dropped the selection.
        if (current != null) SelectInList(current);
        channels.EndUpdate();
    }

    private void OnChannels() { if (IsDisposed) return; FillChannels(); UpdateHeader(); }
    /// <summary>
    /// Unread counts change both the list badges and the message view, so both are refreshed.
    /// </summary>
    private void OnUnread() { if (IsDisposed) return; FillChannels(); if (current != null) messagesView.Rebuild(current); }

    /// <summary>
    /// Sends text, a sticker or an attachment. While recording, Send stops capture and uploads the
    /// audio, and a pending recording is uploaded on the next press. Stickers skip both audio
    /// branches and the reply and attachment handling.
    /// </summary>
    private async Task SendAsync(string? sticker = null)
    {
        // If currently recording, stop and mark to send immediately
if (_recording && sticker == null) { StopRecording(sendImmediately: true); return; }
// If there is a pending (already stopped) recording, send it on next Send press
if (_recPending && sticker == null)
{
    // The flag is cleared before the upload starts, so a second Send press cannot upload the same
    // recording twice.
    _recPending = false;
    if (_attachBar != null) _attachBar.Visible = false;
    await UploadRecordingAsync();
    return;
}

        // A sticker is sent as its own text, and the typed input is left untouched.
        string text = sticker ?? input.InputText.Trim();
        bool hasAttachment = _attachData != null && sticker == null;
        if (current == null || (text.Length == 0 && !hasAttachment)) return;
        // A reply is quoted as a first line "> Name: preview" above the new text. Only the first
        // line of the original is used, cut to 80 characters plus "…".
        if (_replyTo != null && sticker == null)
        {
            var preview = _replyTo.Texto.Split('\n')[0];
            if (preview.Length > 80) preview = preview[..80] + "…";
            text = $"> {_replyTo.DeNome}: {preview}\n{text}";
            CancelReply();
        }
        // Input stays locked during upload and send, so the text cannot change or be sent twice
        // while awaiting.
        sendBtn.Enabled = false; input.ReadOnly = true;
        if (hasAttachment)
        {
            // The file is uploaded first, and its returned URL is embedded in the message text.
            var (url, uploadErr) = await chat.UploadAsync(_attachData!, _attachName, current);
            if (uploadErr != null)
            {
                input.ReadOnly = false; sendBtn.Enabled = true;
                MessageBox.Show(this, "Erro ao enviar arquivo: " + uploadErr, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Caches the local bytes under the upload URL, so the list can draw the image without
            // downloading it.
            if (_attachIsImage && url != null)
                messagesView.PrecacheImage(url, _attachData!);
            var tag = _attachIsImage ? "img" : "arq";
            // Attachment marker appended to the text, for example "[img:photo.png:URL]" for images
            // or "[arq:…]" for other files.
            var attachText = $"[{tag}:{_attachName}:{url}]";
            text = text.Length > 0 ? text + "\n" + attachText : attachText;
        }
        var err = await chat.SendAsync(current, text);
        input.ReadOnly = false; sendBtn.Enabled = true;
        if (err != null) { MessageBox.Show(this, err, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // o anexo só sai da caixa depois de enviado: numa falha ele continua lá para tentar de novo
        if (hasAttachment) ClearAttachment();
        // After a sticker the typed text is kept, because it was never sent.
        if (sticker == null) input.ClearInput();
        input.Focus();
    }

    /// <summary>
    /// Lets the user pick a file and makes it the pending attachment. Nothing happens while no
    /// channel is open.
    /// </summary>
    private void PickAttachment()
    {
        if (current == null) return;
        using var dlg = new OpenFileDialog
        {
            Title       = "Escolher arquivo para enviar",
            Filter      = "Todos os arquivos|*.*|Imagens|*.jpg;*.jpeg;*.jfif;*.png;*.gif;*.webp;*.bmp;*.heic;*.heif;*.tiff;*.tif;*.svg|Documentos|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.txt;*.csv|Vídeos|*.mp4;*.mov;*.avi|Áudio|*.mp3;*.wav;*.ogg;*.m4a",
            FilterIndex = 1,
            CheckFileExists = true
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        byte[] bytes;
        try { bytes = File.ReadAllBytes(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Erro ao ler arquivo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Limit is 25 × 1024 × 1024 = 26,214,400 bytes. The file is read whole before this check.
        if (bytes.Length > 25 * 1024 * 1024)
        { MessageBox.Show(this, "O arquivo é muito grande. O limite é 25 MB.", "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        SetAttachment(bytes, Path.GetFileName(dlg.FileName));
    }

    /// <summary>
    /// Stores the bytes and shows the attachment bar. A new file replaces any earlier pending
    /// attachment.
    /// </summary>
    private void SetAttachment(byte[] data, string name)
    {
        _attachData   = data;
        _attachName   = name;
        var ext       = Path.GetExtension(name).ToLowerInvariant();
        // The extension alone decides the image flag, and with it the "img" or "arq" tag at send
        // time.
        _attachIsImage = ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".jfif" or ".webp" or ".heic" or ".heif" or ".tiff";
        var icon      = _attachIsImage ? "🖼" : "📄";
        // Integer division rounds down, so an 800-byte file shows as 0 KB and 1,500 bytes as 1 KB.
        int sizeKb    = data.Length / 1024;
        if (_attachLabel != null) _attachLabel.Text = $"{icon}  {name}  ({sizeKb} KB) — clique ✕ para cancelar";
        if (_attachBar   != null) _attachBar.Visible = true;
        input.Focus();
    }

    /// <summary>
    /// Drops the pending attachment. Because the same bar shows pending audio, it also discards a
    /// pending recording and deletes its temp file.
    /// </summary>
    private void ClearAttachment()
{
    _attachData = null;
    _attachName = "";
    if (_recPending)
    {
        _recPending = false;
        if (_audioTempFile != null) { try { File.Delete(_audioTempFile); } catch { } _audioTempFile = null; }
    }
    if (_attachBar != null) _attachBar.Visible = false;
    input.Focus();
}

    private void ShowReplyBar(ChatMessage m)
    {
        _replyTo = m;
        // Newlines are flattened for the one-line bar. The quote in SendAsync uses only the first
        // line instead.
        var preview = m.Texto.Replace('\n', ' ');
        if (preview.Length > 80) preview = preview[..80] + "…";
        if (_replyLabel != null) _replyLabel.Text = "↩ " + m.DeNome + ": " + preview;
        if (_replyBar != null) _replyBar.Visible = true;
        input.Focus();
    }

    private void CancelReply()
    {
        _replyTo = null;
        if (_replyBar != null) _replyBar.Visible = false;
        input.Focus();
    }

    /// <summary>
    /// Opens the emoji popup above the emoji button. Emojis go into the input at the cursor, and a
    /// sticker is sent at once.
    /// </summary>
    private void ShowEmojiPicker()
    {
        if (current == null) return;
        var picker = new EmojiPicker(this);
        picker.EmojiChosen += e => { input.InsertAtCursor(e); input.Focus(); };
        picker.StickerChosen += async code => await SendAsync(EmojiSet.StickerText(code));
        // The handler is declared first so the lambda can refer to itself and be unsubscribed when
        // the picker closes.
        EventHandler? clickClose = null;
        clickClose = (_, _) => picker.Close();
        input.ContentClicked += clickClose;
        // Dispose is queued with BeginInvoke, so the picker is not disposed while it is still
        // raising its own Closed event.
        picker.Closed += (_, _) => { input.ContentClicked -= clickClose; BeginInvoke(new Action(picker.Dispose)); };
        picker.Show(emojiBtn, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
    }

    /// <summary>
    /// Starts microphone capture into a new temp WAV and swaps the input row for the recording
    /// panel. Any failure is reported and everything is torn down.
    /// </summary>
    private void StartRecording()
{
    if (current == null) return;
    try
    {
        // The GUID makes the temp name unique for each recording, so recordings never share a
        // file.
        _audioTempFile = Path.Combine(Path.GetTempPath(), $"fentanor_{Guid.NewGuid():N}.wav");
        // 16 kHz mono, which is 16-bit by default in NAudio: 32,000 bytes per second, so 120
        // seconds come to about 3.8 MB of PCM.
        _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(16000, 1), BufferMilliseconds = 100 };
        _audioWriter = new WaveFileWriter(_audioTempFile, _waveIn.WaveFormat);
        // Each captured buffer is appended to the WAV. The null check covers buffers that arrive
        // after the writer is closed.
        _waveIn.DataAvailable += (_, ea) => _audioWriter?.Write(ea.Buffer, 0, ea.BytesRecorded);
        // Runs after capture ends. It closes the WAV, then either discards it, uploads it or makes
        // it pending, marshalling back to the UI thread with BeginInvoke.
        _waveIn.RecordingStopped += (_, _) =>
        {
            _audioWriter?.Dispose(); _audioWriter = null;
            // Cancel and cleanup have already deleted the file, so nothing more is done here.
            if (_cancelRecording) { _cancelRecording = false; return; }
            if (_stopToSend)
                BeginInvoke(new Action(() => { _ = UploadRecordingAsync(); }));
            else
                BeginInvoke(new Action(EnterPendingState));
            // Reset so the next recording defaults to pending unless Send stops it.
            _stopToSend = false;
        };
        // Flags and UI are set only after StartRecording succeeds. If it throws, the catch runs
        // cleanup instead.
        _waveIn.StartRecording();
        _recording = true; _stopToSend = false; _cancelRecording = false;
        _recSeconds = 0;
        _recTimer.Start();
        if (_recTimeLabel != null) _recTimeLabel.Text = "● Gravando  0:00";
        if (_inputRow != null) _inputRow.Visible = false;
        if (_recActivePanel != null) _recActivePanel.Visible = true;
    }
    catch (Exception ex)
    {
        MessageBox.Show(this, "Não foi possível acessar o microfone: " + ex.Message,
            "Áudio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        CleanupRecorder();
    }
}

/// <summary>
/// Stops capture. The flag set here tells the RecordingStopped handler whether to upload at once or
/// wait for Send. Calls while not recording are ignored.
/// </summary>
private void StopRecording(bool sendImmediately = false)
{
    if (!_recording) return;
    // Must be set before StopRecording, because the handler reads it when capture ends.
    _stopToSend = sendImmediately;
    _recording = false;
    _recTimer.Stop();
    _waveIn?.StopRecording();
    _waveIn?.Dispose(); _waveIn = null;
}

/// <summary>
/// Shows the stopped recording's length in the attachment bar, restores the input row, and waits
/// for Send or ✕.
/// </summary>
private void EnterPendingState()
{
    _recPending = true;
    var ts = TimeSpan.FromSeconds(_recSeconds);
    if (_attachLabel != null) _attachLabel.Text = $"🎙  Áudio gravado ({ts:m\\:ss})  —  pressione Enviar para enviar";
    if (_attachBar != null) _attachBar.Visible = true;
    if (_recActivePanel != null) _recActivePanel.Visible = false;
    if (_inputRow != null) _inputRow.Visible = true;
    input.Focus();
}

/// <summary>
/// Full teardown for failures and form close. It resets every flag and deletes the temp file,
/// including a pending recording's file.
/// </summary>
private void CleanupRecorder()
{
    // _cancelRecording is set so a RecordingStopped event that comes late is discarded.
    _recording = false; _recPending = false; _cancelRecording = true;
    _recTimer.Stop();
    if (_recActivePanel != null) _recActivePanel.Visible = false;
    if (_inputRow != null && !IsDisposed) _inputRow.Visible = true;
    _audioWriter?.Dispose(); _audioWriter = null;
    _waveIn?.Dispose(); _waveIn = null;
    if (_audioTempFile != null) { try { File.Delete(_audioTempFile); } catch { } _audioTempFile = null; }
}

/// <summary>
/// Discards an in-progress recording. The cancel flag is set before stopping, so the stop handler
/// neither uploads it nor makes it pending.
/// </summary>
private void CancelRecording()
{
    // The path is saved before the field is cleared, so the file can still be deleted after the
    // recorder is disposed.
    var tempFile = _audioTempFile;
    _recording = false; _stopToSend = false; _cancelRecording = true;
    _recTimer.Stop();
    if (_recActivePanel != null) _recActivePanel.Visible = false;
    if (_inputRow != null) _inputRow.Visible = true;
    _audioWriter?.Dispose(); _audioWriter = null;
    _waveIn?.StopRecording();
    _waveIn?.Dispose(); _waveIn = null;
    _audioTempFile = null;
    if (tempFile != null) { try { File.Delete(tempFile); } catch { } }
    input.Focus();
}

/// <summary>
/// Converts the finished WAV to MP3 and sends it as an audio message. It takes the temp path from
/// the field first, so no other step reuses or deletes it.
/// </summary>
private async Task UploadRecordingAsync()
{
    if (_recActivePanel != null) _recActivePanel.Visible = false;
    if (_inputRow != null) _inputRow.Visible = true;
    var tempFile = _audioTempFile; _audioTempFile = null;
    if (current == null || tempFile == null) return;

    // Local time stamp in the file name, giving names of the form audio_yyyyMMdd_HHmmss.mp3.
    string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
    string fname; byte[] bytes;
    try
    {
        // The MP3 sits next to the WAV and has the same name.
        var mp3File = Path.ChangeExtension(tempFile, ".mp3");
        try
        {
            // Encoded with LAME at 128 kbps, about 16,000 bytes per second.
            using (var src = new AudioFileReader(tempFile))
            using (var dst = new LameMP3FileWriter(mp3File, src.WaveFormat, 128, null))
                src.CopyTo(dst);
            bytes = File.ReadAllBytes(mp3File);
            try { File.Delete(mp3File); } catch { }
            // If conversion fails anywhere in this block, the catch sends the raw WAV under a .wav
            // name.
            fname = $"audio_{ts}.mp3";
        }
        catch
        {
            // Fallback: MP3 conversion failed, send WAV
            bytes = File.ReadAllBytes(tempFile);
            fname = $"audio_{ts}.wav";
        }
        // The WAV is deleted on both paths. If even reading fails, the outer catch returns without
        // telling the user.
        try { File.Delete(tempFile); } catch { }
    }
    catch { return; }
    // Recordings under 500 bytes are dropped, since they hold almost no audio.
    if (bytes.Length < 500) return;

    // Upload first, then send an "[audio:name:URL]" marker message. Each step reports its own
    // error.
    var (url, upErr) = await chat.UploadAsync(bytes, fname, current);
    if (upErr != null)
    {
        MessageBox.Show(this, "Erro ao enviar áudio: " + upErr, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
    }
    var err = await chat.SendAsync(current, $"[audio:{fname}:{url}]");
    if (err != null) MessageBox.Show(this, "Erro ao enviar áudio: " + err, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
}
