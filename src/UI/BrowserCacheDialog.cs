/*
 * Shows a borderless, always-on-top countdown prompt before browser data is cleared, and reports
 * the user's choice through Completed. The constructor builds a draggable header, a message area
 * with a countdown label, and a footer with Cancel and clear-now buttons. The timer starts only
 * when the form is shown. Each one-second tick lowers the remaining seconds, and at zero it takes
 * the same Finish(true) path as the clear-now button, while Cancel calls Finish(false). Finish
 * stops the timer, raises Completed and closes the form, and it is guarded so that a late tick or
 * a second click cannot report again.
 */
using System.Runtime.InteropServices;

namespace FentaNor.UI;

/// <summary>
/// Aviso (com contagem regressiva) exibido antes do FentaNor limpar o cache dos
/// navegadores a pedido do painel administrativo. Se não houver resposta até o
/// fim do timer, a limpeza é executada; "Cancelar" aborta.
/// </summary>
internal sealed class BrowserCacheDialog : Form
{
    /// <summary>
    /// Ticks on the UI thread once per second. It is not placed in a components container, so
    /// Dispose releases it explicitly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Seconds left before the automatic clear. The countdown label shows this value, and each tick
    /// decrements it.
    /// </summary>
    private int _seg = 30;
    /// <summary>
    /// Set by the first Finish call so that Completed fires at most once, even if a tick and a
    /// button click both arrive.
    /// </summary>
    private bool _done;
    public event Action<bool>? Completed; // true = limpar

    public BrowserCacheDialog()
    {
        var headerColor = Color.FromArgb(37, 99, 235);
        var accentColor = Color.FromArgb(29, 78, 216);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        Width = 480;
        Height = 270;
        Padding = Padding.Empty;

        // Barra de título customizada (arrastável).
        var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = headerColor };
        // The header, the icon and both labels share this handler, so pressing anywhere on the
        // blue bar starts a window move. ReleaseCapture frees the mouse from the clicked control,
        // and the caption hit-test message makes Windows run its own drag loop for the form.
        void DragMouseDown(object? _, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                try { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); }
                catch { } // sem user32 (Mono)
            }
        }
        header.MouseDown += DragMouseDown;
        var icon = new Panel { Size = new Size(64, 64), BackColor = accentColor };
        // Paints the square by hand: it fills the area with the accent color, then centers the
        // delete glyph in white over the full 64x64 area.
        icon.Paint += (_, pe) =>
        {
            pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var f = new Font("Segoe Fluent Icons", 22);
            using var brush = new SolidBrush(accentColor);
            pe.Graphics.FillRectangle(brush, 0, 0, 64, 64);
            pe.Graphics.DrawString(Glyphs.Delete, f, Brushes.White, new RectangleF(0, 0, 64, 64), fmt);
        };
        icon.MouseDown += DragMouseDown;
        var lbKicker = new Label
        {
            Text = "AÇÃO DO PAINEL",
            AutoSize = false,
            Size = new Size(410, 20),
            Location = new Point(70, 10),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(210, 255, 255, 255),
            BackColor = Color.Transparent
        };
        var lbTitle = new Label
        {
            Text = "Limpeza de cache dos navegadores",
            AutoSize = false,
            Size = new Size(410, 28),
            Location = new Point(70, 28),
            Font = new Font("Segoe UI Semibold", 13),
            ForeColor = Color.White,
            BackColor = Color.Transparent
        };
        lbKicker.MouseDown += DragMouseDown;
        lbTitle.MouseDown += DragMouseDown;
        header.Controls.Add(icon);
        header.Controls.Add(lbKicker);
        header.Controls.Add(lbTitle);

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 16, 22, 10) };
        var msg = new Label
        {
            Dock = DockStyle.Fill,
            Text = "O painel solicitou limpeza de histórico, cookies e cache dos\n" +
                   "navegadores Chrome, Edge e Firefox.\n\n" +
                   "Clique em Cancelar para abortar.",
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = Color.FromArgb(40, 45, 60)
        };
        // Starts by showing the full 30 seconds. The tick handler rewrites the same text as the
        // value drops.
        var countLbl = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            Text = $"Limpando em {_seg} segundos…",
            Font = new Font("Segoe UI Semibold", 10.5f),
            ForeColor = headerColor
        };
        // msg fills the space left above the bottom-docked countdown label, because the control
        // added last is docked first.
        content.Controls.Add(msg);
        content.Controls.Add(countLbl);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(250, 251, 253) };
        footer.Paint += (_, pe) =>
        {
            using var p = new Pen(Color.FromArgb(218, 222, 232));
            pe.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
        };
        var btnCancel = new Button
        {
            Text = "Cancelar",
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10),
            Size = new Size(120, 38),
            BackColor = Color.White,
            ForeColor = Color.FromArgb(40, 45, 60),
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 206, 215);
        btnCancel.FlatAppearance.BorderSize = 1;
        btnCancel.Click += (_, _) => Finish(false);
        var btnNow = new Button
        {
            Text = "Limpar agora",
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10),
            Size = new Size(150, 38),
            BackColor = headerColor,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        btnNow.FlatAppearance.BorderSize = 0;
        btnNow.Click += (_, _) => Finish(true);
        // Keeps both buttons right-aligned and vertically centered whenever the footer is resized.
        // On a 480-pixel-wide footer, btnNow.Left = 480 - 150 - 20 = 310 and Top = (64 - 38) / 2 =
        // 13, so btnCancel.Left = 310 - 120 - 10 = 180.
        footer.Resize += (_, _) =>
        {
            btnNow.Left = footer.Width - btnNow.Width - 20;
            btnNow.Top = (footer.Height - btnNow.Height) / 2;
            btnCancel.Left = btnNow.Left - btnCancel.Width - 10;
            btnCancel.Top = (footer.Height - btnCancel.Height) / 2;
        };
        footer.Controls.Add(btnNow);
        footer.Controls.Add(btnCancel);

        // Added in this order so that the header and footer claim their edges first, and the
        // content panel fills whatever space remains between them.
        Controls.Add(content);
        Controls.Add(footer);
        Controls.Add(header);

        // Clips the form to a rounded rectangle with 12-pixel corners, failing silently where
        // gdi32 is unavailable. It then brings the form forward and puts focus on Cancel, so
        // keyboard activation cancels rather than clears. The countdown starts only here, so the
        // user gets the full time once the prompt is visible.
        Shown += (_, _) =>
        {
            try { Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 12, 12)); } catch { }
            Activate();
            btnCancel.Focus();
            _timer.Start();
        };

        // The first tick shows 29. The 30th tick reaches 0 and runs Finish(true), which is the
        // same outcome as pressing the clear-now button.
        _timer.Tick += (_, _) =>
        {
            _seg--;
            countLbl.Text = $"Limpando em {_seg} segundos…";
            if (_seg <= 0) Finish(true);
        };
    }

    /// <summary>
    /// Ends the prompt exactly once. It stops the timer before raising Completed so that no further
    /// tick fires during the handler, and then it closes the form.
    /// </summary>
    private void Finish(bool ok)
    {
        if (_done) return;
        _done = true;
        _timer.Stop();
        Completed?.Invoke(ok);
        Close();
    }

    // --- Janela arrastável pelo cabeçalho via WM_NCLBUTTONDOWN/HTCAPTION. ---
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wP, IntPtr lP);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
    /// <summary>
    /// A non-client left-button-down message sent with the caption hit-test code, which Windows
    /// handles as a drag of the title bar.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    /// <summary>
    /// Disposes the timer only on explicit disposal, together with the form's own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
