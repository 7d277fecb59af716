/*
 * Displays one image in a borderless, nearly opaque black topmost window sized to 90% of the
 * primary screen's working area and centered there. Escape, a click anywhere on the form, or the
 * corner button closes it, and the image is rescaled on every paint.
 */
using System.Drawing.Drawing2D;

namespace FentaNor.UI;

// ═════════════════════════════════════════════════════════════════════════════
// ImageViewerForm — janela 90%, fundo preto, fecha com Esc ou clique.
// ═════════════════════════════════════════════════════════════════════════════
internal sealed class ImageViewerForm : Form
{
    private readonly Image _img;

    public ImageViewerForm(Image img)
    {
        _img = img;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition   = FormStartPosition.CenterScreen;
        BackColor       = Color.Black;
        Opacity         = 0.94;
        ShowInTaskbar   = false;
        TopMost         = true;
        KeyPreview      = true;
        DoubleBuffered  = true;

        // Falls back to a 1280x720 area when there is no primary screen.
        var wa = Screen.PrimaryScreen?.WorkingArea
                 ?? new Rectangle(0, 0, 1280, 720);
        Size     = new Size((int)(wa.Width * 0.9), (int)(wa.Height * 0.9));
        Location = new Point(wa.X + (wa.Width - Width) / 2,
                             wa.Y + (wa.Height - Height) / 2);

        // KeyPreview routes Escape to the form before any child control handles it.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        MouseClick += (_, _) => Close();

        var btn = new Button
        {
            Text      = "✕",
            Size      = new Size(36, 36),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(40, 40, 40),
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 12f, FontStyle.Bold),
            Cursor    = Cursors.Hand,
            TabStop   = false
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.Click += (_, _) => Close();
        // The font was created for this button alone, so it is disposed along with the button.
        btn.Disposed += (_, _) => btn.Font.Dispose();
        btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The button sits 50 px from the right edge, and the top-right anchor keeps it there if
        // the form is resized.
        btn.Location = new Point(Width - 50, 14);
        Controls.Add(btn);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        float fx = (float)Width  / _img.Width;
        float fy = (float)Height / _img.Height;
        // Fits the image into the form and then shrinks it to 95%, so small images are enlarged
        // too. Example: a 1728x972 form and a 1000x500 image give fx 1.728, fy 1.944 and fit
        // 1.6416, so the image is drawn at 1641x820 at (43, 76).
        float fit = Math.Min(fx, fy) * 0.95f;
        int w = (int)(_img.Width  * fit);
        int h = (int)(_img.Height * fit);
        int x = (Width  - w) / 2;
        int y = (Height - h) / 2;

        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode   = PixelOffsetMode.Half;
        e.Graphics.DrawImage(_img, new Rectangle(x, y, w, h));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Repaints on resize so that OnPaint recomputes the scaled rectangle.
        Invalidate();
    }
}
