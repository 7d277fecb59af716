/*
 * Builds a non-activating, always-on-top notice popup with a colored, draggable header chosen by
 * notice type, a body holding a message, an image or both in two steps, and a footer with an
 * optional sender name and one button. The constructor picks the mode from which of the text and
 * image URL are non-blank, creates both body controls once, and sizes and centers the window;
 * MostrarSlide swaps which control sits in the body. The image arrives preloaded or from
 * LoadImageAsync, which hands it to the ImageSlot on the UI thread. The popup closes after the
 * final button raises Confirmed, through ForceDismiss, or for a non-user close reason.
 */
using System.Drawing.Drawing2D;

namespace FentaNor.UI;

// ═════════════════════════════════════════════════════════════════════════════
// NoticePopupForm — popup standalone do comunicado.
//
//   Titulo + banner do tipo (cores) → [mensagem e/ou imagem] → rodape com
//   "ENVIADO POR" + nome a esquerda e botao de confirmacao a direita.
//
// Modos:
//   Texto   — mensagem (EmojiTextPanel).
//   Imagem  — imagem ajustada a altura disponivel.
//   Slides  — mensagem e imagem em duas etapas (ordem definida por ordemSlide).
//
// Sem foco (nao rouba do app de trabalho). Arrastavel pelo banner.
// Fecha ao confirmar leitura (botao) ou via ForceDismiss.
// ═════════════════════════════════════════════════════════════════════════════
internal sealed class NoticePopupForm : Form
{
    public int NoticeId { get; }
    /// <summary>
    /// Raised with NoticeId when the final button is clicked, just before the form closes;
    /// ForceDismiss does not raise it.
    /// </summary>
    public event Action<int>? Confirmed;

    private const int POPUP_W    = 510;
    private const int HEADER_H   = 72;   // barra de tipo/titulo (colorida)
    private const int FOOTER_H   = 84;   // rodape (assinatura + botao)
    /// <summary>
    /// These are the bounds for the body height; a short working area lowers the upper bound, but
    /// never below BODY_MIN_H.
    /// </summary>
    private const int BODY_MIN_H = 120;
    private const int BODY_MAX_H = 560;

    private enum Modo { Texto, Imagem, Slides }

    private readonly string _tipo, _titulo, _mensagem, _imagemUrl, _assinatura;
    /// <summary>
    /// One client is shared by every popup; a download that takes more than 10 seconds fails, and
    /// the slot then shows its unavailable message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Color _barColor, _accentColor;
    private readonly string _botaoFinalTxt;
    private readonly Modo _modo;
    /// <summary>
    /// True when ordemSlide is "imagem" in any letter case, which puts the image on slide 0 in
    /// Slides mode.
    /// </summary>
    private readonly bool _primeiraEhImagem;

    private int _slide;  // 0 ou 1 (apenas modo Slides)

    // Controles do corpo (create-once, swap visibility)
    private EmojiTextPanel? _msgPanel;
    private ImageSlot?       _imgSlot;

    // Footer
    private Panel?  _body;
    private Button? _btn;
    private Panel?  _footer;
    private Label?  _lblAssinaturaNome;

    /// <summary>
    /// OnFormClosing checks this flag: until it is set, user-initiated closes are cancelled.
    /// </summary>
    private bool _confirmed;

    // ── Win32 ────────────────────────────────────────────────────────────────
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    /// <summary>
    /// Holds the cursor position relative to the form's top-left corner, captured when the left
    /// button is pressed.
    /// </summary>
    private Point _dragOffset;

    public NoticePopupForm(
        int id, string tipo, string titulo, string mensagem,
        string imagemUrl = "", string assinatura = "",
        string ordemSlide = "", Image? preloadedImage = null)
    {
        NoticeId              = id;
        _tipo                 = tipo ?? "";
        _titulo               = string.IsNullOrWhiteSpace(titulo) ? "Aviso" : titulo;
        _mensagem             = mensagem ?? "";
        _imagemUrl            = imagemUrl ?? "";
        _assinatura           = assinatura ?? "";
        _primeiraEhImagem     = string.Equals(ordemSlide, "imagem",
                                              StringComparison.OrdinalIgnoreCase);

        // A tipo value that is unknown or differently cased gets the informacao style. The tuple
        // supplies the header and button color, the icon square color, the icon text, the type
        // label and the final button text.
        var (barC, accentC, icon, rotuloTipo, botaoFinal) = Estilo(_tipo);
        _barColor      = barC;
        _accentColor   = accentC;
        _botaoFinalTxt = botaoFinal;

        bool hasTxt = !string.IsNullOrWhiteSpace(_mensagem);
        bool hasImg = !string.IsNullOrWhiteSpace(_imagemUrl);
        // Text and image together make Slides, an image alone makes Imagem, and anything else
        // makes Texto; when both are blank, the body stays empty.
        _modo = hasTxt && hasImg ? Modo.Slides
              : hasImg          ? Modo.Imagem
                                : Modo.Texto;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.Manual;
        TopMost         = true;
        ShowInTaskbar   = false;
        BackColor       = Color.White;
        Font            = new Font("Segoe UI", 9.5f);
        Width           = POPUP_W;
        Padding         = Padding.Empty;

        // Cria controles de corpo
        if (hasTxt)
        {
            _msgPanel = new EmojiTextPanel(
                _mensagem,
                new Font("Segoe UI", 10.5f),
                Color.FromArgb(40, 45, 60))
            { Dock = DockStyle.Fill };
        }
        if (hasImg)
        {
            _imgSlot = new ImageSlot(_imagemUrl) { Dock = DockStyle.Fill };
            // The viewer receives the slot's own image object and is owned by this popup; a
            // failure to open it is ignored.
            _imgSlot.Clicked += img =>
            {
                if (img is null) return;
                try { new ImageViewerForm(img).Show(this); } catch { }
            };
        }

        // nos slides, o passo que saiu da tela não está no form: é descartado junto com ele
        Disposed += (_, _) => { _msgPanel?.Dispose(); _imgSlot?.Dispose(); };
        _body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        // Slide 0 is the message unless ordemSlide chose the image first.
        MostrarSlide(0);

        BuildFooter();

        var header = BuildHeader(icon, rotuloTipo);

        // The Fill body is added before the docked header and footer, so WinForms docks those two
        // to their edges first and the body takes the space between them.
        Controls.Add(_body);
        Controls.Add(_footer!);
        Controls.Add(header);

        // Carrega a imagem (pre-carregada ou via download)
        if (hasImg && _imgSlot is not null)
        {
            // SetImage takes over the preloaded image, so the slot disposes it when it is replaced
            // or when the slot is disposed.
            if (preloadedImage is not null)
                _imgSlot.SetImage(preloadedImage);
            else
                _ = LoadImageAsync(_imagemUrl, _imgSlot);
        }

        // This call runs before the window handle exists, so only size and position apply here;
        // the Shown handler sets the first rounded region.
        AjustarTamanhoEPosicao();

        // Shape arredondada
        Shown += (_, _) =>
        {
            // The +1 on width and height keeps the right and bottom edges from being clipped,
            // because the GDI region excludes its right/bottom bounds.
            // Region.FromHrgn copies the region, so the GDI handle is deleted right after.
            try { var hrgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 12, 12); Region = Region.FromHrgn(hrgn); DeleteObject(hrgn); }
            catch { }
        };
    }

    // ── Header (banner de tipo, arrastavel) ──────────────────────────────────
    private Panel BuildHeader(string iconChar, string rotuloTipo)
    {
        var header = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = HEADER_H,
            BackColor = _barColor
        };
        // Every header child is made draggable as well, so pressing anywhere on the banner moves
        // the popup.
        Drag(header);

        var iconPanel = new Panel
        {
            Size      = new Size(HEADER_H, HEADER_H),
            BackColor = _accentColor
        };
        // Fills the square with the accent color and centers the icon text on it in white.
        iconPanel.Paint += (_, pe) =>
        {
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var bg = new SolidBrush(_accentColor);
            pe.Graphics.FillRectangle(bg, 0, 0, iconPanel.Width, iconPanel.Height);
            using var font  = new Font("Segoe UI", 22f, FontStyle.Bold);
            using var sf    = new StringFormat { Alignment = StringAlignment.Center,
                                                 LineAlignment = StringAlignment.Center };
            pe.Graphics.DrawString(iconChar, font, Brushes.White,
                new RectangleF(0, 0, HEADER_H, HEADER_H), sf);
        };
        Drag(iconPanel);

        var lblTipo = new Label
        {
            Text      = rotuloTipo.ToUpperInvariant(),
            AutoSize  = false,
            Size      = new Size(POPUP_W - HEADER_H - 20, 22),
            Location  = new Point(HEADER_H + 6, 10),
            Font      = new Font("Segoe UI", 7.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(210, 255, 255, 255),
            BackColor = Color.Transparent
        };
        Drag(lblTipo);

        var lblTitulo = new Label
        {
            Text      = _titulo,
            AutoSize  = false,
            Size      = new Size(POPUP_W - HEADER_H - 20, 32),
            Location  = new Point(HEADER_H + 6, 30),
            Font      = new Font("Segoe UI Semibold", 13f),
            ForeColor = Color.White,
            BackColor = Color.Transparent
        };
        Drag(lblTitulo);

        header.Controls.Add(iconPanel);
        header.Controls.Add(lblTipo);
        header.Controls.Add(lblTitulo);

        return header;
    }

    // ── Footer (assinatura + botao) ──────────────────────────────────────────
    private void BuildFooter()
    {
        _footer = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = FOOTER_H,
            BackColor = Color.FromArgb(250, 251, 253)  // cinza imperceptivel
        };
        // Draws a 1 px separator along the footer's top edge.
        _footer.Paint += (_, pe) =>
        {
            using var border = new Pen(Color.FromArgb(218, 222, 232), 1f);
            pe.Graphics.DrawLine(border, 0, 0, _footer.Width, 0);
        };

        // ENVIADO POR  + nome
        if (!string.IsNullOrWhiteSpace(_assinatura))
        {
            // The sender block exists only for a non-blank signature; otherwise _lblAssinaturaNome
            // stays null and PosicionarFooter leaves its width alone.
            var lblTag = new Label
            {
                Text      = "ENVIADO POR",
                AutoSize  = false,
                Location  = new Point(22, 14),
                Size      = new Size(240, 14),
                Font      = new Font("Segoe UI", 7.25f, FontStyle.Bold),
                ForeColor = Color.FromArgb(120, 130, 145),
                BackColor = Color.Transparent
            };
            _lblAssinaturaNome = new Label
            {
                Text      = _assinatura,
                AutoSize  = false,
                Location  = new Point(22, 30),
                Size      = new Size(240, 44),
                Font      = new Font("Segoe UI Semibold", 10.75f),
                ForeColor = Color.FromArgb(40, 45, 60),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopLeft
            };
            _footer.Controls.Add(lblTag);
            _footer.Controls.Add(_lblAssinaturaNome);
        }

        // Botao direita
        _btn = new Button
        {
            BackColor = _barColor,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font      = new Font("Segoe UI Semibold", 10f),
            Size      = new Size(140, 40),
            Cursor    = Cursors.Hand
        };
        _btn.FlatAppearance.BorderSize = 0;
        _btn.Click += (_, _) => OnBtnClick();
        // Sets the first text and width now; the footer has no final width yet, so the Resize
        // handler repositions the button once layout sizes the footer.
        AtualizarBotao();

        _footer.Resize += (_, _) => PosicionarFooter();
        _footer.Controls.Add(_btn);
    }

    // ── Slides ───────────────────────────────────────────────────────────────
    private void MostrarSlide(int slide)
    {
        if (_body is null) return;
        _slide = slide;
        // Only one step is in the body at a time; the control that is removed stays alive in its
        // field for the next switch.
        _body.Controls.Clear();

        // In Slides mode the message is slide 0, or slide 1 when _primeiraEhImagem is set, and the
        // image takes the other slide.
        bool showMsg = _modo switch
        {
            Modo.Texto  => true,
            Modo.Imagem => false,
            Modo.Slides => _primeiraEhImagem ? slide == 1 : slide == 0,
            _ => true
        };

        if (showMsg && _msgPanel is not null)
        {
            _msgPanel.Visible = true;
            _body.Controls.Add(_msgPanel);
        }
        else if (_imgSlot is not null)
        {
            _imgSlot.Visible = true;
            _body.Controls.Add(_imgSlot);
        }
    }

    private void PosicionarFooter()
    {
        if (_btn is null || _footer is null) return;
        // Botao sempre alinhado a direita com margem de 20px
        _btn.Left = _footer.Width - _btn.Width - 20;
        _btn.Top  = (_footer.Height - _btn.Height) / 2;

        // Label de assinatura: largura = tudo que sobra antes do botao
        if (_lblAssinaturaNome is not null)
        {
            // Example: a 510 px footer and a 140 px button put the button at left 350 and top 22,
            // and the name label at left 22 gets 350 - 22 - 16 = 312 px, never less than 80.
            int available = Math.Max(80, _btn.Left - _lblAssinaturaNome.Left - 16);
            _lblAssinaturaNome.Width = available;
        }
    }

    private void AtualizarBotao()
    {
        if (_btn is null) return;
        // On slide 0 of Slides the button advances; otherwise it shows the type's final text.
        bool slidesFirst = _modo == Modo.Slides && _slide == 0;
        _btn.Text = slidesFirst ? "Avançar  ▶" : _botaoFinalTxt;

        // Mede a largura real do texto para nao cortar
        using var mf = new Font("Segoe UI Semibold", 10f);
        // Measures the text with a font matching the button's and adds 36 px of padding, never
        // going below 140 px; PosicionarFooter then realigns the button to its new width.
        int btnW = Math.Max(140, TextRenderer.MeasureText(_btn.Text, mf).Width + 36);
        _btn.Size = new Size(btnW, 40);
        PosicionarFooter();
    }

    private void OnBtnClick()
    {
        bool slidesFirst = _modo == Modo.Slides && _slide == 0;
        // Advancing swaps the body, relabels the button and resizes the popup, since the second
        // step may need a different height.
        if (slidesFirst) { MostrarSlide(1); AtualizarBotao(); AjustarTamanhoEPosicao(); return; }
        // Set before Close so that OnFormClosing does not cancel this close.
        _confirmed = true;
        Confirmed?.Invoke(NoticeId);
        Close();
    }

    private void AjustarTamanhoEPosicao()
    {
        Rectangle wa = Screen.PrimaryScreen?.WorkingArea
                       ?? new Rectangle(0, 0, 1366, 768);
        // Example: a 1040 px working area gives 1040 - 72 - 84 - 60 = 824, which is capped to 560;
        // a 600 px area gives 384.
        int maxBodyH = Math.Max(BODY_MIN_H, Math.Min(BODY_MAX_H,
                                    wa.Height - HEADER_H - FOOTER_H - 60));

        // Uses the same slide-to-content mapping as MostrarSlide, seen from the image side.
        bool isImageView = _modo switch
        {
            Modo.Texto  => false,
            Modo.Imagem => true,
            Modo.Slides => (_primeiraEhImagem ? _slide == 0 : _slide == 1),
            _           => false
        };

        int bodyH;
        if (isImageView && _imgSlot is not null)
        {
            // Matches the 20 px side margins that ImageSlot keeps when painting.
            int availW = POPUP_W - 40;
            bodyH = _imgSlot.CalcPreferredHeight(availW, maxBodyH);
        }
        else if (_msgPanel is not null)
        {
            int needed = _msgPanel.CalcHeight(POPUP_W);
            bodyH = Math.Max(BODY_MIN_H, Math.Min(maxBodyH, needed));
        }
        else
        {
            bodyH = BODY_MIN_H;
        }

        int totalH = HEADER_H + bodyH + FOOTER_H;
        // The window is kept at least 276 px tall and at most 40 px shorter than the working area.
        // Example: a 300 px body gives 72 + 300 + 84 = 456.
        totalH = Math.Max(HEADER_H + FOOTER_H + BODY_MIN_H, Math.Min(wa.Height - 40, totalH));

        SuspendLayout();
        // Each call re-centers the window, so a popup moved by dragging returns to the middle
        // after a slide change or a late image load.
        Size = new Size(POPUP_W, totalH);
        // Centraliza na area de trabalho
        Location = new Point(
            wa.X + (wa.Width  - Width)  / 2,
            wa.Y + (wa.Height - Height) / 2);

        ResumeLayout(true);

        if (IsHandleCreated)
        {
            // Rebuilds the rounded region for the new size once a handle exists; before that, the
            // Shown handler does this.
            try { var hrgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 12, 12); Region = Region.FromHrgn(hrgn); DeleteObject(hrgn); }
            catch { }
        }
    }

    // ── Image loader ─────────────────────────────────────────────────────────
    private async Task LoadImageAsync(string url, ImageSlot slot)
    {
        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
            // why the slot is updated through BeginInvoke.
            using var resp = await Http.GetAsync(url).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"HTTP {(int)resp.StatusCode}");
            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (bytes is null || bytes.Length == 0) throw new Exception("bytes vazios");
            using var ms  = new System.IO.MemoryStream(bytes);
            using var tmp = Image.FromStream(ms);
            var copy = new Bitmap(tmp);   // bitmap independente do MemoryStream
            // If the popup is already gone, the decoded copy is released here instead of being
            // handed over.
            if (IsDisposed) { copy.Dispose(); return; }
            BeginInvoke(new Action(() =>
            {
                try
                {
                    // The slot takes ownership of the copy. The popup is resized only if the image
                    // is the step currently on screen; otherwise the next slide change sizes for
                    // it.
                    slot.SetImage(copy);
                    bool isImageView = _modo switch
                    {
                        Modo.Imagem => true,
                        Modo.Slides => (_primeiraEhImagem ? _slide == 0 : _slide == 1),
                        _           => false
                    };
                    if (isImageView) AjustarTamanhoEPosicao();
                }
                catch { copy.Dispose(); }
            }));
        }
        catch (Exception ex)
        {
            MainForm.NoticeImgLog("fallback-download falhou", url, ex);
            try
            {
                // The check is repeated inside the callback because the popup can close between
                // posting the callback and running it; an exception from BeginInvoke itself is
                // swallowed.
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    slot.SetFailed();
                }));
            }
            catch { }
        }
    }

    // ── Fechamento forcado ───────────────────────────────────────────────────
    public void ForceDismiss()
    {
        // Marks the popup as confirmed only so that Close goes through; Confirmed is not raised.
        _confirmed = true;
        try { Close(); } catch { }
    }

    // ── Drag ─────────────────────────────────────────────────────────────────
    private void Drag(Control ctrl)
    {
        ctrl.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var screen = ctrl.PointToScreen(e.Location);
            // Example: a press at screen (600, 300) with the form at (500, 200) stores (100, 100);
            // moving the cursor to (650, 340) then puts the form at (550, 240).
            _dragOffset = new Point(screen.X - Left, screen.Y - Top);
        };
        ctrl.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var screen = ctrl.PointToScreen(e.Location);
            Location = new Point(screen.X - _dragOffset.X, screen.Y - _dragOffset.Y);
        };
    }

    // ── Exibicao ─────────────────────────────────────────────────────────────
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            // Together with ShowWithoutActivation, the no-activate style keeps the popup from
            // taking focus when it is shown or clicked.
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x20000;   // CS_DROPSHADOW
            cp.ExStyle    |= 0x8000000; // WS_EX_NOACTIVATE
            return cp;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only user-initiated closes are blocked before confirmation; closes for other reasons,
        // such as application exit, go ahead.
        if (!_confirmed && e.CloseReason == CloseReason.UserClosing)
        { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }

    // ── Estilo por tipo ──────────────────────────────────────────────────────
    private static (Color barColor, Color accentColor, string icon,
                    string rotuloTipo, string botaoFinal)
        Estilo(string tipo) => tipo switch
        {
            "informacao" => (Color.FromArgb(59,130,246),   Color.FromArgb(37,99,235),   "i",   "Informação", "OK"),
            "aviso"      => (Color.FromArgb(245,158,11),   Color.FromArgb(202,122,0),   "!",   "Aviso",      "Ciente"),
            "atencao"    => (Color.FromArgb(249,115,22),   Color.FromArgb(210,82,0),    "!",   "Atenção",    "Ciente"),
            "alerta"     => (Color.FromArgb(239,68,68),    Color.FromArgb(200,30,30),   "!!",  "Alerta",     "Entendido"),
            "perigo"     => (Color.FromArgb(220,38,38),    Color.FromArgb(160,20,20),   "!!",  "Perigo",     "Confirmar Leitura"),
            "urgente"    => (Color.FromArgb(159,18,57),    Color.FromArgb(110,10,35),   "!!",  "Urgente",    "Confirmar Leitura"),
            _            => (Color.FromArgb(59,130,246),   Color.FromArgb(37,99,235),   "i",   "Informação", "OK")
        };
}
