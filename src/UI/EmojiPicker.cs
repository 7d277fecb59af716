/*
 * Popup that shows a grid of emoji or sticker buttons under two tabs and reports the pick through
 * EmojiChosen or StickerChosen. The constructor builds a card with a tab row and a scrolling grid,
 * hosts it as the dropdown's only item, and fills the emoji tab. Fill rebuilds the grid for either
 * tab from EmojiSet, disposing the previous buttons. When the window handle is created, DWM is
 * asked for rounded corners and a themed border. On close, any keyboard capture still pointing at
 * this picker is released.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace FentaNor.UI;

/// <summary>
/// Seletor de emojis: card claro com borda arredondada, abas
/// "Emojis" / "Figurinhas" (sticker pack próprio) e botões modernos.
/// </summary>
internal sealed class EmojiPicker : ToolStripDropDown
{
    /// <summary>
    /// Raised with the item's text while the picker stays open, so several emojis can be picked in
    /// a row.
    /// </summary>
    public event Action<string> EmojiChosen;
    /// <summary>
    /// Raised with the sticker's code after the picker has been closed.
    /// </summary>
    public event Action<string> StickerChosen;

    private readonly ToolTip tips = new() { InitialDelay = 300 };
    private readonly FlowLayoutPanel grid;
    private readonly FlatButton tabEmoji, tabSticker;

    public EmojiPicker(Control owner)
    {
        Renderer = new CleanRenderer();
        BackColor = Theme.Surface;

        // Sizes go through Dp, the owner's logical-to-device conversion, so the card scales with
        // the owner's DPI.
        Panel card = new() { Size = new Size(Dp(330), Dp(280)), BackColor = Theme.Surface };

        // abas
        FlowLayoutPanel tabs = new()
        {
            Dock = DockStyle.Top,
            Height = Dp(40),
            Padding = new Padding(Dp(8), Dp(6), Dp(8), 0),
            BackColor = Theme.Surface,
            WrapContents = false,
        };
        tabs.Paint += (_, pe) =>
        {
            using Pen pen = new(Theme.Border);
            // Draws a one-pixel separator along the bottom edge of the tab row.
            pe.Graphics.DrawLine(pen, 0, tabs.Height - 1, tabs.Width, tabs.Height - 1);
        };
        tabEmoji = Tab("Emojis");
        tabSticker = Tab("Figurinhas");

        grid = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(Dp(6)),
            BackColor = Theme.Surface,
        };

        card.Controls.Add(grid);
        // The tab row is added after the grid, so it docks to the top first and the Fill grid
        // takes the remaining space.
        card.Controls.Add(tabs);
        tabEmoji.Click += (_, _) => Fill(false, owner);
        tabSticker.Click += (_, _) => Fill(true, owner);
        Disposed += (_, _) => tips.Dispose();

        // With AutoSize off, the host keeps exactly the card's size.
        Items.Add(new ToolStripControlHost(card) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = card.Size });
        Padding = Padding.Empty;
        Fill(false, owner);

        int Dp(int v) => owner.LogicalToDeviceUnits(v);
        FlatButton Tab(string text)
        {
            FlatButton b = new()
            {
                Text = text,
                Width = Dp(100),
                Height = Dp(28),
                Radius = 8,
                BaseColor = Theme.Surface,
                Font = Theme.Bold,
                Margin = new Padding(0, 0, Dp(6), 0),
            };
            tabs.Controls.Add(b);
            return b;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int pref = DWMWCP_ROUND;
            // The HRESULTs are not checked; the catch handles only the call itself failing.
            DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
            int bc = ColorRef(Theme.Border);
            DwmSetWindowAttribute(Handle, DWMWA_BORDER_COLOR, ref bc, sizeof(int));
        }
        catch { /* DWM sem cantos arredondados (Windows antigo) */ }
    }

    /// <summary>Mono: Close() (a figurinha) deixa o seletor como Application.KeyboardCapture (só o clique fora
    /// solta), e o próximo clique depois do Dispose lança ObjectDisposedException; solta aqui.</summary>
    protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
    {
        base.OnClosed(e);
        // The property is non-public, so it is reached by reflection. If the runtime has no such
        // property, GetProperty returns null and nothing happens.
        var capture = typeof(Application).GetProperty("KeyboardCapture", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        if (capture?.GetValue(null) == this) capture.SetValue(null, null);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int val, int sz);
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34, DWMWCP_ROUND = 2;
    /// <summary>
    /// Packs a color as a Win32 COLORREF, 0x00BBGGRR: R=0x12, G=0x34, B=0x56 gives 0x563412.
    /// </summary>
    private static int ColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);

    private void Fill(bool stickers, Control owner)
    {
        tabEmoji.Checked = !stickers;
        tabSticker.Checked = stickers;
        grid.SuspendLayout();
        // ToArray takes a snapshot because disposing a child removes it from grid.Controls during
        // the loop. Clear then empties whatever is left.
        foreach (Control c in grid.Controls.OfType<Control>().ToArray()) c.Dispose();
        grid.Controls.Clear();

        // Stickers use 74 logical pixels per button, emojis 38.
        int sizePx = owner.LogicalToDeviceUnits(stickers ? 74 : 38);
        // Sticker codes are looked up with Find, and OfType drops null results, so codes that are
        // not found get no button.
        IEnumerable<EmojiSet.Item> items = stickers
            ? EmojiSet.Stickers.Select(EmojiSet.Find).OfType<EmojiSet.Item>()
            : EmojiSet.All;
        foreach (EmojiSet.Item it in items)
        {
            EmojiButton b = new(EmojiSet.Image(it.Code), it.Text)
            {
                Size = new Size(sizePx, sizePx),
                Margin = new Padding(1),
            };
            tips.SetToolTip(b, it.Name);
            b.Click += (_, _) =>
            {
                // The picker is closed before StickerChosen is raised, so it is already gone when
                // the handler runs.
                if (stickers) { Close(); StickerChosen?.Invoke(it.Code); }
                else EmojiChosen?.Invoke(it.Text);
            };
            grid.Controls.Add(b);
        }

        grid.ResumeLayout();
    }

    /// <summary>Sem borda nem margem de imagem.</summary>
    private sealed class CleanRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
    }

    sealed class EmojiButton : Control
    {
        readonly Image img;
        readonly string fallback;
        /// <summary>
        /// Set on mouse enter and cleared on leave; each change repaints the button to show or hide
        /// the highlight.
        /// </summary>
        bool hover;
        public EmojiButton(Image img, string fallback)
        {
            this.img = img;
            this.fallback = fallback;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                     | ControlStyles.AllPaintingInWmPaint, true);
            Cursor = Cursors.Hand;
            BackColor = Theme.Surface;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (hover)
                using (GraphicsPath p = Theme.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8))
                using (SolidBrush b = new(Theme.AccentLight)) g.FillPath(b, p);
            // A 38 px button gets a pad of 4 and a 30x30 image area; a 74 px button gets a pad of
            // 9 and a 56x56 area.
            int pad = Math.Max(3, Width / 8);
            Rectangle r = new(pad, pad, Width - 2 * pad, Height - 2 * pad);
            // Without an image, the fallback text is drawn centered across the whole control in an
            // emoji font.
            if (img != null) EmojiSet.DrawImage(g, img, r);
            else using (Font f = new("Segoe UI Emoji", 14))
                    TextRenderer.DrawText(g, fallback, f, ClientRectangle, Theme.Text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
