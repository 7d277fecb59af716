/*
 * Lays out multi-line text for a given width as positioned segments (plain text runs, whole URLs
 * and emoji images), then paints them and hit-tests them. RunLayout is the only place that
 * measures and wraps. CalcHeight runs it on a scratch 1×1 bitmap so a caller can size the control
 * before showing it, and OnPaint reruns it only when Width differs from the width of the last
 * layout. The resulting _segs list is shared by painting, clicking and cursor handling, so clicks
 * always match what was last laid out.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;

namespace FentaNor.UI;

/// <summary>Desenha texto multilinha com emojis como desenhos coloridos inline e transforma
/// URLs (http/https) em links clicáveis (abrem no navegador padrão). A altura é conhecida
/// de antemão (CalcHeight) para não cortar e para o scroll ficar exato.</summary>
internal sealed class EmojiTextPanel : Control
{
    /// <summary>
    /// Horizontal and vertical margins in pixels; layout starts at (PH, PV) and wraps before w -
    /// PH.
    /// </summary>
    private const int PH = 20, PV = 14;
    /// <summary>
    /// Matches from the scheme up to the next whitespace, so trailing punctuation is captured too;
    /// OnMouseClick trims it.
    /// </summary>
    private static readonly Regex UrlRx = new(@"https?://\S+", RegexOptions.Compiled);
    private readonly string _text;
    private readonly Font _font;
    private readonly Color _fg;
    private List<Seg> _segs = new();
    /// <summary>
    /// Width of the last layout; OnPaint compares it with Width to decide whether to lay out again.
    /// </summary>
    private int _lastW;

    public EmojiTextPanel(string text, Font font, Color fg)
    {
        _text = text;
        _font = font;
        _fg = fg;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
    }

    /// <summary>Altura necessária para largura <paramref name="w"/> (mesmo layout do desenho).</summary>
    public int CalcHeight(int w)
    {
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        // y already includes the top margin, because layout starts at PV; adding 2×PV leaves room
        // below the last line. For one line with lineH 19: y = 14 + 19 = 33, so the height is 33 +
        // 28 = 61.
        return RunLayout(g, w) + PV * 2;
    }

    /// <summary>
    /// Rebuilds _segs for width w and returns the y just below the last line. A token moves to a
    /// new line when it would pass maxX, but only if x &gt; PH, so a token wider than the line
    /// overflows instead of wrapping forever. Each '\n' starts a new line, and empty lines still
    /// advance by lineH.
    /// </summary>
    private int RunLayout(Graphics g, int w)
    {
        _segs = new List<Seg>();
        _lastW = w;
        float x = PH, y = PV;
        float maxX = w - PH;
        float lineH = _font.GetHeight(g) + 3;
        foreach (var rawLine in _text.Split('\n'))
        {
            // cada "token" é um emoji, um URL ou um trecho de texto; emojis SEMPRE como token único
            var pieces = new List<(string p, string? key, bool url)>();
            // Emoji pieces stay whole; the remaining text is cut around URL matches so each URL
            // becomes one unbreakable token.
            foreach (var (segment, key) in EmojiSet.Segments(rawLine))
            {
                if (key is not null)
                {
                    pieces.Add((segment, key, false));
                    continue;
                }
                int last = 0;
                foreach (Match m in UrlRx.Matches(segment))
                {
                    if (m.Index > last) pieces.Add((segment[last..m.Index], null, false));
                    pieces.Add((m.Value, null, true)); // o URL inteiro como token único (não parte entre tokens)
                    last = m.Index + m.Length;
                }
                if (last < segment.Length) pieces.Add((segment[last..], null, false));
            }
            foreach (var (p, key, url) in pieces)
            {
                if (key is not null)
                {
                    // An emoji is a square one pixel shorter than the line, followed by a
                    // one-pixel gap.
                    float s = lineH - 1;
                    if (x + s > maxX && x > PH) { x = PH; y += lineH; }
                    _segs.Add(new Seg(p, EmojiSet.Image(key), false, new RectangleF(x, y, s, s)));
                    x += s + 1;
                    continue;
                }
                if (url)
                {
                    var sz = TextRenderer.MeasureText(g, p, _font, Size.Empty, TextFormatFlags.NoPadding);
                    if (x + sz.Width > maxX && x > PH) { x = PH; y += lineH; }
                    _segs.Add(new Seg(p, null, true, new RectangleF(x, y, sz.Width, lineH)));
                    x += sz.Width;
                    continue;
                }
                // Splitting into space and non-space runs lets wrapping happen only at word
                // boundaries.
                foreach (var chunk in SplitWords(p))
                {
                    var sz = TextRenderer.MeasureText(g, chunk, _font, Size.Empty, TextFormatFlags.NoPadding);
                    // Whitespace runs never trigger a wrap, so they stay at the end of the line
                    // they follow, even past maxX. With maxX 380 and x 370, a 30-px word wraps,
                    // but a run of spaces stays at x 370.
                    if (chunk.TrimStart().Length > 0 && x + sz.Width > maxX && x > PH) { x = PH; y += lineH; }
                    _segs.Add(new Seg(chunk, null, false, new RectangleF(x, y, sz.Width, lineH)));
                    x += sz.Width;
                }
            }
            // Each source line starts again at the left margin on a new row.
            x = PH;
            y += lineH;
        }
        return (int)y;
    }

    /// <summary>Divide o texto em sequências alternadas de espaços e de não-espaços.</summary>
    private static IEnumerable<string> SplitWords(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            // Only ' ' counts as space; tabs stay inside words. For example, "a  bc" yields "a", "
            // ", "bc".
            bool space = text[i] == ' ';
            int j = i + 1;
            while (j < text.Length && (text[j] == ' ') == space) j++;
            yield return text[i..j];
            i = j;
        }
    }

    /// <summary>
    /// R is in control coordinates; Img is set only for emoji segments and IsUrl only for URL
    /// segments.
    /// </summary>
    private record struct Seg(string Raw, Image? Img, bool IsUrl, RectangleF R);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // CalcHeight also records _lastW, so a control sized to the measured width reuses that
        // layout.
        if (Width != _lastW) RunLayout(e.Graphics, Width);
        foreach (var s in _segs)
        {
            var r = new Rectangle((int)s.R.X, (int)s.R.Y, (int)s.R.Width, (int)s.R.Height);
            if (s.Img is not null)
            {
                EmojiSet.DrawImage(e.Graphics, s.Img, r);
                continue;
            }
            // URLs get a fixed blue and an underline on the bottom pixel row of their line
            // rectangle.
            var color = s.IsUrl ? Color.FromArgb(37, 99, 235) : _fg;
            TextRenderer.DrawText(e.Graphics, s.Raw, _font, r.Location, color, TextFormatFlags.NoPadding);
            if (s.IsUrl)
                using (var pen = new Pen(color))
                    e.Graphics.DrawLine(pen, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        foreach (var s in _segs)
        {
            if (!s.IsUrl) continue;
            if (s.R.Contains(e.X, e.Y))
            {
                // Drops punctuation the regex swallowed, such as a ")." right after a URL in the
                // text.
                var url = s.Raw.TrimEnd('.', ',', ')', '!', '?');
                // Launch errors are ignored; a click on a URL returns without calling the base
                // handler.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                return;
            }
        }
        base.OnMouseClick(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool url = _segs.Any(s => s.IsUrl && s.R.Contains(e.X, e.Y));
        Cursor = url ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }
}
