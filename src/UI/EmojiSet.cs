using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FentaNor.UI;

/// <summary>
/// Conjunto fixo de emojis do app (Fluent Emoji Color).
///
/// Por que fluent e não emoji nativo da fonte/Segoe UI Emoji: o contorno nativo do
/// Windows é horrível e escalar imagem nativa fica serrilhado. O set Fluent é um
/// conjunto único, consistente entre chat, status e seletor, e suaviza na escala.
/// PNGs embutidos no .exe.
/// </summary>
internal static class EmojiSet
{
    /// <summary>
    /// Catálogo fixo. Vira o seletor (com nome) e o reconhecimento do texto.
    /// Text é o emoji (a chave do mapa é ele sem o VS16).
    /// </summary>
    public sealed record Item(string Code, string Text, string Name);

    public static readonly Item[] All =
    {
        new("1f600", "😀", "Sorrindo"),        new("1f602", "😂", "Chorando de rir"),
        new("1f642", "🙂", "Sorriso"),         new("1f609", "😉", "Piscando"),
        new("1f60d", "😍", "Apaixonado"),      new("1f60e", "😎", "De óculos escuros"),
        new("1f914", "🤔", "Pensando"),        new("1f605", "😅", "Ufa"),
        new("1f622", "😢", "Triste"),          new("1f62d", "😭", "Chorando"),
        new("1f621", "😡", "Bravo"),           new("1f62e", "😮", "Surpreso"),
        new("1f634", "😴", "Dormindo"),        new("1f917", "🤗", "Abraço"),
        new("1f644", "🙄", "Revirando os olhos"), new("1f62c", "😬", "Ops"),
        new("1f973", "🥳", "Festa"),            new("1f607", "😇", "Anjinho"),
        new("1f929", "🤩", "Maravilhado"),     new("1f631", "😱", "Assustado"),
        new("1f44d", "👍", "Joinha"),          new("1f44e", "👎", "Não curti"),
        new("1f44f", "👏", "Palmas"),          new("1f64f", "🙏", "Por favor / obrigado"),
        new("1f44b", "👋", "Tchau"),           new("1f44c", "👌", "Perfeito"),
        new("270c", "✌\uFE0F", "Paz"),         new("1f4aa", "💪", "Força"),
        new("1f91d", "🤝", "Combinado"),       new("2764", "❤\uFE0F", "Coração"),
        new("1f525", "🔥", "Fogo"),            new("2b50", "⭐", "Estrela"),
        new("2705", "✅", "Feito"),             new("274c", "❌", "Não"),
        new("26a0", "⚠\uFE0F", "Atenção"),      new("1f389", "🎉", "Parabéns"),
        new("1f4af", "💯", "Cem"),             new("2615", "☕", "Café"),
        new("1f4de", "📞", "Telefone"),        new("1f680", "🚀", "Foguete"),
        new("1f440", "👀", "De olho"),         new("1f4a1", "💡", "Ideia"),
        new("23f0", "⏰", "Horário"),           new("1f355", "🍕", "Pizza"),
        new("1f382", "🎂", "Aniversário"),
    };

    /// <summary>Figurinhas: 24 códigos do catálogo, nesta ordem.</summary>
    public static readonly string[] Stickers =
    {
        "1f44d", "1f44f", "1f64f", "1f44b", "1f91d", "1f4aa",
        "2705", "1f389", "2764", "1f525", "1f602", "1f60d",
        "1f973", "1f914", "1f62d", "1f631", "2615", "1f4de",
        "1f680", "1f4af", "1f382", "1f355", "23f0", "1f440",
    };

    /// <summary>
    /// ToDictionary throws on duplicate keys, so every Code in All must be unique, and so must
    /// every Text once VS16 is stripped; otherwise the type fails to initialise.
    /// </summary>
    private static readonly Dictionary<string, Item> byCode = All.ToDictionary(i => i.Code);

    /// <summary>Text sem VS16: chave para bater graphemes da mensagem com o catálogo.</summary>
    private static readonly Dictionary<string, Item> byText = All.ToDictionary(i => Strip(i.Text));

    private static string Strip(string s) => s.Replace("\uFE0F", "");

    private static readonly Dictionary<string, Image?> images = new();

    /// <summary>Marcador de figurinha: [figurinha:1f44d].</summary>
    private static readonly Regex StickerRx =
        new(@"^\[figurinha:([0-9a-f]{4,6})\]$", RegexOptions.Compiled);

    public static Item? Find(string code)
        => byCode.TryGetValue(code, out var i) ? i : null;

    /// <summary>Bitmap do emoji fluent, ou null se não houver imagem embutida para o código.</summary>
    public static Image? Image(string code)
    {
        // Caches null as well as bitmaps, so a code with no embedded PNG or a failed decode is
        // looked up only once. The cache is a plain Dictionary with no lock.
        if (images.TryGetValue(code, out var existing)) return existing;
        Image? img = null;
        try
        {
            // The stream is disposed on leaving this block while the Bitmap stays in the cache and
            // is drawn later, so the cached Bitmap is a copy that does not depend on the stream.
            using var s = typeof(EmojiSet).Assembly.GetManifestResourceStream($"Emoji.{code}.png");
            using var tmp = s is null ? null : new Bitmap(s);
            img = tmp is null ? null : new Bitmap(tmp);
        }
        catch { }
        images[code] = img;
        return img;
    }

    public static string StickerText(string code) => $"[figurinha:{code}]";

    /// <summary>Texto inteiro é um marcador de figurinha do catálogo.</summary>
    public static bool IsSticker(string text, out string code)
    {
        // The input is trimmed, so surrounding whitespace is allowed. The pattern accepts only 4
        // to 6 lowercase hex digits, and the code must also exist in the catalog.
        var m = StickerRx.Match(text.Trim());
        code = m.Success ? m.Groups[1].Value : "";
        return m.Success && byCode.ContainsKey(code);
    }

    /// <summary>
    /// A mensagem é só emojis do catálogo (espaços à parte): de 1 a 3.
    /// Mensagem com texto e emoji junto não conta — vira inline normal.
    /// </summary>
    public static bool EmojiOnly(string text, out List<string> codes)
    {
        codes = new List<string>();
        // Only plain spaces are removed. Tabs and newlines stay and fail the catalog lookup, and
        // an all-space message yields an empty string and false.
        var t = Strip(text).Replace(" ", "");
        if (t.Length == 0) return false;
        var e = StringInfo.GetTextElementEnumerator(t);
        while (e.MoveNext())
        {
            // Each text element must match the catalog after VS16 and spaces are removed. One
            // unknown element, including an emoji-with-text mix, rejects the whole message.
            if (!byText.TryGetValue((string)e.Current, out var item)) return false;
            codes.Add(item.Code);
            // Stops on the fourth match, so "👍👍👍" is accepted with three codes and "👍👍👍👍" returns
            // false. The codes list may still hold partial results when false is returned.
            if (codes.Count > 3) return false;
        }
        return codes.Count > 0;
    }

    /// <summary>
    /// Divide o texto em trechos de texto comum e emojis do catálogo que têm imagem.
    /// </summary>
    public static List<(string Text, string? Code)> Segments(string input)
    {
        var segs = new List<(string Text, string? Code)>();
        var cur = new StringBuilder();
        var e = StringInfo.GetTextElementEnumerator(input);
        while (e.MoveNext())
        {
            var g = (string)e.Current;
            // A catalog emoji with no image stays inside the text run, so the caller never gets a
            // Code it cannot draw. This call also fills the image cache as a side effect.
            if (byText.TryGetValue(Strip(g), out var item) && Image(item.Code) != null)
            {
                if (cur.Length > 0)
                {
                    segs.Add((cur.ToString(), null));
                    cur.Clear();
                }
                // Keeps the original grapheme, with VS16 if present, so joining all Text values
                // reproduces the input exactly.
                segs.Add((g, item.Code));
            }
            else
            {
                cur.Append(g);
            }
        }
        if (cur.Length > 0) segs.Add((cur.ToString(), null));
        return segs;
    }

    /// <summary>Texto de espelho (quote/notificação/lista): figurinha vira "Figurinha" e o emoji.</summary>
    public static string Preview(string text)
    {
        // Find cannot return null here because IsSticker already checked byCode, so the result is
        // "Figurinha " plus the emoji text.
        return IsSticker(text, out var code) ? "Figurinha " + Find(code)?.Text : text;
    }

    /// <summary>Escala com interpolação bicúbica.</summary>
    public static void DrawImage(Graphics g, Image img, Rectangle r)
    {
        var mode = g.InterpolationMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // PixelOffsetMode is changed but not restored, so it stays HighQuality on the caller's
        // Graphics after this call.
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(img, r);
        g.InterpolationMode = mode;
    }

}
