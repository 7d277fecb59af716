using System.Diagnostics;
using System.Text.RegularExpressions;
using FentaNor.Online;

namespace FentaNor.UI;

/// <summary>Mensagens de um canal, de cima para baixo: remetente e hora, citação ("> Nome: trecho"),
/// texto com emojis e links, figurinhas, emojis grandes, imagens ([img:nome:url]) e arquivos/áudios
/// ([arq:…] / [audio:…]) como links que baixam e abrem.</summary>
internal sealed class MessageList : Panel
{
    /// <summary>Marcador de anexo: [img|arq|audio:nome:url].</summary>
    internal static readonly Regex TagRx = new(@"\[(img|arq|audio):([^:\]\n]*):([^\]\n]+)\]", RegexOptions.Compiled);

    // imagens baixadas, por URL (compartilhadas entre janelas; null = falhou)
    private static readonly Dictionary<string, Image?> images = new();
    private static readonly HashSet<string> loading = new();

    private static readonly Font LinkFont = new(Theme.Normal, FontStyle.Underline);
    private readonly ChatService chat;
    private string? shownKey;

    /// <summary>Chamado quando uma imagem termina de baixar (a janela refaz a lista).</summary>
    public Action? RebuildCallback;
    public event Action<int, string>? SenderClicked; // userId, nome
    public event Action<ChatMessage>? ReplyRequested;

    public MessageList(ChatService chat)
    {
        this.chat = chat;
        AutoScroll = true;
        BackColor = Theme.Background;
        DoubleBuffered = true;
    }

    /// <summary>
    /// Lets ImageFor show the image without downloading it; replaces any earlier entry.
    /// </summary>
    public void PrecacheImage(string url, byte[] bytes) => images[url] = Decode(bytes);

    private static Image? Decode(byte[]? bytes)
    {
        if (bytes == null) return null;
        try
        {
            // copia para um Bitmap próprio: o do stream depende do stream aberto
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }
        catch { return null; }
    }

    public void Rebuild(string key)
    {
        if (key == null) return;
        // fica no fim quando já estava no fim (ou trocou de canal); senão mantém a posição
        bool bottom = key != shownKey || -AutoScrollPosition.Y + ClientSize.Height >= DisplayRectangle.Height - 40;
        // AutoScrollPosition reads back as negative, so it is negated here and captured before the
        // reset below.
        int keep = -AutoScrollPosition.Y;
        shownKey = key;
        SuspendLayout();
        // Copied with ToList because disposing a child removes it from Controls while iterating.
        foreach (var c in Controls.Cast<Control>().ToList()) c.Dispose();
        Controls.Clear();
        // Child locations are relative to the current scroll offset, so it is reset to zero to
        // make every y computed below absolute.
        AutoScrollPosition = Point.Empty;
        int width = ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        // Bubbles take at most 70% of the width, never less than 200; for example, a width of 1000
        // gives 700.
        int maxW = Math.Max(200, width * 7 / 10);
        int y = 12;
        foreach (var m in chat.Messages(key))
            y = AddMessage(m, y, width, maxW) + 12;
        // espaço no fim para o último item não colar na borda
        Controls.Add(new Panel { Bounds = new Rectangle(0, y, 1, 1), BackColor = BackColor });
        ResumeLayout(true);
        // Applied after ResumeLayout so the new content height is known; a y past the end is
        // clamped to the bottom.
        AutoScrollPosition = new Point(0, bottom ? y : keep);
    }

    private int AddMessage(ChatMessage m, int y, int width, int maxW)
    {
        bool mine = m.De == chat.MyId;
        var bubble = mine ? Theme.AccentLight : Theme.Surface;
        int left = 14, right = width - 14;

        // cabeçalho: nome (clique abre a conversa direta), hora e "Responder"
        var local = m.Quando.LocalDateTime;
        var name = Ui.Label(mine ? "Você" : m.DeNome, Theme.Bold, mine ? Theme.Text : Theme.Accent);
        var time = Ui.Label(local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd/MM HH:mm"), Theme.Small, Theme.MutedText);
        var reply = new LinkLabel { Text = "Responder", AutoSize = true, Font = Theme.Small, LinkColor = Theme.MutedText, ActiveLinkColor = Theme.Accent, LinkBehavior = LinkBehavior.HoverUnderline };
        reply.LinkClicked += (_, _) => ReplyRequested?.Invoke(m);
        if (!mine)
        {
            name.Cursor = Cursors.Hand;
            name.Click += (_, _) => SenderClicked?.Invoke(m.De, m.DeNome);
        }
        var head = mine ? new Control[] { reply, time, name } : new Control[] { name, time, reply };
        // Own messages are right-aligned: the sum includes a 6 px gap after each item, matching
        // the advance in the loop.
        int hx = mine ? right - head.Sum(c => c.PreferredSize.Width + 6) : left;
        foreach (var c in head)
        {
            c.Location = new Point(hx, y + (c == name ? 0 : 2));
            Controls.Add(c);
            hx += c.PreferredSize.Width + 6;
        }
        y += 22;

        var text = m.Texto;
        var lines = text.Split('\n').ToList();
        // A quote needs at least one more line; a single line starting with "> " stays plain text.
        if (lines.Count > 1 && lines[0].StartsWith("> "))
        {
            // citação da mensagem respondida
            var q = new Label
            {
                Text = lines[0][2..], AutoSize = false, AutoEllipsis = true, Font = Theme.Small, ForeColor = Theme.MutedText,
                BackColor = Theme.Key, Padding = new Padding(10, 0, 6, 0), TextAlign = ContentAlignment.MiddleLeft,
            };
            q.Size = new Size(Math.Min(maxW, q.PreferredSize.Width + 12), 24);
            q.Location = new Point(mine ? right - q.Width : left, y);
            q.Paint += (_, pe) => { using var b = new SolidBrush(Theme.Accent); pe.Graphics.FillRectangle(b, 0, 0, 3, q.Height); };
            Controls.Add(q);
            y += q.Height + 2;
            lines.RemoveAt(0);
            text = string.Join("\n", lines);
        }

        if (EmojiSet.IsSticker(text, out var sticker))
            return Place(new Picture(EmojiSet.Image(sticker)) { Size = new Size(110, 110) }, mine, left, right, y);
        if (EmojiSet.EmojiOnly(text, out var codes))
        {
            int x = 0;
            foreach (var code in codes)
            {
                var p = new Picture(EmojiSet.Image(code)) { Size = new Size(48, 48) };
                // Own emojis are right-aligned using the 52 px step per emoji.
                p.Location = new Point((mine ? right - 52 * codes.Count : left) + x, y);
                Controls.Add(p);
                x += 52;
            }
            return y + 48;
        }

        // texto em trechos; cada marcador de anexo numa linha própria
        var run = new List<string>();
        int yy = y;
        void Flush()
        {
            // Trimming drops the blank lines left around attachment lines; an empty run adds
            // nothing.
            var t = string.Join("\n", run).Trim('\n');
            run.Clear();
            if (t.Length == 0) return;
            var panel = new EmojiTextPanel(t, Theme.Normal, Theme.Text) { BackColor = bubble };
            int natural = t.Split('\n').Max(l => TextRenderer.MeasureText(l, Theme.Normal).Width) + 48;
            // Width is the widest line plus 48, kept between 60 and maxW.
            int w = Math.Min(maxW, Math.Max(60, natural));
            panel.Size = new Size(w, panel.CalcHeight(w));
            yy = Place(panel, mine, left, right, yy) + 2;
        }
        foreach (var line in lines)
        {
            var tag = TagRx.Match(line.Trim());
            // Only a tag spanning the whole trimmed line becomes an attachment; otherwise the line
            // stays in the text run.
            if (!tag.Success || tag.Length != line.Trim().Length) { run.Add(line); continue; }
            Flush();
            string kind = tag.Groups[1].Value, fname = tag.Groups[2].Value, url = tag.Groups[3].Value;
            if (kind == "img") yy = Place(ImageFor(url), mine, left, right, yy) + 2;
            else
            {
                // link: baixa e abre (LinkLabel com Padding corta o texto no Mono)
                var link = new Label
                {
                    Text = (kind == "audio" ? "🎤 Áudio: " : "📄 ") + fname, AutoSize = false, Font = LinkFont, BackColor = bubble,
                    ForeColor = Theme.Accent, Padding = new Padding(12, 0, 12, 0), TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.Hand,
                };
                link.Size = new Size(Math.Min(maxW, link.PreferredSize.Width + 24), 38);
                link.Click += async (_, _) => await OpenFileAsync(url, fname);
                yy = Place(link, mine, left, right, yy) + 2;
            }
        }
        Flush();
        // Undoes the 2 px gap added after the last item.
        return yy - 2;
    }

    private int Place(Control c, bool mine, int left, int right, int y)
    {
        c.Location = new Point(mine ? right - c.Width : left, y);
        Controls.Add(c);
        return y + c.Height;
    }

    /// <summary>A imagem do anexo (baixada uma vez); clique abre em tela cheia.</summary>
    private Control ImageFor(string url)
    {
        if (!images.TryGetValue(url, out var img))
        {
            // Add returns false while a download for this URL is running, so each URL is
            // downloaded once across all lists.
            if (loading.Add(url)) _ = DownloadImageAsync(url);
            return new Label { Text = "Carregando imagem…", Font = Theme.Small, ForeColor = Theme.MutedText, Size = new Size(160, 40), TextAlign = ContentAlignment.MiddleLeft };
        }
        if (img == null)
            return new Label { Text = "Imagem indisponível", Font = Theme.Small, ForeColor = Theme.MutedText, Size = new Size(160, 40), TextAlign = ContentAlignment.MiddleLeft };
        // cabe em 280×220 sem distorcer
        float fit = Math.Min(1f, Math.Min(280f / img.Width, 220f / img.Height));
        // At least 1 px per side so very thin images don't end up with a zero size.
        var p = new Picture(img) { Size = new Size(Math.Max(1, (int)(img.Width * fit)), Math.Max(1, (int)(img.Height * fit))), Cursor = Cursors.Hand };
        p.Click += (_, _) => new ImageViewerForm(img).Show(FindForm());
        return p;
    }

    private async Task DownloadImageAsync(string url)
    {
        var bytes = await chat.DownloadAsync(url);
        // Stored before removing from loading, so ImageFor never sees the URL as neither cached
        // nor loading; a null result stays "unavailable".
        images[url] = Decode(bytes);
        loading.Remove(url);
        // The callback runs through BeginInvoke on the control's thread, and only if the control
        // still has a handle.
        if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => RebuildCallback?.Invoke()));
    }

    /// <summary>Baixa o arquivo para a pasta temporária e abre com o programa do sistema.</summary>
    private async Task OpenFileAsync(string url, string fname)
    {
        var bytes = await chat.DownloadAsync(url);
        if (bytes == null) { MessageBox.Show(FindForm(), "Não foi possível baixar o arquivo.", "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var dir = Path.Combine(Path.GetTempPath(), "FentaNor");
        Directory.CreateDirectory(dir);
        // GetFileName keeps only the name so the file stays inside dir; the same name overwrites
        // the earlier copy.
        var path = Path.Combine(dir, Path.GetFileName(fname));
        File.WriteAllBytes(path, bytes);
        // Failures to open, such as no associated program, are ignored.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    /// <summary>Desenha uma imagem ajustada ao tamanho (emoji, figurinha, foto).</summary>
    private sealed class Picture : Control
    {
        private readonly Image? img;
        public Picture(Image? img)
        {
            this.img = img;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Background;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (img != null) EmojiSet.DrawImage(e.Graphics, img, ClientRectangle);
        }
    }
}
