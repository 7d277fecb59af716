/*
 * Shows a borderless, topmost confirmation window that counts down 30 seconds and then reports
 * through Completed whether the command should run. The constructor builds a draggable coloured
 * header, a message with a countdown label, and a footer with Cancelar and Executar agora buttons.
 * The timer starts on Shown and decrements _seg once a second. Reaching zero, or clicking Executar
 * agora, calls Finish(true), while Cancelar calls Finish(false). Finish is guarded by _done, so
 * Completed is raised at most once before the window closes.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace FentaNor.UI;

/// <summary>Confirmação (com contagem regressiva) antes de o painel desligar/reiniciar o PC —
/// mesmo visual dos demais diálogos (sombra, cantos arredondados, arrastável pelo cabeçalho).</summary>
internal sealed class SystemCommandDialog : Form
{
    /// <summary>
    /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the press as one on a title bar,
    /// starting a move of this borderless window.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 0x2;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int Msg, nint wP, nint lP);
    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);

    /// <summary>
    /// Raised only from Finish: true means execute, false means cancelled.
    /// </summary>
    public event Action<bool>? Completed; // true = executar, false = cancelado
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Seconds remaining; shown in the countdown label.
    /// </summary>
    private int _seg = 30;
    /// <summary>
    /// Set by the first Finish call so later clicks or ticks do nothing.
    /// </summary>
    private bool _done;

    public SystemCommandDialog(string cmd)
    {
        // Any cmd other than exactly "reiniciar" gets the shutdown wording and red colours.
        bool reboot = cmd == "reiniciar";
        Color accent = reboot ? Color.FromArgb(245, 158, 11) : Color.FromArgb(220, 38, 38);
        Color accentDark = reboot ? Color.FromArgb(202, 122, 0) : Color.FromArgb(160, 20, 20);
        string acao = reboot ? "Reinicialização" : "Desligamento";
        string verbo = reboot ? "reinicializar" : "desligar";

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = true;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);
        Width = 480; Height = 240;
        Padding = Padding.Empty;

        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = accent };
        // Releasing mouse capture first lets the sent message start the window move. Failures are
        // swallowed. The handler is attached to the header, logo, kicker and title, so all of them
        // drag the window.
        MouseEventHandler drag = (_, e) =>
        {
            if (e.Button == MouseButtons.Left) try { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (nint)HTCAPTION, 0); } catch { }
        };
        head.MouseDown += drag;

        var logo = new Panel { Size = new Size(64, 64), BackColor = accentDark };
        logo.Paint += (_, pe) =>
        {
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var font = new Font("Segoe UI", 20, FontStyle.Bold);
            using var brush = new SolidBrush(accentDark);
            pe.Graphics.FillRectangle(brush, 0, 0, 64, 64);
            pe.Graphics.DrawString("!", font, Brushes.White, new RectangleF(0, 0, 64, 64), sf);
        };
        logo.MouseDown += drag;

        var lbKicker = new Label
        {
            Text = "AÇÃO DO PAINEL", AutoSize = false, Size = new Size(410, 20), Location = new Point(70, 10),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = Color.FromArgb(210, 255, 255, 255), BackColor = Color.Transparent
        };
        var title = new Label
        {
            Text = $"{acao} do computador", AutoSize = false, Size = new Size(410, 28), Location = new Point(70, 28),
            Font = new Font("Segoe UI Semibold", 13f), ForeColor = Color.White, BackColor = Color.Transparent
        };
        lbKicker.MouseDown += drag; title.MouseDown += drag;
        head.Controls.Add(logo); head.Controls.Add(lbKicker); head.Controls.Add(title);

        // Fills whatever space the header and footer leave.
        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 16, 22, 0) };
        var body = new Label
        {
            Dock = DockStyle.Fill,
            Text = $"O painel solicitou {verbo} este computador.\n\n" +
                   "Clique em Cancelar para abortar.",
            Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(40, 45, 60)
        };
        var countLbl = new Label
        {
            Dock = DockStyle.Bottom, Height = 30,
            Text = $"Executando em {_seg} segundos…", Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = accent
        };
        content.Controls.Add(body);
        // countLbl is added last, so it docks first at the bottom, and body fills the remaining
        // space.
        content.Controls.Add(countLbl);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(250, 251, 253) };
        footer.Paint += (_, pe) =>
        {
            using var pen = new Pen(Color.FromArgb(218, 222, 232));
            pe.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };

        var btnCancel = new Button
        {
            Text = "Cancelar", FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10f), Size = new Size(120, 38),
            BackColor = Color.White, ForeColor = Color.FromArgb(40, 45, 60), Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 206, 215);
        btnCancel.FlatAppearance.BorderSize = 1;
        btnCancel.Click += (_, _) => Finish(false);

        var btnNow = new Button
        {
            Text = "Executar agora", FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10f), Size = new Size(150, 38),
            BackColor = accent, ForeColor = Color.White, Cursor = Cursors.Hand
        };
        btnNow.FlatAppearance.BorderSize = 0;
        btnNow.Click += (_, _) => Finish(true);

        // Right-aligns the buttons whenever the footer is resized. With a footer 480 wide:
        // btnNow.Left = 480 - 150 - 20 = 310, Top = (64 - 38) / 2 = 13, and btnCancel.Left = 310 -
        // 120 - 10 = 180.
        footer.Resize += (_, _) =>
        {
            btnNow.Left = footer.Width - btnNow.Width - 20;
            btnNow.Top = (footer.Height - btnNow.Height) / 2;
            btnCancel.Left = btnNow.Left - btnCancel.Width - 10;
            btnCancel.Top = (footer.Height - btnCancel.Height) / 2;
        };
        footer.Controls.Add(btnNow);
        footer.Controls.Add(btnCancel);

        // WinForms docks controls from the end of the collection backwards, so head and footer
        // claim their edges before content fills the middle.
        Controls.Add(content);
        Controls.Add(footer);
        Controls.Add(head);

        Shown += (_, _) =>
        {
            // Built once the window is shown, so the region uses its final size; the 12-px ellipse
            // rounds the corners. Failure leaves the window square.
            try { Region = Region.FromHrgn(CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 12, 12)); } catch { }
            Activate();
            // Focusing Cancelar means a key press that activates the focused button cancels rather
            // than executes.
            btnCancel.Focus();
            // The countdown starts only on display, not at construction.
            _timer.Start();
        };
        _timer.Tick += (_, _) =>
        {
            // The first tick shows 29; the 30th tick reaches 0 and executes.
            _seg--;
            countLbl.Text = $"Executando em {_seg} segundos…";
            if (_seg <= 0) Finish(true);
        };
    }

    /// <summary>
    /// Stops the timer before raising Completed so no further tick can re-enter; Close runs after
    /// the handlers return.
    /// </summary>
    private void Finish(bool ok)
    {
        if (_done) return;
        _done = true;
        _timer.Stop();
        Completed?.Invoke(ok);
        Close();
    }

    protected override CreateParams CreateParams
    {
        // ORs an extra class style into the base creation parameters; it applies when the window
        // handle is created.
        get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not registered with a components container, so it is disposed here
        // explicitly.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
