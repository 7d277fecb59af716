// Stand-in for the SIPSorcery library (SIPSorcery.SIP.App): own code written from the callers in src/ and RFC 3261 / RFC 3428.
// SIPCallDescriptor, SIPDialogue, the REGISTER agent (with refresh) and the non-INVITE client agent (MESSAGE).
using System.Net;

namespace SIPSorcery.SIP.App;

public enum SIPCallDirection { None, In, Out }

/// <summary>What to call and as whom.</summary>
public class SIPCallDescriptor
{
    public string Username { get; set; }
    public string Password { get; set; }
    internal string Uri { get; set; }
    public string From { get; set; }
    internal string To { get; set; }
    internal string? RouteSet { get; set; }
    public List<string>? CustomHeaders { get; set; }
    public string? AuthUsername { get; set; }
    internal SIPCallDirection CallDirection { get; set; }
    internal string? ContentType { get; set; }
    internal string? Content { get; set; }
    public IPAddress? MangleIPAddress { get; set; }

    public SIPCallDescriptor(string username, string password, string uri, string from, string to, string? routeSet,
        List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection, string? contentType, string? content,
        IPAddress? mangleIPAddress)
    {
        Username = username; Password = password; Uri = uri; From = from; To = to; RouteSet = routeSet;
        CustomHeaders = customHeaders; AuthUsername = authUsername; CallDirection = callDirection;
        ContentType = contentType; Content = content; MangleIPAddress = mangleIPAddress;
    }

    internal string? AuthUser => string.IsNullOrEmpty(AuthUsername) ? Username : AuthUsername;
}

/// <summary>An established dialog (RFC 3261 12): ids, targets and the local CSeq.</summary>
public class SIPDialogue
{
    public string CallId { get; internal set; } = "";
    internal string LocalTag { get; set; } = "";
    internal string RemoteTag { get; set; } = "";
    internal SIPUserField LocalUserField { get; set; } = new();
    internal SIPUserField RemoteUserField { get; set; } = new();
    internal SIPURI RemoteTarget { get; set; } = new();
    internal List<string> RouteSet { get; } = new();
    internal int CSeq { get; set; }
    internal int RemoteCSeq { get; set; }
    internal string LocalContact = "";
    internal SIPEndPoint? Destination;

    /// <summary>A new request in this dialog (Via and Max-Forwards come from the transport).</summary>
    internal SIPRequest NewRequest(SIPMethodsEnum method, int? cseq = null)
    {
        var req = new SIPRequest(method, SIPURI.ParseSIPURI(RemoteTarget.ToString()));
        var from = SIPUserField.ParseSIPUserField(LocalUserField.ToString()); from.Tag = LocalTag;
        var to = SIPUserField.ParseSIPUserField(RemoteUserField.ToString()); to.Tag = RemoteTag;
        req.Header.From = new SIPFromHeader(from);
        req.Header.To = new SIPToHeader(to);
        req.Header.CallId = CallId;
        req.Header.CSeq = cseq ?? ++CSeq;
        req.Header.CSeqMethod = method;
        foreach (var r in RouteSet) req.Header.Add("Route", r);
        if (method is SIPMethodsEnum.INVITE or SIPMethodsEnum.REFER or SIPMethodsEnum.NOTIFY) req.Header.Add("Contact", LocalContact);
        return req;
    }
}

internal static class SIPRequestBuilder
{
    internal static SIPRequest Build(SIPMethodsEnum method, SIPURI uri, SIPUserField from, SIPUserField to, string callId, int cseq,
        string? contact, IEnumerable<string>? customHeaders, string? contentType, string? body)
    {
        var req = new SIPRequest(method, uri);
        req.Header.From = new SIPFromHeader(from);
        req.Header.To = new SIPToHeader(to);
        req.Header.CallId = callId;
        req.Header.CSeq = cseq;
        req.Header.CSeqMethod = method;
        if (contact != null) req.Header.Add("Contact", contact);
        if (customHeaders != null)
            foreach (var h in customHeaders)
            {
                int c = h.IndexOf(':');
                if (c > 0) req.Header.Add(h.Substring(0, c).Trim(), h.Substring(c + 1).Trim());
            }
        if (body != null) { req.Header.Set("Content-Type", contentType ?? "text/plain"); req.Body = body; }
        return req;
    }

    /// <summary>Sends and answers up to two 401/407 challenges (new CSeq each time).</summary>
    internal static async Task<SIPResponse?> SendWithAuth(SIPTransport transport, SIPRequest req, SIPEndPoint dst, string? user, string? password,
        Action<SIPResponse>? provisional = null, Action<SIPRequest>? sent = null)
    {
        for (int attempt = 0; ; attempt++)
        {
            sent?.Invoke(req);
            var resp = await transport.SendRequestAsync(req, dst, provisional);
            if (resp == null || (resp.StatusCode != 401 && resp.StatusCode != 407)) return resp;
            // recusado de novo com as credenciais: definitivo (senha errada), a não ser que o nonce tenha expirado
            string chal = resp.Header.Get(resp.StatusCode == 407 ? "Proxy-Authenticate" : "WWW-Authenticate") ?? "";
            bool stale = SIPAuth.ParseChallenge(chal).TryGetValue("stale", out var st) && st.Equals("true", StringComparison.OrdinalIgnoreCase);
            if ((attempt > 0 && !stale) || attempt >= 3) return resp;
            var next = new SIPRequest(req.Method, req.URI) { Body = req.Body };
            next.Header = req.Header.CopyBasics();
            next.Header.Vias.Clear();
            next.Header.Other.AddRange(req.Header.Other);
            next.Header.CSeq++;
            if (!SIPAuth.Authorize(next, resp, user, password)) return resp;
            req = next;
        }
    }
}

/// <summary>Sends one non-INVITE request (MESSAGE) described by a call descriptor.</summary>
public class SIPNonInviteClientUserAgent
{
    private readonly SIPTransport transport;
    private readonly SIPEndPoint? outboundProxy;
    private readonly SIPCallDescriptor cd;

    public event Action<SIPResponse?>? ResponseReceived;

    public SIPNonInviteClientUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, SIPCallDescriptor callDescriptor)
    {
        this.transport = transport; this.outboundProxy = outboundProxy; cd = callDescriptor;
    }

    public void SendRequest(SIPMethodsEnum method) => _ = Send(method);

    private async Task Send(SIPMethodsEnum method)
    {
        SIPResponse? resp = null;
        try
        {
            var uri = SIPURI.ParseSIPURIRelaxed(cd.Uri);
            var dst = outboundProxy ?? await SIPTransport.ResolveAsync(uri);
            var from = SIPUserField.ParseSIPUserField(cd.From); from.Tag = SIPConstants.NewTag();
            var req = SIPRequestBuilder.Build(method, uri, from, SIPUserField.ParseSIPUserField(cd.To), SIPConstants.NewCallId(), 1,
                null, cd.CustomHeaders, cd.ContentType, cd.Content);
            resp = await SIPRequestBuilder.SendWithAuth(transport, req, dst, cd.AuthUser, cd.Password);
        }
        catch (Exception) { }
        ResponseReceived?.Invoke(resp);
    }
}

/// <summary>Keeps an account registered (RFC 3261 10): REGISTER with digest, refresh before expiry, retry after failures.</summary>
public class SIPRegistrationUserAgent
{
    private readonly SIPTransport transport;
    private readonly SIPEndPoint? outboundProxy;
    private readonly SIPURI aor;
    private readonly string authUser, password;
    private readonly string registrarHost;
    private readonly SIPURI contact;
    private readonly int expiry;
    private readonly string[]? customHeaders;
    private readonly int attemptTimeout, retryInterval, maxAttempts;
    private readonly bool exitOnUnequivocalFailure;
    private readonly string callId = SIPConstants.NewCallId(), fromTag = SIPConstants.NewTag();
    private int cseq;
    private volatile bool stopped, registered;
    private Timer? timer;
    private string? lastContact;
    private SIPEndPoint? lastDst;

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

    /// <param name="maxRegistrationAttemptTimeout">segundos de espera por resposta em cada tentativa</param>
    /// <param name="registerFailureRetryInterval">segundos até tentar de novo após falha temporária</param>
    /// <param name="maxRegisterAttempts">falhas seguidas até desistir (RegistrationFailed)</param>
    /// <param name="exitOnUnequivocalFailure">para de vez com 401/403/404 depois da autenticação</param>
    public SIPRegistrationUserAgent(SIPTransport sipTransport, SIPEndPoint? outboundProxy, SIPURI sipAccountAOR, string authUsername,
        string password, string? realm, string registrarHost, SIPURI contactURI, int expiry, string[]? customHeaders,
        int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegisterAttempts, bool exitOnUnequivocalFailure)
    {
        transport = sipTransport; this.outboundProxy = outboundProxy; aor = sipAccountAOR; authUser = authUsername;
        this.password = password; this.registrarHost = registrarHost; contact = contactURI; this.expiry = expiry;
        this.customHeaders = customHeaders; attemptTimeout = maxRegistrationAttemptTimeout; retryInterval = registerFailureRetryInterval;
        maxAttempts = maxRegisterAttempts; this.exitOnUnequivocalFailure = exitOnUnequivocalFailure;
    }

    public void Start()
    {
        stopped = false;
        _ = Attempt(0);
    }

    public void Stop(bool sendZeroExpiry = true)
    {
        stopped = true;
        timer?.Dispose();
        if (sendZeroExpiry && registered) _ = Unregister();
    }

    private void Schedule(int seconds, int failures) =>
        timer = new Timer(_ => { if (!stopped) _ = Attempt(failures); }, null, Math.Max(1, seconds) * 1000, Timeout.Infinite);

    private async Task<SIPResponse?> Send(int expires)
    {
        var regUri = SIPURI.ParseSIPURIRelaxed(registrarHost);
        var dst = outboundProxy ?? await SIPTransport.ResolveAsync(regUri);
        lastDst = dst;
        var local = transport.GetLocalEndPoint(dst);
        var c = SIPURI.ParseSIPURI(contact.ToString());
        if (c.HostName == IPAddress.Any.ToString() || c.Port == 0 || c.Port == null) c.Host = local.Address + ":" + local.Port;
        lastContact = "<" + c + ">";
        var from = new SIPUserField(null, aor); from.Tag = fromTag;
        var req = SIPRequestBuilder.Build(SIPMethodsEnum.REGISTER, regUri, from, new SIPUserField(null, aor), callId,
            Interlocked.Increment(ref cseq), lastContact, customHeaders, null, null);
        req.Header.Set("Expires", expires.ToString());
        var t = SIPRequestBuilder.SendWithAuth(transport, req, dst, authUser, password, null, r => cseq = Math.Max(cseq, r.Header.CSeq));
        var done = await Task.WhenAny(t, Task.Delay(Math.Max(1, attemptTimeout) * 1000));
        return done == t ? t.Result : null;
    }

    private async Task Attempt(int failures)
    {
        if (stopped) return;
        SIPResponse? resp;
        string err = "";
        try { resp = await Send(expiry); }
        catch (Exception ex) { resp = null; err = ex.Message; }
        if (stopped) return;
        if (resp == null && err == "") err = "Registration timed out";
        if (resp != null && resp.IsSuccessStatusCode)
        {
            registered = true;
            int granted = GrantedExpiry(resp);
            RegistrationSuccessful?.Invoke(aor, resp);
            // renova antes de expirar
            Schedule(granted > 60 ? granted - 30 : Math.Max(1, granted * 4 / 5), 0);
            return;
        }
        registered = false;
        int code = resp?.StatusCode ?? 0;
        bool unequivocal = code is 401 or 407 or 403 or 404;
        string reason = resp != null ? resp.ReasonPhrase : err;
        if (unequivocal && exitOnUnequivocalFailure)
        {
            RegistrationFailed?.Invoke(aor, resp, reason);
            return;
        }
        // falhas seguidas: temporárias até maxAttempts, depois falha; continua tentando no intervalo
        if (failures + 1 >= maxAttempts) RegistrationFailed?.Invoke(aor, resp, reason);
        else RegistrationTemporaryFailure?.Invoke(aor, resp, reason);
        Schedule(retryInterval, failures + 1);
    }

    private int GrantedExpiry(SIPResponse resp)
    {
        foreach (var c in resp.Header.GetAll("Contact"))
        {
            var f = SIPUserField.ParseSIPUserField(c);
            if (lastContact != null && f.URI.ToString() == SIPUserField.ParseSIPUserField(lastContact).URI.ToString()
                && f.Parameters.TryGetValue("expires", out var e) && int.TryParse(e, out var v)) return v;
        }
        return int.TryParse(resp.Header.Get("Expires"), out var x) ? x : expiry;
    }

    private async Task Unregister()
    {
        SIPResponse? resp = null;
        try { resp = await Send(0); } catch { }
        registered = false;
        RegistrationRemoved?.Invoke(aor, resp);
    }
}
