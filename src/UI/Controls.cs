using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text;
using FentaNor.Sip;

namespace FentaNor.UI;

/// <summary>Flat rounded button with glyph + label. Hover/press darken the fill, keep rounded shape.</summary>
internal class FlatButton : Control
{
    private string glyph = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Glyph { get => glyph; set { glyph = value; Invalidate(); } }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public float GlyphSize { get; set; } = 13f;
    /// <summary>Fill when the button is unchecked. Transparent = panel background.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color BaseColor { get; set; } = Theme.Key;
    /// <summary>Fill when toggled on (mute, hold, checked options).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color CheckedColor { get; set; } = Theme.AccentLight;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color CheckedForeColor { get; set; } = Theme.Accent;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Vertical { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get; set; } = 8;
    /// <summary>1px border around the fill.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool DrawBorder { get; set; }
    /// <summary>>0 draws a small red badge with this number.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Badge { get; set; }

    private bool hover, pressed, isChecked;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked { get => isChecked; set { if (isChecked != value) { isChecked = value; Invalidate(); } } }

    public FlatButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
               | ControlStyles.SupportsTransparentBackColor, true);
        // Not selectable, so clicking the button leaves keyboard focus on the current input.
        SetStyle(ControlStyles.Selectable, false);
        Cursor = Cursors.Hand;
        ForeColor = Theme.Text;
        Font = Theme.Normal;
        BackColor = Color.Transparent;
        Size = new Size(80, 36);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed state; otherwise a drag out and release elsewhere would
    /// leave the button drawn pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    /// <summary>Fill including hover/press darkening.</summary>
    protected Color CurrentBack()
    {
        var c = isChecked ? CheckedColor : BaseColor;
        // Disabled buttons skip hover and press darkening so they don't look clickable.
        if (!Enabled) return c;
        if (pressed) return Theme.Darken(c, 0.12f);
        if (hover) return Theme.Darken(c, 0.06f);
        return c;
    }

    protected Color CurrentFore()
    {
        var c = isChecked ? CheckedForeColor : ForeColor;
        if (Enabled) return c;
        // No Color.Gray: blend toward whatever the fill resolves to (transparent ⇒ page background).
        var bg = isChecked ? CheckedColor : BaseColor;
        // A fully transparent fill shows the page behind it, so the page background stands in for
        // the blend.
        if (bg.A == 0) bg = Theme.Background;
        // Disabled text is one third foreground and two thirds fill, e.g. fore 90 over fill 240
        // gives (90 + 480) / 3 = 190, so it fades toward the button's own background.
        return Color.FromArgb((c.R + 2 * bg.R) / 3, (c.G + 2 * bg.G) / 3, (c.B + 2 * bg.B) / 3);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Half-pixel inset keeps the 1px anti-aliased border on whole pixels and inside the client
        // area.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        var back = CurrentBack();
        using (var path = Theme.RoundRect(rect, Radius))
        {
            // A transparent fill is not painted at all, so the parent's background shows through
            // the rounded shape.
            if (back.A > 0) using (var b = new SolidBrush(back)) g.FillPath(b, path);
            if (DrawBorder) using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, path);
        }
        PaintContent(g);
        if (Badge > 0)
        {
            // Badges above 99 are capped at "99+" to keep the pill narrow.
            string txt = Badge > 99 ? "99+" : Badge.ToString();
            using var font = new Font("Segoe UI Semibold", 7.5f);
            var sz = TextRenderer.MeasureText(txt, font);
            // The badge is never narrower than it is tall, so one digit gives a circle and more
            // digits a pill anchored 8px from the right edge.
            var r = new Rectangle(Width - sz.Width - 8, 3, Math.Max(sz.Height, sz.Width + 4), sz.Height);
            using (var b = new SolidBrush(Theme.Red)) g.FillEllipse(b, r);
            TextRenderer.DrawText(g, txt, font, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected virtual void PaintContent(Graphics g)
    {
        var fore = CurrentFore();
        using var icon = Theme.Icon(GlyphSize);
        var flags = TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.HorizontalCenter
                  | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        // With no glyph only the text is drawn; with no text only the glyph is drawn, centred.
        if (string.IsNullOrEmpty(Glyph))
        {
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fore, flags | TextFormatFlags.EndEllipsis);
            return;
        }
        if (string.IsNullOrEmpty(Text))
        {
            TextRenderer.DrawText(g, Glyph, icon, ClientRectangle, fore, flags);
            return;
        }
        var gs = TextRenderer.MeasureText(g, Glyph, icon, Size.Empty, TextFormatFlags.NoPadding);
        var textSize = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding);
        if (Vertical)
        {
            // Vertical layout stacks glyph over text with a 1px gap and centres the pair
            // vertically.
            int h = gs.Height + textSize.Height + 1;
            int y = (Height - h) / 2;
            TextRenderer.DrawText(g, Glyph, icon, new Rectangle(0, y, Width, gs.Height), fore, flags);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, y + gs.Height + 1, Width, textSize.Height), fore, flags | TextFormatFlags.EndEllipsis);
        }
        else
        {
            int total = gs.Width + 7 + textSize.Width;
            // Glyph and text are centred as one group with a 7px gap, but the group never starts
            // less than 4px from the left edge when it is wider than the button.
            int x = Math.Max(4, (Width - total) / 2);
            TextRenderer.DrawText(g, Glyph, icon, new Rectangle(x, 0, gs.Width, Height), fore, flags);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x + gs.Width + 7, 0, Width - x - gs.Width - 7, Height), fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}

/// <summary>An on-screen dial-pad key: the digit large with its letters underneath.</summary>
internal sealed class DialKey : FlatButton
{
    public char Digit { get; }
    private readonly string letters;

    public DialKey(char digit, string letters)
    {
        Digit = digit; this.letters = letters; Radius = 10; DrawBorder = true;
    }

    protected override void PaintContent(Graphics g)
    {
        var fore = CurrentFore();
        var digitSize = TextRenderer.MeasureText(g, Digit.ToString(), Theme.Digit, Size.Empty, TextFormatFlags.NoPadding);
        // A key with no letters reserves no second line, so the digit alone is centred.
        int h = string.IsNullOrEmpty(letters) ? 0 : TextRenderer.MeasureText(letters, Theme.Small).Height - 2;
        int y = (Height - digitSize.Height - h) / 2;
        var flags = TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, Digit.ToString(), Theme.Digit, new Rectangle(0, y, Width, digitSize.Height), fore, flags);
        // Letters start 1px above the digit's measured bottom to tighten the gap measured with
        // padding.
        if (h > 0) TextRenderer.DrawText(g, letters, Theme.Small, new Rectangle(0, y + digitSize.Height - 1, Width, h + 2), Theme.MutedText, flags);
    }
}

/// <summary>Call list: avatar + name + detail rows (owner draw), unread bold, selected accent strip.</summary>
internal sealed class CallList : ListBox
{
    private readonly ToolTip tip = new() { InitialDelay = 0, AutoPopDelay = 1800, ShowAlways = true };

    public CallList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 50;
        BorderStyle = BorderStyle.None;
        BackColor = Theme.Surface;
        IntegralHeight = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            int i = IndexFromPoint(e.Location);
            // Clicks on empty space below the last row, or on a non-call item, do nothing.
            if (i < 0 || i >= Items.Count || Items[i] is not SipCall c) return;
            string s = FormatBrazilianNumber(c.Number);
            // Numbers with no digits copy nothing and show no tooltip.
            if (s.Length == 0) return;
            try { Clipboard.SetText(s); }
            catch { return; } // clipboard can be transiently locked
            tip.Show("Copiado: " + s, this, e.X, e.Y - 28, 1800);
        };
    }

    /// <summary>Digits-only form of the number; drops a leading "55" country code when more than 11 digits remain.</summary>
    private static string FormatBrazilianNumber(string raw)
    {
        var sb = new StringBuilder();
       // Keeps only digits; "+55 (11) 91234-5678" becomes "5511912345678", which is longer than 11
       // and so yields "11912345678".
       foreach(var s in raw) if (char.IsDigit(s)) sb.Append(s);
        var str = sb.ToString();
        // The 11-digit guard keeps a local number that starts with 55 from losing its area code.
        if (str.Length > 11 && str.StartsWith("55")) str = str[2..];

        return str;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The list can repaint with an index past the end while items are being removed.
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var c = (SipCall)Items[e.Index];
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(selected ? Theme.AccentLight : Theme.Surface))
            g.FillRectangle(b, e.Bounds);
        if (selected)
            using (var b = new SolidBrush(Theme.Accent))
                g.FillRectangle(b, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);

        // avatar
        var av = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 8, 34, 34);
        // Incoming calls are green and held calls orange, ahead of the per-name colour.
        Color avatarColor = c.State == CallState.Incoming ? Theme.Green
                          : c.OnHold ? Theme.Orange : Theme.AvatarColor(c.Display);
        using (var b = new SolidBrush(avatarColor)) g.FillEllipse(b, av);
        TextRenderer.DrawText(g, Theme.Initials(c.Display), Theme.Bold, av, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // right-side status glyphs
        var glyphs = new List<(string g, Color c)>();
        if (c.IsRecording) glyphs.Add((Glyphs.Record, Theme.Red));
        if (c.Muted) glyphs.Add((Glyphs.MicOff, Theme.Red));
        if (c.OnHold) glyphs.Add((Glyphs.Pause, Theme.Orange));
        if (c.InConference) glyphs.Add((Glyphs.People, Theme.Accent));
        if (c.Incoming) glyphs.Add((Glyphs.Incoming, Theme.MutedText));
        else glyphs.Add((Glyphs.Outgoing, Theme.MutedText));
        // Status glyphs are laid right to left in 18px slots, so the direction glyph always added
        // last sits leftmost and sets where the text width ends.
        int gx = e.Bounds.Right - 8;
        using (var icons = Theme.Icon(10))
        {
            foreach (var (gl, gc) in glyphs)
            {
                gx -= 18;
                TextRenderer.DrawText(g, gl, icons, new Rectangle(gx, e.Bounds.Y, 18, e.Bounds.Height), gc,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        // text
        int tx = av.Right + 10, tw = gx - tx - 4;
        TextRenderer.DrawText(g, c.Display, Theme.Bold, new Rectangle(tx, e.Bounds.Y + 7, tw, 18),
            Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        string detail = c.StateText;
        // The number is shown only when a separate name already fills the top line.
        if (!string.IsNullOrEmpty(c.Name) && c.Name != c.Number) detail = c.Number + "  ·  " + detail;
        if (c.ConsultOf != null) detail = "Consulta  ·  " + detail;
        if (c.State == CallState.Connected && !string.IsNullOrEmpty(c.Audio.CodecInUse))
            detail += "  ·  " + c.Audio.CodecInUse;
        var dc = c.State == CallState.Incoming ? Theme.Green : c.OnHold ? Theme.Orange : Theme.MutedText;
        TextRenderer.DrawText(g, detail, Theme.Small,
            new Rectangle(tx, e.Bounds.Y + 27, tw, 16), dc, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        using (var p = new Pen(Theme.Border))
            g.DrawLine(p, e.Bounds.X, e.Bounds.Bottom - 1, e.Bounds.Right, e.Bounds.Bottom - 1);
    }
}

/// <summary>In-call audio level meter: a slim green/orange fill over the control background.</summary>
internal sealed class LevelBar : Control
{
    private float level;
    /// <summary>Normalised peak level 0..1.</summary>
    public float Level { get => level; set { value = Math.Clamp(value, 0f, 1f); if (Math.Abs(value - level) > 0.01f) { level = value; Invalidate(); } } }

    public LevelBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Height = 3;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var b = new SolidBrush(Theme.Border)) e.Graphics.FillRectangle(b, ClientRectangle);
        // Square root widens quiet levels, e.g. level 0.25 fills half the width.
        int w = (int)(Width * Math.Sqrt(level)); // sqrt ≈ perceived loudness curve
        // Levels above 0.8 turn the fill orange as a near-clipping warning.
        using (var b = new SolidBrush(level > 0.8f ? Theme.Orange : Theme.Green)) e.Graphics.FillRectangle(b, 0, 0, w, Height);
    }
}
