namespace FentaNor.UI;

/// <summary>Small control factories so the forms read top-to-bottom.</summary>
internal static class Ui
{
    public static Label Label(string text, Font? font = null, Color? color = null) => new()
    {
        Text = text, AutoSize = true, Font = font ?? Theme.Normal, ForeColor = color ?? Theme.Text, BackColor = Color.Transparent
    };

    public static FlatButton Button(string text, string glyph = "", Color? back = null, Color? fore = null)
        => new() { Text = text, Glyph = glyph, BaseColor = back ?? Theme.Key, ForeColor = fore ?? Theme.Text,
              DrawBorder = back is null /* buttons on the default fill get a border */ };

    public static FlatButton Primary(string text, string glyph = "")
        => new() { Text = text, Glyph = glyph, BaseColor = Theme.Accent, ForeColor = Color.White, Height = 34 };

    /// <summary>A rounded, bordered host panel containing a borderless TextBox (so we control the frame).</summary>
    public static (Panel host, TextBox box) StyledInput(string placeholder = "", bool multiline = false, int radius = 6)
    {
        // The TextBox has no border of its own; the host panel paints the rounded frame and its
        // padding keeps text clear of the curves.
        var tb = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, PlaceholderText = placeholder,
            BackColor = Theme.Surface, ForeColor = Theme.Text, Font = Theme.Normal, Multiline = multiline };
        var host = new Panel { BackColor = Theme.Surface, Padding = new Padding(8, 0, 8, 0) };
        bool focused = false;
        // Focus changes repaint the host so the frame switches between accent and border colour.
        tb.Enter += (_, _) => { focused = true; host.Invalidate(); };
        tb.Leave += (_, _) => { focused = false; host.Invalidate(); };
        host.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width and height minus one keep the right and bottom stroke inside the panel.
            var r = new Rectangle(0, 0, host.Width - 1, host.Height - 1);
            using var pen = new Pen(focused ? Theme.Accent : Theme.Border, 1.5f);
            using var path = Theme.RoundRect(r, radius);
            e.Graphics.DrawPath(pen, path);
        };
        host.Controls.Add(tb);
        return (host, tb);
    }

    public static void StyleList(ListView lv)
    {
        lv.View = View.Details;
        lv.FullRowSelect = true;
        lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        lv.BorderStyle = BorderStyle.None;
        lv.BackColor = Theme.Surface;
        lv.Font = Theme.Normal;
        lv.MultiSelect = false;
        // The selection stays visible when focus moves elsewhere.
        lv.HideSelection = false;
        // DoubleBuffered is protected on Control, so reflection is the way to set it on an
        // existing ListView to reduce flicker.
        typeof(Control).GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(lv, true);
    }

    public static TabControl Tabs() => new() { Dock = DockStyle.Fill, Font = Theme.Normal, Padding = new Point(12, 6) };
}
