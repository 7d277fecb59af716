using System.Drawing.Drawing2D;
using FentaNor.Online;

namespace FentaNor.UI;

/// <summary>Lista da equipe (owner draw): linhas de membro com estado e as pílulas DND/AA, e cabeçalhos de departamento.</summary>
internal sealed class TeamList : ListBox
{
    /// <summary>Linha de cabeçalho (departamento, ou aviso de lista vazia).</summary>
    public sealed record Group(string Title);

    public TeamList()
    {
        DrawMode = DrawMode.OwnerDrawVariable;
        BorderStyle = BorderStyle.None;
        BackColor = Theme.Surface;
        IntegralHeight = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMeasureItem(MeasureItemEventArgs e)
    {
        // membro: nome na linha de cima, estado e pílulas (29 px abaixo do topo, 16 de altura) na de baixo
        e.ItemHeight = LogicalToDeviceUnits(e.Index >= 0 && e.Index < Items.Count && Items[e.Index] is Group ? 26 : 52);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var g = e.Graphics;
        var r = e.Bounds;
        if (Items[e.Index] is Group grp)
        {
            using (var b = new SolidBrush(Theme.Background)) g.FillRectangle(b, r);
            TextRenderer.DrawText(g, grp.Title, Theme.Small, new Rectangle(r.X + 12, r.Y, r.Width - 16, r.Height), Theme.MutedText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            return;
        }
        var m = (TeamMember)Items[e.Index];
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(selected ? Theme.AccentLight : Theme.Surface)) g.FillRectangle(b, r);

        int dot = LogicalToDeviceUnits(9), x = r.X + LogicalToDeviceUnits(12);
        using (var b = new SolidBrush(TeamPanel.StateColor(m.Estado)))
            g.FillEllipse(b, x, r.Y + LogicalToDeviceUnits(11), dot, dot);
        int tx = x + dot + LogicalToDeviceUnits(9), right = r.Right - LogicalToDeviceUnits(8);

        // linha de cima: nome e ramal
        int ramalW = m.Ramal.Length > 0 ? TextRenderer.MeasureText(m.Ramal, Theme.Small).Width : 0;
        TextRenderer.DrawText(g, m.Nome, Theme.Bold, new Rectangle(tx, r.Y + LogicalToDeviceUnits(6), right - tx - ramalW - 4, LogicalToDeviceUnits(19)),
            Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        if (ramalW > 0)
            TextRenderer.DrawText(g, m.Ramal, Theme.Small, new Rectangle(right - ramalW, r.Y + LogicalToDeviceUnits(8), ramalW, LogicalToDeviceUnits(16)),
                Theme.MutedText, TextFormatFlags.Right | TextFormatFlags.NoPadding);

        // linha de baixo: estado e as pílulas onde o clique do TeamPanel procura
        int iconW = LogicalToDeviceUnits(28), gap = LogicalToDeviceUnits(4), pillsTop = r.Y + LogicalToDeviceUnits(29), pillsH = LogicalToDeviceUnits(16);
        var aa = new Rectangle(right - iconW, pillsTop, iconW, pillsH);
        var dnd = new Rectangle(right - iconW * 2 - gap, pillsTop, iconW, pillsH);
        TextRenderer.DrawText(g, TeamPanel.StateText(m), Theme.Small, new Rectangle(tx, pillsTop, dnd.Left - tx - 4, pillsH),
            m.Estado == "offline" ? Theme.MutedText : TeamPanel.StateColor(m.Estado), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        Pill(g, dnd, "DND", m.Dnd, Theme.Red);
        Pill(g, aa, "AA", m.Aa, Theme.Accent);

        using (var p = new Pen(Theme.Border))
            g.DrawLine(p, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);
    }

    /// <summary>Ligado: cheia e texto branco; desligado: só o contorno.</summary>
    private static void Pill(Graphics g, Rectangle r, string text, bool on, Color color)
    {
        using var path = Theme.RoundRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), r.Height / 2);
        if (on) using (var b = new SolidBrush(color)) g.FillPath(b, path);
        else using (var p = new Pen(Theme.Border)) g.DrawPath(p, path);
        TextRenderer.DrawText(g, text, Theme.Small, r, on ? Color.White : Theme.MutedText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
