/*
 * Shows one image in a white, clickable control, scaled to fit inside a 20 px side margin and a 10
 * px top and bottom margin, and clipped to rounded corners. SetImage takes ownership of a decoded
 * image and disposes the previous one, while SetFailed paints an unavailable message instead.
 * CalcPreferredHeight lets the owner size the control before layout.
 */
using System.Drawing.Drawing2D;

namespace FentaNor.UI;

// ═════════════════════════════════════════════════════════════════════════════
// ImageSlot — control simples que exibe uma imagem e dispara Clicked ao
// clicar. Usado pelo NoticePopupForm.
// ═════════════════════════════════════════════════════════════════════════════
internal sealed class ImageSlot : Control
{
    private Image? _img;
    private readonly string _url;
    /// <summary>
    /// This flag is only read while no image is set: true paints the unavailable text, and false
    /// leaves the control blank.
    /// </summary>
    private bool _failed;

    public ImageSlot(string url)
    {
        _url = url ?? "";
        SetStyle(ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw |
                 ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.White;
        Cursor    = Cursors.Hand;
    }

    public event Action<Image?>? Clicked;

    public Image? ImageRef => _img;

    public void SetImage(Image? img)
    {
        _img?.Dispose();
        _img    = img;
        _failed = false;
        Invalidate();
    }

    public void SetFailed()
    {
        _failed = true;
        Invalidate();
    }

    /// <summary>
    /// Calcula a altura preferida de exibicao da imagem para uma largura dada
    /// sem exceder maxH. Usado pelo popup antes de redimensionar.
    /// </summary>
    public int CalcPreferredHeight(int availW, int maxH)
    {
        // Example: a 940x470 image at availW 470 has aspect 2 and target 235; with maxH 560, 235
        // <= 540, so 255 is returned, the extra 20 px being the painted margin. With no image, 220
        // px is reserved.
        if (_img is null) return Math.Min(220, maxH);
        float aspect = (float)_img.Width / Math.Max(1, _img.Height);
        int target   = (int)(availW / aspect);
        return target <= maxH - 20 ? target + 20 : maxH;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (_img is null)
        {
            if (!_failed) return;
            var r = new Rectangle(20, 10, Math.Max(10, Width - 40), Math.Max(10, Height - 20));
            using var f  = new Font("Segoe UI", 9.5f, FontStyle.Italic);
            using var br = new SolidBrush(Color.FromArgb(160, 170, 185));
            using var sf = new StringFormat
            {
                Alignment     = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            e.Graphics.DrawString("Imagem indisponível", f, br, r, sf);
            return;
        }

        // Example: a 440x220 control and an 800x400 image give fitW = fitH = 0.5, so the image is
        // drawn at 400x200 at (20, 10). A control at most 40 px wide or 20 px tall gives fit <= 0
        // and draws nothing.
        float fitW = (float)(Width  - 40) / _img.Width;
        float fitH = (float)(Height - 20) / _img.Height;
        float fit  = Math.Min(fitW, fitH);
        if (fit <= 0) return;

        int w = Math.Max(1, (int)(_img.Width  * fit));
        int h = Math.Max(1, (int)(_img.Height * fit));
        int x = (Width  - w) / 2;
        int y = (Height - h) / 2;

        e.Graphics.InterpolationMode  = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode    = PixelOffsetMode.Half;
        e.Graphics.SmoothingMode      = SmoothingMode.AntiAlias;

        // Recorta a imagem com cantos arredondados
        using var path = RoundedRect(new Rectangle(x, y, w, h), 10);
        // The earlier clip is put back after drawing so the rounded path does not limit later
        // painting.
        Region prev = e.Graphics.Clip;
        using (prev)
        {
            e.Graphics.SetClip(path);
            e.Graphics.DrawImage(_img, new Rectangle(x, y, w, h));
            e.Graphics.Clip = prev;
        }
    }

    private static GraphicsPath RoundedRect(Rectangle r, int radius)
    {
        var path = new GraphicsPath();
        if (radius <= 0) { path.AddRectangle(r); return path; }
        // Each arc box is radius by radius; the arcs run clockwise from the top-left, and
        // CloseFigure joins them with straight edges.
        path.AddArc(r.X, r.Y, radius, radius, 180, 90);
        path.AddArc(r.Right - radius, r.Y, radius, radius, 270, 90);
        path.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
        path.AddArc(r.X, r.Bottom - radius, radius, radius, 90, 90);
        path.CloseFigure();
        return path;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Clicks while the image is loading or after a failure raise nothing.
        if (_img is not null) Clicked?.Invoke(_img);
        base.OnMouseClick(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _img?.Dispose();
        base.Dispose(disposing);
    }
}
