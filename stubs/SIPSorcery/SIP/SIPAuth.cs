// Stand-in for the SIPSorcery library (SIPSorcery.SIP): own code written from the callers in src/ and RFC 3261 / RFC 2617.
// Digest authentication (MD5, qop=auth) answering 401 WWW-Authenticate and 407 Proxy-Authenticate.
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP;

internal static class SIPAuth
{
    private static string Md5(string s)
    {
        using var md5 = MD5.Create();
        var h = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
        return string.Concat(h.Select(b => b.ToString("x2")));
    }

    internal static Dictionary<string, string> ParseChallenge(string value)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        value = value.Trim();
        if (value.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) value = value.Substring(6);
        foreach (var part in SIPHeader.SplitList(value))
        {
            int eq = part.IndexOf('=');
            if (eq > 0) d[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim().Trim('"');
        }
        return d;
    }

    /// <summary>Adds Authorization / Proxy-Authorization to <paramref name="req"/> for the challenge in <paramref name="resp"/>.
    /// False when there is no usable challenge.</summary>
    internal static bool Authorize(SIPRequest req, SIPResponse resp, string? username, string? password)
    {
        bool proxy = resp.StatusCode == 407;
        // com vários desafios (SHA-256, MD5...), fica o MD5
        var c = resp.Header.GetAll(proxy ? "Proxy-Authenticate" : "WWW-Authenticate").Select(ParseChallenge)
            .FirstOrDefault(d => !d.TryGetValue("algorithm", out var alg) || alg.Equals("MD5", StringComparison.OrdinalIgnoreCase));
        if (c == null || username == null) return false;
        if (!c.TryGetValue("nonce", out var nonce)) return false;
        c.TryGetValue("realm", out var realm);
        realm ??= "";
        string uri = req.URI.ToString();
        string ha1 = Md5($"{username}:{realm}:{password}");
        string ha2 = Md5($"{req.MethodText}:{uri}");
        var sb = new StringBuilder($"Digest username=\"{username}\",realm=\"{realm}\",nonce=\"{nonce}\",uri=\"{uri}\"");
        string response;
        if (c.TryGetValue("qop", out var qop) && qop.Split(',').Any(q => q.Trim() == "auth"))
        {
            string cnonce = Guid.NewGuid().ToString("N").Substring(0, 16), nc = "00000001";
            response = Md5($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}");
            sb.Append($",response=\"{response}\",cnonce=\"{cnonce}\",nc={nc},qop=auth");
        }
        else
        {
            response = Md5($"{ha1}:{nonce}:{ha2}");
            sb.Append($",response=\"{response}\"");
        }
        sb.Append(",algorithm=MD5");
        if (c.TryGetValue("opaque", out var opaque)) sb.Append($",opaque=\"{opaque}\"");
        string name = proxy ? "Proxy-Authorization" : "Authorization";
        req.Header.Set(name, sb.ToString());
        return true;
    }
}
