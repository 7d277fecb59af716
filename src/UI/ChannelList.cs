using System.Drawing.Drawing2D;
using FentaNor.Online;

namespace FentaNor.UI;

/// <summary>Lista de conversas do chat: cabeçalhos ("Grupos", "Pessoas") e canais com
/// avatar, título, prévia da última mensagem, hora e não lidas.</summary>
internal sealed class ChannelList : ListBox
{
    /// <summary>Linha de título de seção; não é um canal.</summary>
    public sealed record Header(string Text)
    {
        /// <summary>
        /// Outside owner drawing the ListBox shows an item's ToString, so a header shows its title.
        /// </summary>
        public override string ToString() => Text;
    }

    private readonly ChatService chat;

    public ChannelList(ChatService chat)
    {
        this.chat = chat;
        // OwnerDrawVariable makes OnMeasureItem run for each item, so headers can be 28 px tall
        // and channels 58 px.
        DrawMode = DrawMode.OwnerDrawVariable;
        BorderStyle = BorderStyle.None;
        // With IntegralHeight off the list keeps the height it is given instead of snapping to
        // whole rows, which would not fit rows of mixed heights.
        IntegralHeight = false;
        BackColor = Theme.Surface;
        Font = Theme.Normal;
    }

    protected override void OnMeasureItem(MeasureItemEventArgs e)
    {
        // Index can be -1, or past the end while Items is changing; such rows are given no height.
        if (e.Index < 0 || e.Index >= Items.Count) return;
        e.ItemHeight = Items[e.Index] is Header ? 28 : 58;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        var g = e.Graphics;
        var r = e.Bounds;
        // Every row first gets the surface colour, because owner drawing leaves whatever was
        // painted there before.
        using (var back = new SolidBrush(Theme.Surface)) g.FillRectangle(back, r);
        if (Items[e.Index] is Header h)
        {
            TextRenderer.DrawText(g, h.Text.ToUpperInvariant(), Theme.Small, new Rectangle(r.X + 12, r.Y, r.Width - 12, r.Height),
                Theme.MutedText, TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
            return;
        }
        // Any item that is neither a Header nor a ChatChannel keeps only the background.
        if (Items[e.Index] is not ChatChannel c) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if ((e.State & DrawItemState.Selected) != 0)
            using (var sel = new SolidBrush(Theme.AccentLight)) g.FillRectangle(sel, r);

        // avatar: iniciais da pessoa, "#" para grupos
        int av = 36;
        // This centres the avatar vertically: (58 - 36) / 2 = 11 px from the top of a channel row.
        var avr = new Rectangle(r.X + 10, r.Y + (r.Height - av) / 2, av, av);
        using (var ab = new SolidBrush(c.Kind == "dm" ? Theme.AvatarColor(c.Title) : Theme.Header)) g.FillEllipse(ab, avr);
        TextRenderer.DrawText(g, c.Kind == "dm" ? Theme.Initials(c.Title) : "#", Theme.Bold, avr, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        if (c.Person != null)
        {
            // bolinha do estado da pessoa no canto do avatar
            int dot = 10;
            // The dot sits 1 px past the avatar's bottom-right edge, so it overlaps the circle's
            // corner.
            var dr = new Rectangle(avr.Right - dot + 1, avr.Bottom - dot + 1, dot, dot);
            using (var db = new SolidBrush(TeamPanel.StateColor(c.Person.Estado))) g.FillEllipse(db, dr);
            // A surface-coloured ring separates the state dot from the avatar behind it.
            using (var dp = new Pen(Theme.Surface, 1.5f)) g.DrawEllipse(dp, dr);
        }

        int x = avr.Right + 10, right = r.Right - 10;
        int unread = chat.Unread(c.Key);
        var last = chat.Messages(c.Key).LastOrDefault();
        // Messages from today show the time, older ones show day/month, and a channel with no
        // messages shows nothing (zero width).
        string when = last == null ? "" : last.Quando.LocalDateTime.Date == DateTime.Today
            ? last.Quando.LocalDateTime.ToString("HH:mm") : last.Quando.LocalDateTime.ToString("dd/MM");
        var whenSize = TextRenderer.MeasureText(g, when, Theme.Small, Size.Empty, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, when, Theme.Small, new Point(right - whenSize.Width, r.Y + 11), unread > 0 ? Theme.Accent : Theme.MutedText, TextFormatFlags.NoPadding);
        // The title stops 6 px before the time, so a long title is cut with an ellipsis instead of
        // running into it.
        TextRenderer.DrawText(g, c.Title, unread > 0 ? Theme.Bold : Theme.Normal, new Rectangle(x, r.Y + 9, right - whenSize.Width - 6 - x, 20),
            Theme.Text, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);

        int previewRight = right;
        if (unread > 0)
        {
            // contagem de não lidas numa pílula à direita
            string n = unread > 99 ? "99+" : unread.ToString();
            var ns = TextRenderer.MeasureText(g, n, Theme.Small, Size.Empty, TextFormatFlags.NoPadding);
            // The pill is never narrower than it is tall (18 px), so one digit gives a circle; the
            // corner radius is 18 / 2 = 9.
            int ph = 18, pw = Math.Max(ph, ns.Width + 10);
            var pr = new Rectangle(right - pw, r.Y + 30, pw, ph);
            using (var pb = new SolidBrush(Theme.Accent)) using (var path = Theme.RoundRect(pr, ph / 2)) g.FillPath(pb, path);
            TextRenderer.DrawText(g, n, Theme.Small, pr, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // If there is a pill, the preview ends 6 px before it.
            previewRight = pr.Left - 6;
        }
        // With no message, a DM shows the person's extension (or nothing) and a group shows "Sem
        // mensagens". Groups prefix every message with the sender, and DMs prefix only your own
        // messages.
        string preview = last == null ? (c.Kind == "dm" ? c.Person?.Ramal is { Length: > 0 } ramal ? "Ramal " + ramal : "" : "Sem mensagens")
            : (c.Kind != "dm" ? (last.De == chat.MyId ? "Você" : last.DeNome) + ": " : last.De == chat.MyId ? "Você: " : "") + Preview(last.Texto);
        TextRenderer.DrawText(g, preview, Theme.Small, new Rectangle(x, r.Y + 31, previewRight - x, 18), Theme.MutedText,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
    }

    /// <summary>Prévia de uma linha: sem a citação, anexos pelo nome.</summary>
    internal static string Preview(string texto)
    {
        // Quote lines ("> ") are dropped. If every line is a quote, the whole text is used, so the
        // preview is never empty for non-empty text.
        var lines = texto.Split('\n').Where(l => !l.StartsWith("> ")).ToList();
        var t = lines.Count > 0 ? string.Join(" ", lines) : texto;
        // Group 1 of TagRx picks the icon, and any kind other than img or audio gets the document
        // icon. Group 2 (the name) follows the icon.
        t = MessageList.TagRx.Replace(t, m => (m.Groups[1].Value switch { "img" => "🖼 ", "audio" => "🎤 ", _ => "📄 " }) + m.Groups[2].Value);
        return EmojiSet.Preview(t.Trim());
    }
}
