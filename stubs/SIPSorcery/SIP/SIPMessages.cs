// Stand-in for the SIPSorcery library (SIPSorcery.SIP): own code written from the callers in src/ and RFC 3261.
// SIP enums, URIs, end points and the request/response messages with their parser.
using System.Net;
using System.Text;

namespace SIPSorcery.SIP;

public enum SIPProtocolsEnum { udp, tcp, tls }
public enum SIPSchemesEnum { sip, sips }
public enum SIPMethodsEnum { UNKNOWN, INVITE, ACK, BYE, CANCEL, OPTIONS, REGISTER, MESSAGE, NOTIFY, REFER, SUBSCRIBE, INFO, UPDATE, PRACK, PUBLISH }

public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, CallIsBeingForwarded = 181, Queued = 182, SessionProgress = 183,
    Ok = 200, Accepted = 202,
    MultipleChoices = 300, MovedPermanently = 301, MovedTemporarily = 302,
    BadRequest = 400, Unauthorised = 401, Forbidden = 403, NotFound = 404, MethodNotAllowed = 405,
    ProxyAuthenticationRequired = 407, RequestTimeout = 408, Gone = 410, TemporarilyUnavailable = 480,
    CallLegTransactionDoesNotExist = 481, LoopDetected = 482, BusyHere = 486, RequestTerminated = 487,
    NotAcceptableHere = 488, RequestPending = 491,
    InternalServerError = 500, NotImplemented = 501, ServiceUnavailable = 503,
    BusyEverywhere = 600, Decline = 603, DoesNotExistAnywhere = 604, NotAcceptableAnywhere = 606
}

internal static class SIPConstants
{
    public const string CRLF = "\r\n";
    public const int T1 = 500, T2 = 4000, TimerB = 64 * T1;

    public static string ReasonPhrase(int code) => code switch
    {
        100 => "Trying", 180 => "Ringing", 181 => "Call Is Being Forwarded", 182 => "Queued", 183 => "Session Progress",
        200 => "OK", 202 => "Accepted", 300 => "Multiple Choices", 301 => "Moved Permanently", 302 => "Moved Temporarily",
        400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed",
        407 => "Proxy Authentication Required", 408 => "Request Timeout", 410 => "Gone", 480 => "Temporarily Unavailable",
        481 => "Call/Transaction Does Not Exist", 482 => "Loop Detected", 486 => "Busy Here", 487 => "Request Terminated",
        488 => "Not Acceptable Here", 491 => "Request Pending", 500 => "Server Internal Error", 501 => "Not Implemented",
        503 => "Service Unavailable", 600 => "Busy Everywhere", 603 => "Decline", 604 => "Does Not Exist Anywhere",
        606 => "Not Acceptable", _ => "Unknown"
    };

    internal static string NewTag() => Guid.NewGuid().ToString("N").Substring(0, 10);
    internal static string NewBranch() => "z9hG4bK" + Guid.NewGuid().ToString("N").Substring(0, 16);
    internal static string NewCallId() => Guid.NewGuid().ToString("N");
}

/// <summary>Protocol + IP + port of one side of a SIP hop.</summary>
public class SIPEndPoint
{
    internal SIPProtocolsEnum Protocol { get; }
    internal IPAddress Address { get; }
    internal int Port { get; }

    public SIPEndPoint(SIPProtocolsEnum protocol, IPAddress address, int port) { Protocol = protocol; Address = address; Port = port; }
    internal SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint ep) : this(protocol, ep.Address, ep.Port) { }

    internal IPEndPoint GetIPEndPoint() => new(Address, Port);
    public override string ToString() => $"{Protocol}:{Address}:{Port}";
}

/// <summary>sip:user@host:port;params?headers (RFC 3261 19.1).</summary>
public class SIPURI
{
    internal SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
    public string? User { get; set; }
    /// <summary>host[:port]</summary>
    public string Host { get; set; } = "";
    internal Dictionary<string, string?> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Headers after '?', still escaped (e.g. Replaces=...).</summary>
    internal string? Headers { get; set; }

    internal SIPURI() { }
    public SIPURI(SIPSchemesEnum scheme, IPAddress address, int port)
    {
        Scheme = scheme;
        Host = port == 0 ? address.ToString() : address + ":" + port;
    }

    public SIPProtocolsEnum Protocol
    {
        get
        {
            if (Parameters.TryGetValue("transport", out var t) && t != null)
                return t.ToLowerInvariant() switch { "tcp" => SIPProtocolsEnum.tcp, "tls" => SIPProtocolsEnum.tls, _ => SIPProtocolsEnum.udp };
            return Scheme == SIPSchemesEnum.sips ? SIPProtocolsEnum.tls : SIPProtocolsEnum.udp;
        }
        set
        {
            if (value == SIPProtocolsEnum.udp) Parameters.Remove("transport");
            else Parameters["transport"] = value.ToString();
        }
    }

    internal string HostName { get { int c = Host.LastIndexOf(':'); return c > 0 && !Host.EndsWith("]") ? Host.Substring(0, c) : Host; } }
    internal int? Port { get { int c = Host.LastIndexOf(':'); return c > 0 && int.TryParse(Host.Substring(c + 1), out var p) ? p : null; } }

    internal static SIPURI ParseSIPURI(string s)
    {
        s = s.Trim();
        if (s.StartsWith("<") && s.EndsWith(">")) s = s.Substring(1, s.Length - 2);
        var uri = new SIPURI();
        // Input not starting with sip: or sips:, or with no host, throws FormatException in this
        // stub, whereas SIPSorcery throws SIPValidationException.
        if (s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) { uri.Scheme = SIPSchemesEnum.sips; s = s.Substring(5); }
        else if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(4);
        else throw new FormatException("URI SIP inválida: " + s);
        int q = s.IndexOf('?');
        if (q >= 0) { uri.Headers = s.Substring(q + 1); s = s.Substring(0, q); }
        var parts = s.Split(';');
        string hostPart = parts[0];
        for (int i = 1; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            int eq = parts[i].IndexOf('=');
            if (eq < 0) uri.Parameters[parts[i]] = null;
            else uri.Parameters[parts[i].Substring(0, eq)] = parts[i].Substring(eq + 1);
        }
        int at = hostPart.LastIndexOf('@');
        if (at >= 0) { uri.User = hostPart.Substring(0, at); hostPart = hostPart.Substring(at + 1); }
        if (hostPart.Length == 0 || hostPart.Contains(' ')) throw new FormatException("URI SIP sem host: " + s);
        uri.Host = hostPart;
        return uri;
    }

    /// <summary>Accepts a missing "sip:" scheme.</summary>
    public static SIPURI ParseSIPURIRelaxed(string s)
    {
        // A null, empty or blank string throws here (prefixed to "sip:" and rejected for having no
        // host), whereas SIPSorcery's ParseSIPURIRelaxed returns null for it.
        s = s.Trim();
        if (!s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("<")) s = "sip:" + s;
        return ParseSIPURI(s);
    }

    public static bool TryParse(string s, out SIPURI? uri)
    {
        try { uri = ParseSIPURI(s); return true; }
        catch { uri = null; return false; }
    }

    /// <summary>The URI without its headers part (Refer-To targets).</summary>
    internal SIPURI CopyWithoutHeaders()
    {
        var u = ParseSIPURI(ToString());
        u.Headers = null;
        return u;
    }

    public override string ToString()
    {
        var sb = new StringBuilder(Scheme == SIPSchemesEnum.sips ? "sips:" : "sip:");
        if (!string.IsNullOrEmpty(User)) sb.Append(User).Append('@');
        sb.Append(Host);
        foreach (var p in Parameters) sb.Append(';').Append(p.Key).Append(p.Value == null ? "" : "=" + p.Value);
        if (!string.IsNullOrEmpty(Headers)) sb.Append('?').Append(Headers);
        return sb.ToString();
    }
}

/// <summary>"Name" &lt;uri&gt;;params, as in From, To, Contact, Refer-To.</summary>
public class SIPUserField
{
    public string? Name { get; set; }
    public SIPURI URI { get; set; } = new();
    internal Dictionary<string, string?> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal SIPUserField() { }
    internal SIPUserField(string? name, SIPURI uri) { Name = name; URI = uri; }

    internal string? Tag
    {
        get => Parameters.TryGetValue("tag", out var t) ? t : null;
        set { if (value == null) Parameters.Remove("tag"); else Parameters["tag"] = value; }
    }

    internal static SIPUserField ParseSIPUserField(string s)
    {
        s = s.Trim();
        var f = new SIPUserField();
        string rest;
        int lt = s.IndexOf('<');
        if (lt >= 0)
        {
            int gt = s.IndexOf('>', lt);
            string name = s.Substring(0, lt).Trim();
            if (name.Length > 0) f.Name = name.Trim('"');
            f.URI = SIPURI.ParseSIPURI(s.Substring(lt + 1, gt - lt - 1));
            rest = s.Substring(gt + 1);
        }
        else
        {
            // sem <>: tag, expires e q são do campo (RFC 3261 20.10); os demais (transport...) ficam na URI,
            // pois quem chama passa uma URI simples como To
            var uri = SIPURI.ParseSIPURIRelaxed(s);
            foreach (var k in uri.Parameters.Keys.Where(k => k is "tag" or "expires" or "q").ToList())
            {
                f.Parameters[k] = uri.Parameters[k];
                uri.Parameters.Remove(k);
            }
            f.URI = uri;
            rest = "";
        }
        foreach (var p in rest.Split(';'))
        {
            var t = p.Trim();
            if (t.Length == 0) continue;
            int eq = t.IndexOf('=');
            if (eq < 0) f.Parameters[t] = null;
            else f.Parameters[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim().Trim('"');
        }
        return f;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(Name)) sb.Append('"').Append(Name).Append("\" ");
        sb.Append('<').Append(URI).Append('>');
        foreach (var p in Parameters) sb.Append(';').Append(p.Key).Append(p.Value == null ? "" : "=" + p.Value);
        return sb.ToString();
    }
}

public class SIPFromHeader
{
    internal SIPUserField Field;
    internal SIPFromHeader(SIPUserField f) { Field = f; }
    public string? FromName => Field.Name;
    public SIPURI FromURI => Field.URI;
    internal string? FromTag { get => Field.Tag; set => Field.Tag = value; }
    public override string ToString() => Field.ToString();
}

public class SIPToHeader
{
    internal SIPUserField Field;
    internal SIPToHeader(SIPUserField f) { Field = f; }
    internal SIPURI ToURI => Field.URI;
    public string? ToTag { get => Field.Tag; set => Field.Tag = value; }
    public override string ToString() => Field.ToString();
}

/// <summary>The header section: Via, From, To, Call-ID and CSeq parsed; the rest kept in order by name.</summary>
public class SIPHeader
{
    internal List<string> Vias { get; } = new();
    public SIPFromHeader? From { get; internal set; }
    public SIPToHeader? To { get; internal set; }
    internal string CallId { get; set; } = "";
    internal int CSeq { get; set; }
    internal SIPMethodsEnum CSeqMethod { get; set; }
    internal List<KeyValuePair<string, string>> Other { get; } = new();

    internal string? Get(string name) => Other.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
    internal IEnumerable<string> GetAll(string name) => Other.Where(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value);
    internal void Add(string name, string value) => Other.Add(new(name, value));
    internal void Set(string name, string? value)
    {
        Other.RemoveAll(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (value != null) Add(name, value);
    }

    public string? Replaces => Get("Replaces");
    public string? Event => Get("Event");
    internal string? Contact => Get("Contact");

    /// <summary>branch of the top Via</summary>
    internal string? Branch
    {
        get
        {
            if (Vias.Count == 0) return null;
            foreach (var p in Vias[0].Split(';'))
                if (p.Trim().StartsWith("branch=", StringComparison.OrdinalIgnoreCase)) return p.Trim().Substring(7);
            return null;
        }
    }

    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via", ["f"] = "From", ["t"] = "To", ["i"] = "Call-ID", ["m"] = "Contact", ["l"] = "Content-Length",
        ["c"] = "Content-Type", ["k"] = "Supported", ["s"] = "Subject", ["e"] = "Content-Encoding", ["o"] = "Event",
        ["r"] = "Refer-To", ["b"] = "Referred-By", ["u"] = "Allow-Events", ["x"] = "Session-Expires"
    };

    // headers whose comma-separated values are separate entries
    private static readonly HashSet<string> Multi = new(StringComparer.OrdinalIgnoreCase) { "Via", "Route", "Record-Route", "Contact" };

    internal static List<string> SplitList(string v)
    {
        var l = new List<string>();
        int depth = 0, start = 0; bool quote = false;
        for (int i = 0; i < v.Length; i++)
        {
            char ch = v[i];
            if (ch == '"') quote = !quote;
            else if (!quote && ch == '<') depth++;
            else if (!quote && ch == '>') depth--;
            else if (!quote && depth == 0 && ch == ',') { l.Add(v.Substring(start, i - start).Trim()); start = i + 1; }
        }
        l.Add(v.Substring(start).Trim());
        return l.Where(x => x.Length > 0).ToList();
    }

    internal void Parse(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            int c = line.IndexOf(':');
            if (c <= 0) continue;
            string name = line.Substring(0, c).Trim(), value = line.Substring(c + 1).Trim();
            if (Compact.TryGetValue(name, out var full)) name = full;
            switch (name.ToLowerInvariant())
            {
                case "via": Vias.AddRange(SplitList(value)); break;
                case "from": From = new SIPFromHeader(SIPUserField.ParseSIPUserField(value)); break;
                case "to": To = new SIPToHeader(SIPUserField.ParseSIPUserField(value)); break;
                case "call-id": CallId = value; break;
                case "cseq":
                    var p = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    CSeq = int.Parse(p[0]);
                    CSeqMethod = p.Length > 1 ? SIPRequest.ParseMethod(p[1]) : SIPMethodsEnum.UNKNOWN;
                    break;
                case "content-length": break;
                default:
                    if (Multi.Contains(name)) foreach (var v in SplitList(value)) Add(name, v);
                    else Add(name, value);
                    break;
            }
        }
    }

    internal void Write(StringBuilder sb, string? cseqMethod, int bodyLength)
    {
        foreach (var v in Vias) sb.Append("Via: ").Append(v).Append(SIPConstants.CRLF);
        if (From != null) sb.Append("From: ").Append(From).Append(SIPConstants.CRLF);
        if (To != null) sb.Append("To: ").Append(To).Append(SIPConstants.CRLF);
        sb.Append("Call-ID: ").Append(CallId).Append(SIPConstants.CRLF);
        sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(cseqMethod ?? CSeqMethod.ToString()).Append(SIPConstants.CRLF);
        foreach (var h in Other) sb.Append(h.Key).Append(": ").Append(h.Value).Append(SIPConstants.CRLF);
        sb.Append("Content-Length: ").Append(bodyLength).Append(SIPConstants.CRLF).Append(SIPConstants.CRLF);
    }

    internal SIPHeader CopyBasics()
    {
        var h = new SIPHeader { CallId = CallId, CSeq = CSeq, CSeqMethod = CSeqMethod };
        h.Vias.AddRange(Vias);
        if (From != null) h.From = new SIPFromHeader(SIPUserField.ParseSIPUserField(From.ToString()));
        if (To != null) h.To = new SIPToHeader(SIPUserField.ParseSIPUserField(To.ToString()));
        return h;
    }
}

public abstract class SIPMessageBase
{
    public SIPHeader Header { get; internal set; } = new();
    public string? Body { get; internal set; }
    public SIPEndPoint? LocalSIPEndPoint { get; internal set; }
    public SIPEndPoint? RemoteSIPEndPoint { get; internal set; }

    protected abstract string FirstLine();

    public override string ToString()
    {
        var sb = new StringBuilder(FirstLine()).Append(SIPConstants.CRLF);
        int len = Body == null ? 0 : Encoding.UTF8.GetByteCount(Body);
        Header.Write(sb, null, len);
        if (Body != null) sb.Append(Body);
        return sb.ToString();
    }

    internal byte[] GetBytes() => Encoding.UTF8.GetBytes(ToString());

    /// <summary>Parses one whole message (headers + Content-Length body); null if it is not SIP.</summary>
    internal static SIPMessageBase? Parse(byte[] data, int count)
    {
        string text = Encoding.UTF8.GetString(data, 0, count);
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string head = end < 0 ? text : text.Substring(0, end);
        string body = end < 0 ? "" : text.Substring(end + 4);
        // linhas dobradas (continuação começa com espaço)
        var lines = new List<string>();
        foreach (var l in head.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
        {
            if (l.Length > 0 && (l[0] == ' ' || l[0] == '\t') && lines.Count > 0) lines[lines.Count - 1] += " " + l.Trim();
            else if (l.Length > 0) lines.Add(l);
        }
        if (lines.Count == 0) return null;
        var first = lines[0].Split(new[] { ' ' }, 3);
        if (first.Length < 3) return null;
        SIPMessageBase msg;
        if (first[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            msg = new SIPResponse(int.Parse(first[1]), first[2]);
        else if (first[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
            msg = new SIPRequest(SIPRequest.ParseMethod(first[0]), SIPURI.ParseSIPURIRelaxed(first[1])) { MethodText = first[0] };
        else return null;
        msg.Header.Parse(lines.Skip(1));
        msg.Body = body.Length > 0 ? body : null;
        return msg;
    }
}

public class SIPRequest : SIPMessageBase
{
    public SIPMethodsEnum Method { get; }
    internal string MethodText { get; set; }
    internal SIPURI URI { get; set; }

    internal SIPRequest(SIPMethodsEnum method, SIPURI uri) { Method = method; MethodText = method.ToString(); URI = uri; }

    internal static SIPMethodsEnum ParseMethod(string s) =>
        Enum.TryParse<SIPMethodsEnum>(s.Trim(), true, out var m) ? m : SIPMethodsEnum.UNKNOWN;

    protected override string FirstLine() => $"{MethodText} {URI} SIP/2.0";
}

public class SIPResponse : SIPMessageBase
{
    public int StatusCode { get; }
    public string ReasonPhrase { get; }
    public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode < 300;

    internal SIPResponse(int statusCode, string? reason) { StatusCode = statusCode; ReasonPhrase = reason ?? SIPConstants.ReasonPhrase(statusCode); }

    /// <summary>A response to <paramref name="req"/> with its Via, From, To (tag added), Call-ID and CSeq, going back the way it came.</summary>
    public static SIPResponse GetResponse(SIPRequest req, SIPResponseStatusCodesEnum status, string? reason)
    {
        var resp = new SIPResponse((int)status, string.IsNullOrEmpty(reason) ? null : reason);
        resp.Header = req.Header.CopyBasics();
        if (resp.Header.To != null && resp.Header.To.ToTag == null && status != SIPResponseStatusCodesEnum.Trying)
            resp.Header.To.ToTag = SIPConstants.NewTag();
        resp.LocalSIPEndPoint = req.LocalSIPEndPoint;
        resp.RemoteSIPEndPoint = req.RemoteSIPEndPoint;
        return resp;
    }

    protected override string FirstLine() => $"SIP/2.0 {StatusCode} {ReasonPhrase}";
}
