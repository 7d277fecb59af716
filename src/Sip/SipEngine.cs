/*
 * Runs a SIP softphone on top of SIPSorcery. StartAsync opens the transport, finds a public IP and
 * an outbound proxy, then registers the account. OnTransportRequest sends requests that arrive
 * outside a dialog to the incoming-call, transfer-replacement, text-message and voicemail
 * handlers. Library callbacks arrive on other threads, and Post moves them onto the UI
 * SynchronizationContext, which is where the calls list and the registration state are changed. A
 * call stays in the calls list from creation until End removes it and publishes its CallRecord.
 * StartAsync and Stop both bump a generation counter, so a start that was waiting on an await can
 * tell it has been superseded and drop its result.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using FentaNor.Audio;
using FentaNor.Core;

namespace FentaNor.Sip;

/// <summary>
/// Holds one account's transport, its registration, and every live call. Public methods are meant
/// to be called on the UI context, because the calls list and call state are not locked.
/// </summary>
public sealed class SipEngine : IDisposable
{
    private readonly AudioEngine audio;
    private readonly SynchronizationContext ui;
    /// <summary>
    /// Plays the ringtone for incoming calls. UpdateTones decides when it starts and stops, and
    /// Dispose releases it.
    /// </summary>
    private readonly RingPlayer ring = new();
    /// <summary>
    /// Live calls only. End removes each call, so the list never holds calls in the Ended state for
    /// long.
    /// </summary>
    private readonly List<SipCall> calls = new();
    /// <summary>
    /// Replaced by StartAsync and UpdateTones. Per-call decisions such as forwarding, auto-answer
    /// and codecs read whatever object is current at that moment.
    /// </summary>
    private AppSettings settings = new();
    private AccountConfig? account;
    private SIPTransport? transport;
    private SIPRegistrationUserAgent? registration;
    /// <summary>
    /// Null when no proxy is needed. Every SIPUserAgent created for calls and messages is handed
    /// this value.
    /// </summary>
    private SIPEndPoint? outboundProxy;
    private SIPSorcery.SIP.SIPProtocolsEnum protocol = SIPSorcery.SIP.SIPProtocolsEnum.udp;
    /// <summary>
    /// Filled by StartAsync from PublicAddress or STUN. It is passed to the answer and dial paths
    /// as the address to advertise in media descriptions.
    /// </summary>
    private IPAddress? publicIp;
    /// <summary>
    /// Sends periodic CRLF keep-alives after a successful registration. Stop disposes it, and so
    /// does each new registration success.
    /// </summary>
    private System.Threading.Timer? keepAlive;
    private SIPEndPoint? keepAliveLocal, keepAliveRemote;
    /// <summary>
    /// Incremented by every StartAsync and every Stop. An awaited start compares its own number
    /// against this to see whether it is still the latest.
    /// </summary>
    private int generation;

    /// <summary>
    /// Returns a snapshot copy. This lets loops that hang up calls keep iterating while End removes
    /// entries from the underlying list.
    /// </summary>
    public IReadOnlyList<SipCall> Calls { get { return calls.ToList(); } }
    public RegState RegState { get; private set; } = RegState.Offline;
    public string RegText { get; private set; } = "Desconectado";
    public AccountConfig? Account => account;
    public event Action? RegistrationChanged, CallsChanged;
    public event Action<SipCall>? IncomingCall;
    public event Action<SipCall?, CallRecord>? CallEnded;
    public event Action<string, string>? MessageReceived;
    public event Action<string>? Notice;
    public int VoicemailNew { get; private set; }            // mensagens novas na caixa
    public event Action? VoicemailChanged;
    public event Action<TransferRecord>? TransferRecorded;   // cada transferência (feita ou recebida)

    /// <summary>Identificação da conta usada nos registros de chamadas.</summary>
    public string AccountId => account == null ? ""
        : account.IsLocal ? "local"
        : account.Username.Trim() + "@" + account.EffectiveDomain;

    /// <summary>Quando verdadeiro, chamadas recebidas são recusadas (fora da escala de ligações).</summary>
    public bool ForaDeEscala { get; set; }

    /// <summary>
    /// Builds a TransferRecord from the call's current number and name and raises TransferRecorded.
    /// The caller decides the kind, target and outcome.
    /// </summary>
    private void RecordTransfer(SipCall call, TransferKind kind, string target, bool ok, string info)
        => TransferRecorded?.Invoke(new TransferRecord {
            CallId = call.Uid, Account = AccountId, Kind = kind,
            Number = call.Number, Name = call.Name, Target = target, Success = ok, Info = info });
    /// <summary>Nome mostrado para um número (contatos).</summary>
    public Func<string, string>? ResolveName { get; set; }

    /// <summary>
    /// Serializes log appends. Log is also reached from timer and library threads, not just the UI
    /// context.
    /// </summary>
    private readonly object logLock = new();

    /// <summary>
    /// Both dependencies are required. The UI context is where every posted callback later runs.
    /// </summary>
    public SipEngine(AudioEngine audio, SynchronizationContext ui)
    {
        this.audio = audio;
        this.ui = ui;
    }

    // ---------------------------------------------------- execução na thread da interface
    private void Post(Action a) => ui.Post(_ =>
    {
        // An exception thrown inside a posted action is logged rather than left to escape into the
        // UI context's message loop.
        try { a(); } catch (Exception ex) { Log("ERRO: " + ex); }
    }, null);

    /// <summary>
    /// Swaps the settings without restarting anything. The transport, port and registration keep
    /// the values they were started with.
    /// </summary>
    public void UpdateSettings(AppSettings s) => settings = s;

    // =================================================================== registro
    public async Task StartAsync(AppSettings s)
    {
        // Stop hangs up existing calls and drops the old registration and transport first. The
        // increment on the next line gives this run its own generation number, after the one Stop
        // consumed.
        Stop();
        int gen = ++generation;
        settings = s;
        account = s.Account;
        // The Transport text is matched case-insensitively. Null, empty, or any value other than
        // TCP or TLS falls back to UDP.
        protocol = account?.Transport?.ToUpperInvariant() switch
        {
            "TCP" => SIPSorcery.SIP.SIPProtocolsEnum.tcp,
            "TLS" => SIPSorcery.SIP.SIPProtocolsEnum.tls,
            _ => SIPSorcery.SIP.SIPProtocolsEnum.udp
        };

        transport = new SIPTransport();
        try
        {
            // A UDP channel is always opened on SipPort. For TCP or TLS, a second channel of that
            // kind is added on the same port number.
            transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Any, s.SipPort), false));
            if (protocol == SIPSorcery.SIP.SIPProtocolsEnum.tcp)
                transport.AddSIPChannel(new SIPTCPChannel(new IPEndPoint(IPAddress.Any, s.SipPort), false));
            if (protocol == SIPSorcery.SIP.SIPProtocolsEnum.tls)
                transport.AddSIPChannel(new SIPTLSChannel(new IPEndPoint(IPAddress.Any, s.SipPort), false, ValidateCertificate));
        }
        catch (Exception ex)
        {
            // If the port cannot be bound, the request handler is never attached and no
            // registration is attempted.
            SetReg(RegState.Error, $"Não foi possível abrir a porta SIP {s.SipPort}: {ex.Message}");
            return;
        }
        transport.SIPTransportRequestReceived += OnTransportRequest;
        // Tracing is hooked only when logging is enabled at start. Turning logging on later
        // through UpdateSettings only affects Log calls.
        if (s.EnableLog) EnableTrace(transport);

        // A local account never registers. The transport stays open so calls can be placed
        // directly to user@IP and received the same way.
        if (account == null || account.IsLocal)
        {
            SetReg(RegState.Local, "Conta local — ligue para usuario@IP");
            return;
        }

        SetReg(RegState.Registering, "Registrando...");
        try
        {
            // IP público (STUN) para SDP
            publicIp = null;
            // A PublicAddress that parses as an IP wins. STUN is queried only when no such address
            // is given.
            if (IPAddress.TryParse(account.PublicAddress.Trim(), out var pub))
                publicIp = pub;
            else if (!string.IsNullOrWhiteSpace(account.StunServer))
            {
                var stun = account.StunServer.Trim();
                // The STUN lookup runs on the thread pool. Any error becomes null, so registration
                // continues without a public address.
                publicIp = await Task.Run(() =>
                {
                    try
                    {
                        var parts = stun.Split(':');
                        // "host:3479" queries port 3479. A bare "host", or an unparsable port,
                        // uses 3478.
                        int port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 3478;
                        return SIPSorcery.Net.STUNClient.GetPublicIPAddress(parts[0], port);
                    }
                    catch { return null; }
                });
                // Logs null when STUN failed, which shows up as an empty value in the line.
                Log("STUN: IP público = " + publicIp);
            }

            // Proxy de saída (se configurado e diferente do servidor de registro)
            string? proxyHost = !string.IsNullOrWhiteSpace(account.Proxy) ? account.Proxy
                        : SameHost(account.EffectiveDomain, account.Server) ? null : account.Server;
            // The proxy is the explicit Proxy if one is set. Otherwise it is the Server, but only
            // when the Server's host differs from the domain; ports are ignored and the comparison
            // is case-insensitive. For example, domain "pbx" with server "PBX:5080" gives no
            // proxy.
            outboundProxy = proxyHost != null ? await ResolveEndPoint(proxyHost) : null;
        }
        catch (Exception ex)
        {
            // A failure that belongs to a superseded start is dropped, so it cannot overwrite the
            // newer run's state.
            if (gen != generation) return;
            SetReg(RegState.Error, "Erro: " + ex.Message);
            return;
        }
        // Checked again because the awaits above may have let Stop or another StartAsync run in
        // the meantime.
        if (gen != generation) return;
        // Reached only for remote accounts with a bound transport.
        Register();
    }

    /// <summary>
    /// TLS validation callback. It accepts certificates with no policy errors. Otherwise it logs
    /// the errors and accepts only when the account has TlsIgnoreCertErrors set.
    /// </summary>
    private bool ValidateCertificate(object? sender, System.Security.Cryptography.X509Certificates.X509Certificate? cert,
        System.Security.Cryptography.X509Certificates.X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        Log("Certificado TLS com problemas: " + errors);
        return account?.TlsIgnoreCertErrors == true;
    }

    /// <summary>
    /// Compares only the text before the first colon, trimmed and case-insensitive. "Example:5060"
    /// and "example" therefore count as the same host.
    /// </summary>
    private static bool SameHost(string a, string b) =>
        string.Equals(a.Split(':')[0].Trim(), b.Split(':')[0].Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Appended to built URIs so requests go over the chosen transport. UDP adds nothing.
    /// </summary>
    private string TransportParam => protocol == SIPSorcery.SIP.SIPProtocolsEnum.tcp ? ";transport=tcp"
        : protocol == SIPSorcery.SIP.SIPProtocolsEnum.tls ? ";transport=tls" : "";

    /// <summary>
    /// Turns "sip:host:port;params" into an endpoint on the current protocol. Without a port it
    /// uses 5061 for TLS and 5060 otherwise. For example, "sip:proxy:5080;lr" becomes host "proxy",
    /// port 5080.
    /// </summary>
    private async Task<SIPEndPoint> ResolveEndPoint(string hostPort)
    {
        hostPort = hostPort.Trim();
        if (hostPort.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) hostPort = hostPort[4..];
        hostPort = hostPort.Split(';')[0];
        string host = hostPort;
        int port = protocol == SIPSorcery.SIP.SIPProtocolsEnum.tls ? 5061 : 5060;
        int colon = hostPort.LastIndexOf(':');
        // The port is split at the last colon, and only when that colon is not the first character
        // and the rest is numeric. Otherwise the whole string is the host.
        if (colon > 0 && int.TryParse(hostPort[(colon + 1)..], out var p)) { host = hostPort[..colon]; port = p; }
        if (!IPAddress.TryParse(host, out var ip))
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            // Prefers an IPv4 address and falls back to the first one returned. An empty result
            // throws here, and StartAsync reports that as a registration error.
            ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs[0];
        }
        return new SIPEndPoint(protocol, ip, port);
    }

    private void Register()
    {
        if (transport == null || account == null) return;
        var acc = account;
        // The address of record is username@EffectiveDomain. It is parsed relaxed, so it needs no
        // scheme.
        var regUri = SIPURI.ParseSIPURIRelaxed(acc.Username.Trim() + "@" + acc.EffectiveDomain);
        // The contact carries only the username and, for TCP or TLS, the protocol. Its address is
        // the unspecified IPv4 address with port 0.
        var contact = new SIPURI(SIPSorcery.SIP.SIPSchemesEnum.sip, IPAddress.Any, 0)
        {
            User = acc.Username.Trim()
        };
        if (protocol != SIPSorcery.SIP.SIPProtocolsEnum.udp) contact.Protocol = protocol;

        var server = acc.Server.Trim() + TransportParam;
        // The refresh interval has a floor of 60 seconds: a configured 30 becomes 60, and 3600
        // stays 3600.
        int refresh = Math.Max(60, acc.RegisterRefresh);
        registration = new SIPRegistrationUserAgent(transport, outboundProxy, regUri, acc.EffectiveLogin,
            acc.Password, null, server, contact, refresh, new[] { "User-Agent: FentaNor/1.0" },
            60, 300, 3, true);
        // Each handler captures this agent and ignores its events once registration points at a
        // newer agent, or at none after Stop.
        var reg = registration;
        registration.RegistrationSuccessful += (uri, resp) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Online, "Online — " + acc.Username + "@" + acc.EffectiveDomain);
            // The keep-alive follows the endpoints of this particular success response, so a
            // re-registration retargets it.
            StartKeepAlive(resp);
        });
        registration.RegistrationTemporaryFailure += (uri, resp, err) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Error, "Falha temporária: " + DescribeFailure(resp, err) + " (tentando novamente)");
        });
        registration.RegistrationFailed += (uri, resp, err) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Error, "Erro de registro: " + DescribeFailure(resp, err));
        });
        registration.RegistrationRemoved += (uri, resp) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Offline, "Registro removido");
        });
        registration.Start();
    }

    private void StartKeepAlive(SIPResponse? resp)
    {
        keepAlive?.Dispose();
        keepAlive = null;
        // A KeepAlive of zero or less, or no response, leaves keep-alives off. The old timer has
        // already been disposed above.
        if (resp == null || account == null || account.KeepAlive <= 0) return;
        keepAliveLocal = resp.LocalSIPEndPoint;
        keepAliveRemote = resp.RemoteSIPEndPoint;
        // Both endpoints are needed to send raw data, so the timer is skipped when the response
        // lacks either one.
        if (keepAliveLocal == null || keepAliveRemote == null) return;
        var tr = transport;
        byte[] crlf = { 13, 10, 13, 10 };
        // KeepAlive is in seconds. For example, 25 means a first send after 25000 ms and then one
        // every 25000 ms.
        int ms = account.KeepAlive * 1000;
        keepAlive = new System.Threading.Timer(_ =>
        {
            // Errors are swallowed so a failed send never reaches the timer thread. The send
            // itself is not awaited.
            try { _ = tr?.SendRawAsync(keepAliveLocal, keepAliveRemote, crlf); } catch { }
        }, null, ms, ms);
    }

    /// <summary>
    /// Updates both properties, logs, and raises RegistrationChanged on the caller's thread.
    /// Registration callbacks reach it through Post.
    /// </summary>
    private void SetReg(RegState state, string text)
    {
        RegState = state;
        RegText = text;
        Log("Registro: " + text);
        RegistrationChanged?.Invoke();
    }

    /// <summary>
    /// Builds the user-facing failure text. With a response it gives the code plus a Portuguese
    /// reason, so 407 becomes "407 usuário ou senha incorretos". Unmapped codes use the server's
    /// reason phrase.
    /// </summary>
    private static string DescribeFailure(SIPResponse? resp, string? err)
    {
        if (resp != null)
        {
            string reason = resp.StatusCode switch
            {
                401 or 407 => "usuário ou senha incorretos",
                403 => "acesso negado (proibido)",
                404 => "usuário não encontrado",
                408 => "tempo esgotado",
                486 => "ocupado",
                503 => "serviço indisponível",
                _ => resp.ReasonPhrase
            };
            return $"{resp.StatusCode} {reason}";
        }
        if (!string.IsNullOrWhiteSpace(err))
        {
            // Library error text mentioning a timeout is replaced by a fixed message. Any other
            // error text is passed through unchanged.
            if (err.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || err.Contains("timeout", StringComparison.OrdinalIgnoreCase))
                return "servidor não respondeu";
            return err;
        }
        return "sem resposta do servidor";
    }

    public void Stop()
    {
        // Invalidates any StartAsync still waiting on STUN or DNS.
        generation++;
        // Hangup ends each call through End, which removes it from the list. Iterating the Calls
        // snapshot keeps this loop valid.
        foreach (var c in Calls) Hangup(c, "Encerrada");
        keepAlive?.Dispose();
        keepAlive = null;
        // Errors while unregistering are ignored so the teardown always continues.
        try { registration?.Stop(true); } catch { }
        registration = null;
        if (transport != null)
        {
            var t = transport;
            // Cleared before shutdown, so Dial and SendMessage refuse to work from this point on.
            transport = null;
            t.SIPTransportRequestReceived -= OnTransportRequest;
            // The old transport is closed 800 ms later. That gives the BYE, CANCEL and unregister
            // requests sent above time to leave, and any failure during shutdown is ignored.
            _ = Task.Delay(800).ContinueWith(_ => { try { t.Shutdown(); } catch { } });
        }
        ring.Stop();
        // Offline is announced only when the state actually changes, so a repeated Stop raises no
        // extra event.
        if (RegState != RegState.Offline)
            SetReg(RegState.Offline, "Desconectado");
    }

    public void Dispose()
    {
        // Stop already ends the calls and the transport. Only the ringtone player is left to
        // release.
        Stop();
        ring.Dispose();
    }

    // ---------------------------------------------------------------- entrada
    private Task OnTransportRequest(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPRequest req)
    {
        // Runs on the transport's thread. Anything that touches calls or UI events is handed to
        // Post.
        try
        {
            // requisições dentro de um diálogo (com tag de destino) não são tratadas aqui
            if (req.Header.To?.ToTag != null) return Task.CompletedTask;

            // A snapshot of the transport. Stop may clear the field while this request is being
            // handled.
            var t = transport;
            if (t == null) return Task.CompletedTask;
            switch (req.Method)
            {
                case SIPMethodsEnum.INVITE:
                    // An INVITE with a Replaces header is the far end of an attended transfer
                    // taking over an existing call.
                    if (!string.IsNullOrEmpty(req.Header.Replaces))
                    {
                        // consulta/transferência assistida (REFER com Replaces)
                        var ua2 = new SIPUserAgent(t, outboundProxy);
                        // The INVITE is accepted here, on the transport thread, so the server
                        // transaction exists immediately. Whether to ring or reject is decided
                        // later on the UI context.
                        var uas2 = ua2.AcceptCall(req);
                        Post(() => HandleReplaces(ua2, uas2, req));
                        break;
                    }
                    var ua = new SIPUserAgent(t, outboundProxy);
                    var uas = ua.AcceptCall(req);
                    Post(() => HandleIncoming(ua, uas, req));
                    break;

                case SIPMethodsEnum.OPTIONS:
                    // OPTIONS gets 200 OK with no body, which answers liveness probes.
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    break;

                case SIPMethodsEnum.MESSAGE:
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    // The sender is the From user part, then the host, then "?".
                    string from = req.Header.From?.FromURI?.User ?? req.Header.From?.FromURI?.Host ?? "?";
                    string body = req.Body ?? "";
                    Post(() => MessageReceived?.Invoke(from, body));
                    break;

                case SIPMethodsEnum.NOTIFY:
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    // Every NOTIFY gets 200 OK, but only message-summary events update the
                    // voicemail count.
                    if (req.Header.Event?.Contains("message-summary", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        string mwiBody = req.Body ?? "";
                        Post(() => ParseMwi(mwiBody));
                    }
                    break;

                // In-dialog ACK, BYE and CANCEL never reach this point because of the To-tag
                // filter. Out-of-dialog ones are ignored.
                case SIPMethodsEnum.ACK:
                case SIPMethodsEnum.BYE:
                case SIPMethodsEnum.CANCEL:
                    // em fluxos normais são tratados pela transação INVITE/UAS/UAC
                    break;

                default:
                    // Any other method is answered with 405 Method Not Allowed.
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.MethodNotAllowed, null));
                    break;
            }
        }
        catch (Exception ex) { Log("Erro ao processar requisição: " + ex.Message); }
        return Task.CompletedTask;
    }

    /// <summary>Lê o corpo application/simple-message-summary do NOTIFY de MWI (RFC 3842).</summary>
    private void ParseMwi(string body)
    {
        // Starts at zero, so a body with neither header clears the indicator.
        int newCount = 0;
        foreach (var line in body.Split('\n'))
        {
            // Lines are split on LF only. Any trailing CR stays on the line, and the numeric field
            // is trimmed.
            if (line.StartsWith("Voice-Message:", StringComparison.OrdinalIgnoreCase))
            {
                // "Voice-Message: 2/5 (0/3)" → novas / urgentes
                var val = line[14..].Trim();
                // Takes the number before the first slash, so "Voice-Message: 2/5 (0/3)" gives 2.
                // An unparsable value sets the count to 0.
                _ = int.TryParse(val.Split('/')[0], out newCount);
            }
            else if (line.StartsWith("Messages-Waiting:", StringComparison.OrdinalIgnoreCase)
                     && line.Contains("yes", StringComparison.OrdinalIgnoreCase) && newCount == 0)
                newCount = 1;
        }
        // Overwrites the count and notifies, even when the count has not changed.
        VoicemailNew = newCount;
        VoicemailChanged?.Invoke();
    }

    /// <summary>
    /// Applies the incoming policy in a fixed order: deny, out of schedule, always-forward, busy or
    /// do-not-disturb, then ring. Every early exit raises CallEnded with a null call and a record
    /// built here.
    /// </summary>
    private void HandleIncoming(SIPUserAgent ua, SIPServerUserAgent uas, SIPRequest req)
    {
        var fromUri = req.Header.From?.FromURI;
        // The caller id is the From user part, then the host, then a placeholder.
        string number = fromUri?.User ?? fromUri?.Host ?? "desconhecido";
        string name = req.Header.From?.FromName?.Trim('"', ' ') ?? "";
        var resolved = ResolveName?.Invoke(number);
        // A non-empty contact name overrides the display name sent by the caller.
        if (!string.IsNullOrEmpty(resolved)) name = resolved!;

        // bloqueios e escala
        if (settings.DenyIncoming)
        {
            // 603 Decline. The user agent is disposed because no SipCall will own it.
            uas.Reject(SIPResponseStatusCodesEnum.Decline, null);
            ua.Dispose();
            CallEnded?.Invoke(null, new CallRecord { Kind = CallKind.Rejected, Number = number, Name = name, Time = DateTime.Now, Info = "Bloqueada", Account = AccountId });
            return;
        }
        if (ForaDeEscala)
        {
            // 480 Temporarily Unavailable is sent while outside the call schedule.
            uas.Reject(SIPResponseStatusCodesEnum.TemporarilyUnavailable, null);
            ua.Dispose();
            CallEnded?.Invoke(null, new CallRecord { Kind = CallKind.OutOfSchedule, Number = number, Name = name, Time = DateTime.Now, Info = "Fora da escala de ligações", Account = AccountId });
            return;
        }

        // encaminhar sempre
        if (settings.ForwardMode == "Sempre" && !string.IsNullOrWhiteSpace(settings.ForwardNumber))
        {
            // Always-forward redirects with a 302 and records the call as missed with the target
            // number.
            Forward(uas, ua);
            CallEnded?.Invoke(null, new CallRecord { Kind = CallKind.Missed, Number = number, Name = name, Time = DateTime.Now, Info = "Encaminhada para " + settings.ForwardNumber, Account = AccountId });
            return;
        }

        // Any call still in the list and not Ended counts as active, including one that is still
        // ringing.
        bool anyActive = calls.Any(c => c.State != CallState.Ended);
        // Busy applies when do-not-disturb is on, or in single-call mode while another call
        // exists.
        if ((settings.DoNotDisturb || (anyActive && settings.SingleCallMode)))
        {
            // ocupado — encaminha em caso de "Ocupado"
            if (settings.ForwardMode == "Ocupado" && !string.IsNullOrWhiteSpace(settings.ForwardNumber))
            {
                Forward(uas, ua);
                CallEnded?.Invoke(null, new CallRecord { Kind = CallKind.Missed, Number = number, Name = name, Time = DateTime.Now, Info = "Encaminhada (ocupado) para " + settings.ForwardNumber, Account = AccountId });
                return;
            }
            // 486 Busy Here. The record kind tells do-not-disturb apart from plain busy.
            uas.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            ua.Dispose();
            CallEnded?.Invoke(null, new CallRecord { Kind = settings.DoNotDisturb ? CallKind.DndRejected : CallKind.Rejected, Number = number, Name = name, Time = DateTime.Now, Info = settings.DoNotDisturb ? "Não perturbe" : "Ocupado", Account = AccountId });
            return;
        }

        // From this point the SipCall owns the user agent, and End disposes it.
        var call = new SipCall
        {
            UA = ua, Uas = uas, Audio = new CallAudio(settings.Codecs), Incoming = true,
            Number = number, Name = name, State = CallState.Incoming, Status = "Chamada recebida"
        };
        HookCall(call);
        // The caller hung up before the call was answered, so it is recorded as missed.
        uas.CallCancelled += (_, _) => Post(() => End(call, "Chamada perdida", CallKind.Missed));   // chamadora desistiu
        // Sends 180 Ringing. A failure here is ignored and the call still rings locally.
        try { uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null); } catch { }

        // Added before UpdateTones so that the ringtone, or the call-waiting tone, takes this call
        // into account.
        calls.Add(call);
        UpdateTones();
        CallsChanged?.Invoke();
        IncomingCall?.Invoke(call);

        // Auto-answer waits the configured number of seconds, with a floor of 0. It answers only
        // if the call is still Incoming by then.
        if (settings.AutoAnswer)
            _ = Task.Delay(Math.Max(0, settings.AutoAnswerDelay) * 1000)
                    .ContinueWith(_ => Post(() => { if (call.State == CallState.Incoming) _ = AnswerAsync(call); }));

        // No-answer forwarding waits at least 5 seconds, so a configured 3 becomes 5000 ms. It
        // redirects only a call that is still ringing.
        if (settings.ForwardMode == "SemResposta" && !string.IsNullOrWhiteSpace(settings.ForwardNumber))
            _ = Task.Delay(Math.Max(5, settings.ForwardNoAnswerSeconds) * 1000)
                    .ContinueWith(_ => Post(() =>
                    {
                        if (call.State == CallState.Incoming)
                        {
                            // No user agent is passed because End disposes the call's user agent
                            // right after.
                            Forward(call.Uas!, null);
                            End(call, "Encaminhada para " + settings.ForwardNumber, CallKind.Missed);
                        }
                    }));
    }

    /// <summary>
    /// Redirects the caller with 302 to ForwardNumber, built as a URI. If building or redirecting
    /// fails, it sends 480 instead. The optional user agent is disposed in both cases.
    /// </summary>
    private void Forward(SIPServerUserAgent uas, SIPUserAgent? disposeUa)
    {
        try
        {
            var target = SIPURI.ParseSIPURIRelaxed(BuildUri(settings.ForwardNumber));
            uas.Redirect(SIPResponseStatusCodesEnum.MovedTemporarily, target);
        }
        catch (Exception ex) { Log("Falha ao encaminhar: " + ex.Message); uas.Reject(SIPResponseStatusCodesEnum.TemporarilyUnavailable, null); }
        disposeUa?.Dispose();
    }

    /// <summary>
    /// async void, called through Post. Exceptions from the answer step are caught, and the rest
    /// runs on the UI context.
    /// </summary>
    private async void HandleReplaces(SIPUserAgent ua, SIPServerUserAgent uas, SIPRequest req)
    {
        // Only the Call-ID part of Replaces is used, and the tag parameters are dropped. The match
        // is made against existing dialogues by Call-ID alone.
        string callId = req.Header.Replaces!.Split(';')[0].Trim();
        var replaced = Calls.FirstOrDefault(c => c.UA.Dialogue?.CallId == callId);
        // An unknown dialogue gets 481 Call/Transaction Does Not Exist.
        if (replaced == null) { uas.Reject(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null); ua.Dispose(); return; }

        var fromUri = req.Header.From?.FromURI;
        var call = new SipCall
        {
            UA = ua, Uas = uas, Audio = new CallAudio(settings.Codecs), Incoming = true,
            Number = fromUri?.User ?? fromUri?.Host ?? "",
            Name = ResolveName?.Invoke(fromUri?.User ?? "") ?? req.Header.From?.FromName?.Trim('"') ?? "",
            State = CallState.Connecting, Status = "Transferida"
        };
        HookCall(call);
        calls.Add(call);
        CallsChanged?.Invoke();
        // The media session is created before answering so the SDP answer can be built from it.
        call.Media = CreateMedia(call);
        bool ok;
        try { ok = await ua.Answer(uas, call.Media, publicIp); }
        catch (Exception ex) { Log("Falha na transferência: " + ex.Message); ok = false; }
        // On success the new leg becomes the connected call. On failure it ends without ever being
        // in the ringing state.
        if (ok)
            OnConnected(call);
        else
            End(call, "Falha na transferência", CallKind.Incoming, false);
        // a chamada substituída termina (sem tocar de novo) quando a nova perna foi atendida
        if (ok) Hangup(replaced, "Substituída por transferência");
    }

    // ---------------------------------------------------------------- discagem
    public string BuildUri(string input)
    {
        string num = input.Trim();
        if (num.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
            num.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            return num;
        if (num.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) num = num[4..];
        if (num.StartsWith("callto:", StringComparison.OrdinalIgnoreCase)) num = num[7..].TrimStart('/');

        // endereço completo
        if (num.Contains('@'))
            return "sip:" + num + (num.Contains(';') ? "" : TransportParam);

        // número discado
        if (account == null || account.IsLocal)
            return "sip:" + num;

        // número só com dígitos e separadores: remove a formatação
        // (mantém +, * e #).
        bool digitsOnly = num.All(ch => char.IsDigit(ch) || " -().+*#".Contains(ch));
        // A purely numeric entry loses its formatting. For example, "(11) 9876-5432" becomes
        // "1198765432", while + * # are kept. Entries containing letters are left as typed.
        if (digitsOnly)
            num = new string(num.Where(ch => char.IsDigit(ch) || ch == '+' || ch == '*' || ch == '#').ToArray());

        // With DialingPrefix "0", that number becomes "sip:01198765432@domain" plus the transport
        // parameter.
        num = account.DialingPrefix.Trim() + num;
        return $"sip:{num}@{account.EffectiveDomain}{TransportParam}";
    }

    /// <summary>
    /// Builds the From header for outgoing requests.
    /// </summary>
    private string FromHeader()
    {
        if (account == null || account.IsLocal)
        {
            // endereço IP local real (não dá para usar 0.0.0.0 no From)
            var localIp = Dns.GetHostAddresses(Dns.GetHostName())
                             .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            // The username falls back to "fentanor" when it is empty or there is no account.
            string u = account?.Username is { Length: > 0 } ? account.Username : "fentanor";
            return $"\"{account?.DisplayName}\" <sip:{u}@{localIp ?? IPAddress.Loopback}>";
        }
        // When caller id is hidden, the fixed anonymous identity replaces the real From entirely.
        if (account.HideCallerId) return "\"Anonymous\" <sip:anonymous@anonymous.invalid>";
        // Double quotes are stripped from the display name so they cannot break the quoted string.
        string name = string.IsNullOrWhiteSpace(account.DisplayName) ? "" : "\"" + account.DisplayName.Replace("\"", "") + "\" ";
        return $"{name}<sip:{account.Username.Trim()}@{account.EffectiveDomain}>";
    }

    /// <summary>
    /// The same CallAudio object is both the microphone source and the playback sink for this
    /// call's media session.
    /// </summary>
    private VoIPMediaSession CreateMedia(SipCall call)
    {
        var cfg = new VoIPMediaSessionConfig
        {
            MediaEndPoint = new SIPSorceryMedia.Abstractions.MediaEndPoints
            {
                AudioSource = call.Audio,   // microfone
                AudioSink = call.Audio      // áudio recebido
            },
            RtpSecureMediaOption = account?.MediaEncryption == "SRTP" ? RtpSecureMediaOptionEnum.SdpCryptoNegotiation
                                 : RtpSecureMediaOptionEnum.None
        };
        // The RTP port range is applied only when start is positive and end is greater than start.
        // Otherwise the library chooses the ports.
        if (settings.RtpPortStart > 0 && settings.RtpPortEnd > settings.RtpPortStart)
            cfg.RtpPortRange = new SIPSorcery.Sys.PortRange(settings.RtpPortStart, settings.RtpPortEnd);
        var m = new VoIPMediaSession(cfg);
        // RTP is accepted even when it comes from an address other than the one in the SDP.
        m.AcceptRtpFromAny = true;
        return m;
    }

    /// <summary>Inicia uma chamada. Se <paramref name="consultOf"/> for informada, é uma
    /// chamada de consulta (transferência assistida) e a original não é encerrada.</summary>
    public SipCall? Dial(string number, SipCall? consultOf = null)
    {
        // Returns null for empty input, when the transport is down, or when no valid URI can be
        // built. Each case except empty input raises Notice.
        number = number.Trim();
        if (number.Length == 0) return null;
        if (transport == null)
        {
            Notice?.Invoke("O telefone não está conectado. Verifique a conta.");
            return null;
        }
        string uri;
        try
        {
            uri = BuildUri(number);
            // The built URI must also pass strict parsing. Otherwise the relaxed building above
            // could let through text that cannot be dialed.
            if (!SIPURI.TryParse(uri, out _)) throw new FormatException();
        }
        catch { Notice?.Invoke("Número ou endereço inválido: " + number); return null; }

        // In single-call mode every existing call is hung up. Consult calls are the exception, and
        // they and multi-call mode hold active calls instead. Calls already held or in conference
        // are left alone.
        if (settings.SingleCallMode && consultOf == null)
            foreach (var c in Calls.ToList()) Hangup(c, "Encerrada");
        else
            foreach (var c in Calls.Where(c => c.State == CallState.Connected && !c.OnHold && !c.InConference).ToList())
                SetHold(c, true);

        var ua = new SIPUserAgent(transport, outboundProxy);
        var call = new SipCall
        {
            UA = ua, Audio = new CallAudio(settings.Codecs), Incoming = false,
            Number = number, Name = ResolveName?.Invoke(number) ?? "",
            State = CallState.Calling, Status = "Chamando...",
            ConsultOf = consultOf
        };
        HookCall(call);
        call.Media = CreateMedia(call);

        var extra = new List<string> { "User-Agent: FentaNor/1.0" };
        // When caller id is hidden, a Privacy header is added alongside the anonymous From.
        if (account?.HideCallerId == true) extra.Add("Privacy: id");
        var cd = new SIPCallDescriptor(account?.Username.Trim() ?? "", account?.Password ?? "", uri,
            FromHeader(), uri, null, extra, account?.EffectiveLogin, SIPCallDirection.Out,
            "application/sdp", null, publicIp);

        // The call is listed before signalling starts, and Dial returns right away. RunOutgoing
        // finishes the call in the background.
        calls.Add(call);
        CallsChanged?.Invoke();
        _ = RunOutgoing(call, cd);
        return call;
    }

    /// <summary>
    /// Awaits the INVITE outcome, then settles the call on the UI context. An exception message is
    /// kept as the status so it can be shown.
    /// </summary>
    private async Task RunOutgoing(SipCall call, SIPCallDescriptor cd)
    {
        bool ok;
        try { ok = await call.UA.Call(cd, call.Media); }
        catch (Exception ex) { ok = false; call.Status = ex.Message; }
        Post(() =>
        {
            // The user may have hung up while the INVITE was pending, so a finalized call is left
            // alone.
            if (call.Finalized) return;
            if (ok) OnConnected(call);
            else End(call, string.IsNullOrEmpty(call.Status) || call.Status == "Chamando..." ? "Falha na chamada" : call.Status,
                        CallKind.Outgoing, busyTone: true);
        });
    }

    // ---------------------------------------------------------------- ciclo da chamada
    private void HookCall(SipCall call)
    {
        // Wires library events to call state. Each handler posts its work to the UI context,
        // except the two transfer callbacks that return values or fill in the descriptor.
        var ua = call.UA;

        ua.ClientCallTrying += (_, __) => Post(() =>
        {
            if (call.State == CallState.Calling) { call.Status = "Chamando..."; CallsChanged?.Invoke(); }
        });
        // Moves an outgoing call to Ringing. UpdateTones then starts the ringback tone.
        ua.ClientCallRinging += (_, resp) => Post(() =>
        {
            if (call.State is CallState.Calling or CallState.Ringing)
            {
                call.State = CallState.Ringing;
                call.Status = "Tocando...";
                UpdateTones();
                CallsChanged?.Invoke();
            }
        });
        ua.ClientCallFailed += (_, err, resp) => Post(() =>
        {
            // Maps the failure response to a short status. For example, 486 or 600 becomes
            // "Ocupado" and 487 becomes "Cancelada". RunOutgoing later reuses this status as the
            // end reason.
            call.Status = resp == null
                ? (string.IsNullOrEmpty(err) ? "Falha na chamada" : err)
                : resp.StatusCode switch
                {
                    486 or 600 => "Ocupado",
                    480 => "Indisponível",
                    404 or 604 => "Número não encontrado",
                    403 => "Chamada não permitida (403)",
                    408 => "Sem resposta",
                    487 => "Cancelada",
                    488 or 606 => "Codec/mídia não aceito",
                    503 => "Serviço indisponível",
                    603 => "Recusada",
                    401 or 407 => "Falha de autenticação",
                    _ => $"{resp.StatusCode} {resp.ReasonPhrase}"
                };
        });
        ua.OnCallHungup += _ => Post(() =>
        {
            // During a REFER, the old dialogue's hang-up is ignored while the user agent still has
            // an active call, which is the one toward the transfer target.
            if (call.Transferring && ua.IsCallActive) return; // diálogo antigo cedido à transferida
            End(call, "Desligada pelo outro lado", call.Incoming ? CallKind.Incoming : CallKind.Outgoing);
        });
        ua.RemotePutOnHold += () => Post(() => { call.RemoteHold = true; CallsChanged?.Invoke(); });
        ua.RemoteTookOffHold += () => Post(() => { call.RemoteHold = false; CallsChanged?.Invoke(); });

        // este lado transferido (recebe REFER): a chamada passa a falar com o destino
        ua.OnTransferRequested += (to, by) =>
        {
            // Set directly, not posted, so the hang-up check above already sees it when the old
            // dialogue ends.
            call.Transferring = true;
            Post(() => { call.Status = "Sendo transferida para " + (to?.URI?.User ?? to?.URI?.ToString()); CallsChanged?.Invoke(); });
            // Accepts every incoming REFER.
            return true;
        };
        // a nova chamada criada pela transferência usa a identidade e as credenciais da conta
        ua.OnTransferCallDescriptorCreated += (cd, referRequest) =>
        {
            // The call generated by the transfer signs in with this account's identity,
            // credentials and public IP, just like Dial.
            cd.From = FromHeader();
            cd.Username = account?.Username.Trim() ?? "";
            cd.AuthUsername = account?.EffectiveLogin;
            cd.Password = account?.Password ?? "";
            cd.MangleIPAddress = publicIp;
            cd.CustomHeaders ??= new();
            cd.CustomHeaders.Add("User-Agent: FentaNor/1.0");
        };
        // After a transfer requested by the far end succeeds, the call now represents the target.
        // It gets the target's number and name, and its talk time restarts.
        ua.OnTransferToTargetSuccessful += target => Post(() =>
        {
            call.Transferring = false;
            string who = target?.URI?.User ?? target?.URI?.Host ?? call.Number;
            RecordTransfer(call, TransferKind.Requested, who, true, "Transferência solicitada pelo outro lado");
            call.Number = who;
            call.Name = ResolveName?.Invoke(call.Number) ?? target?.Name ?? "";
            call.Status = "Transferida";
            call.ConnectedAt = DateTime.Now;   // tempo de conversa conta a partir da transferência
            CallsChanged?.Invoke();
        });
        ua.OnTransferToTargetFailed += target => Post(() =>
        {
            call.Transferring = false;
            call.Status = "Transferência falhou";
            RecordTransfer(call, TransferKind.Requested, target?.URI?.User ?? target?.URI?.Host ?? "", false, "Transferência solicitada pelo outro lado falhou");
            // The call ends only if nothing is left active on the user agent. Otherwise the
            // original conversation goes on.
            if (!ua.IsCallActive) End(call, "Transferência falhou", CallKind.Incoming, busyTone: false);
            else CallsChanged?.Invoke();
        });
        ua.OnTransferNotify += sf => Post(() => Log("NOTIFY transferência: " + sf));
    }

    private void OnConnected(SipCall call)
    {
        // A call finalized while answering or dialing is not revived.
        if (call.Finalized) return;
        call.State = CallState.Connected;
        call.Answered = true;
        // Keeps an existing connect time, such as one set by a transfer, instead of overwriting
        // it.
        call.ConnectedAt ??= DateTime.Now;
        call.Status = call.ConsultOf != null ? "Consulta — conclua ou cancele a transferência" : "Em chamada";
        // Registers the call's audio with the engine. Nothing is heard until this runs.
        audio.Register(call.Audio);
        if (settings.AutoRecord) StartRecording(call);
        UpdateTones();
        CallsChanged?.Invoke();
    }

    public async Task AnswerAsync(SipCall call)
    {
        // Only an Incoming call that has a server agent can be answered. Repeated clicks do
        // nothing.
        if (call.State != CallState.Incoming || call.Uas == null) return;
        // In single-call mode every other call is hung up, ringing or not. Otherwise active calls
        // are put on hold first.
        if (settings.SingleCallMode)
            foreach (var c in Calls.Where(c => c != call).ToList()) Hangup(c, "Encerrada");
        else
            foreach (var c in Calls.Where(c => c != call && c.State == CallState.Connected && !c.OnHold && !c.InConference).ToList())
                SetHold(c, true);

        // Leaving the Incoming state makes UpdateTones stop the ringtone before the answer is
        // sent.
        call.State = CallState.Connecting;
        call.Status = "Conectando...";
        UpdateTones();
        CallsChanged?.Invoke();

        call.Media = CreateMedia(call);
        bool ok;
        try { ok = await call.UA.Answer(call.Uas, call.Media, publicIp); }
        catch (Exception ex) { Log("Falha ao atender: " + ex.Message); ok = false; }
        // A failed answer is recorded as missed.
        if (ok) OnConnected(call);
        else End(call, "Falha ao atender", CallKind.Missed);
    }

    public void Reject(SipCall call)
    {
        if (call.State != CallState.Incoming || call.Uas == null) return;
        // Sends 486 Busy Here. A send failure still ends the call locally.
        try { call.Uas.Reject(SIPResponseStatusCodesEnum.BusyHere, null); } catch { }
        End(call, "Recusada", CallKind.Rejected);
    }

    public void SilenceRing(SipCall call)
    {
        // A silenced call still rings on the network. It is only left out of the local ringtone
        // decision.
        call.RingSilenced = true;
        UpdateTones();
    }

    public void Hangup(SipCall call, string reason = "Encerrada")
    {
        // Chooses the signalling by state: an incoming call gets 486, a pending outgoing call gets
        // CANCEL, and anything else gets BYE. Signalling errors are logged, and the call is still
        // ended locally.
        if (call.Finalized) return;
        try
        {
            switch (call.State)
            {
                case CallState.Incoming:
                    call.Uas?.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                    // The call ends here as Rejected, and the shared End after the switch is
                    // skipped.
                    End(call, "Recusada", CallKind.Rejected);
                    return;
                case CallState.Calling or CallState.Ringing:
                    call.UA.Cancel();
                    break;
                default:
                    call.UA.Hangup();
                    break;
            }
        }
        catch (Exception ex) { Log("Erro ao desligar: " + ex.Message); }
        // The kind follows direction. End turns an unanswered incoming call into Missed.
        End(call, reason, call.Incoming ? CallKind.Incoming : CallKind.Outgoing);
    }

    /// <summary>
    /// The single exit for calls that have a SipCall. It is idempotent through Finalized, releases
    /// the audio, media and user agent, removes the call, and publishes the record.
    /// </summary>
    private void End(SipCall call, string status, CallKind kind, bool busyTone = false)
    {
        if (call.Finalized) return;
        call.Finalized = true;
        call.State = CallState.Ended;
        call.Status = status;
        // Cancels the token, which aborts any transfer still waiting on this call.
        call.Cts.Cancel();
        audio.Unregister(call.Audio);
        try { call.Media?.Close(status); } catch { }
        try { call.UA.Dispose(); } catch { }
        calls.Remove(call);

        // conferência com apenas uma chamada dissolve
        var confCalls = Calls.Where(c => c.InConference).ToList();
        // A conference left with one member stops mixing that remaining call.
        if (confCalls.Count == 1) confCalls[0].Audio.InConference = false;

        // The busy tone plays only for a failed outgoing call that was never answered and not
        // cancelled, and only when no other call is left.
        if (busyTone && !call.Answered && status != "Cancelada" && Calls.Count == 0)
        {
            audio.EnsureOutput();
            audio.BusyTone.Start(2500);
        }
        if (!call.Answered && call.Incoming && kind == CallKind.Incoming) kind = CallKind.Missed;
        var record = new CallRecord
        {
            Id = call.Uid, Kind = kind, Number = call.Number, Name = call.Name,
            Time = call.Created, DurationSeconds = (int)call.Duration.TotalSeconds, Info = status,
            RingSeconds = call.Incoming ? (call.ConnectedAt is { } cn ? Math.Max(0, (int)(cn - call.Created).TotalSeconds)
                                                                     : (int)(DateTime.Now - call.Created).TotalSeconds) : null,
            TransferredTo = call.TransferredTo,
            Account = AccountId
        };
        UpdateTones();
        CallsChanged?.Invoke();
        CallEnded?.Invoke(call, record);
    }

    private void UpdateTones()
    {
        // Ringback plays while any outgoing call is in Ringing. It is started or stopped only when
        // that need changes.
        bool hasDialing = Calls.Any(c => !c.Incoming && c.State == CallState.Ringing);
        if (hasDialing && !audio.Ringback.Active)
        {
            audio.EnsureOutput();
            audio.Ringback.Start();
        }
        else if (!hasDialing && audio.Ringback.Active)
        {
            audio.Ringback.Stop();
        }

        bool hasConnected = Calls.Any(c => c.State == CallState.Connected);
        bool hasIncoming = Calls.Any(c => c.State == CallState.Incoming && !c.RingSilenced);
        // When a call is already connected, a new incoming call plays the call-waiting tone
        // instead of the ringtone.
        if (hasIncoming && hasConnected)
        {
            ring.Stop();
            if (!audio.CallWaiting.Active) audio.CallWaiting.Start(0);
        }
        else
        {
            if (audio.CallWaiting.Active) audio.CallWaiting.Stop();
            if (hasIncoming && !ring.IsPlaying)
            {
                // The ringtone device is looked up by its configured name on every start, so a
                // changed setting applies to the next call.
                int dev = AudioEngine.FindDevice(AudioEngine.OutputDevices(), settings.RingDevice);
                ring.Start(dev, settings.RingtoneFile, settings.RingVolume);
            }
            else if (!hasIncoming && ring.IsPlaying)
            {
                ring.Stop();
            }
        }
    }

    // =================================================================== ações
    public void SetHold(SipCall call, bool hold)
    {
        // Only Connected calls can change hold, and asking for the current state does nothing.
        if (call.State != CallState.Connected || call.OnHold == hold) return;
        try
        {
            if (hold)
            {
                call.UA.PutOnHold();
                call.Audio.OnHold = true;
                // A held call leaves the conference mix.
                call.Audio.InConference = false;
            }
            else
            {
                // só uma chamada ativa na janela: as demais entram em espera
                foreach (var other in Calls.Where(c => c != call && c.State == CallState.Connected && !c.OnHold && !c.InConference).ToList())
                    SetHold(other, true);
                call.UA.TakeOffHold();
                call.Audio.OnHold = false;
            }
        }
        catch (Exception ex) { Notice?.Invoke("Não foi possível alterar a espera: " + ex.Message); }
        CallsChanged?.Invoke();
    }

    public void ToggleMute(SipCall call)
    {
        // Muting only toggles the CallAudio flag. No SIP signalling is sent.
        call.Audio.Muted = !call.Audio.Muted;
        CallsChanged?.Invoke();
    }

    public void SendDtmf(SipCall call, char digit)
    {
        // The local key tone plays even when the call is not connected.
        if (settings.LocalDtmfTones) audio.PlayDtmf(digit);
        if (call.State != CallState.Connected) return;
        // Maps keys to RFC 4733 event codes: '0'-'9' become 0-9, '*' becomes 10 and '#' becomes
        // 11. Any other key maps to 255 and is dropped.
        byte code = digit switch
        {
            >= '0' and <= '9' => (byte)(digit - '0'),
            '*' => 10,
            '#' => 11,
            _ => 255
        };
        if (code == 255) return;
        call.UA.SendDtmf(code);
    }

    /// <summary>Transferência cega: encaminha a outra parte sem consulta (REFER).</summary>
    public async Task<bool> BlindTransferAsync(SipCall call, string number)
    {
        // Sends REFER to the number's URI and waits up to 15 s, or until the call ends. The
        // attempt is always recorded, whatever the outcome.
        if (call.State != CallState.Connected) return false;
        SIPURI dest;
        try { dest = SIPURI.ParseSIPURIRelaxed(BuildUri(number)); }
        catch { Notice?.Invoke("Destino inválido: " + number); return false; }

        call.Status = "Transferindo para " + number + "...";
        CallsChanged?.Invoke();
        bool ok;
        try { ok = await call.UA.BlindTransfer(dest, TimeSpan.FromSeconds(15), call.Cts.Token, null, account?.EffectiveLogin, account?.Password); }
        catch (Exception ex) { Log("Transferência: " + ex.Message); ok = false; }
        RecordTransfer(call, TransferKind.Blind, number, ok, ok ? "Aceita pelo servidor" : "Não aceita pelo servidor");

        // The call may have ended during the wait. In that case only the result is returned.
        if (call.Finalized) return ok;
        if (ok)
        {
            // a outra parte passa a falar com o destino — desliga ESTA perna e deixa o
            // servidor ligar as duas (evita os dois lados falando ao mesmo tempo)
            call.TransferredTo = number;
            // Hang-up happens after TransferredTo is set, so End copies it into the call record.
            Hangup(call, "Transferida para " + number);
            Notice?.Invoke("Chamada transferida com sucesso.");
        }
        else
        {
            call.Status = "Transferência não aceita";
            CallsChanged?.Invoke();
            Notice?.Invoke("A transferência para " + number + " não foi aceita pelo servidor.");
        }
        return ok;
    }

    /// <summary>Inicia uma chamada de consulta para transferência assistida (coloca a atual em espera).</summary>
    public SipCall? StartConsult(SipCall original, string number)
    {
        // Holds the current call and dials with consultOf. That makes Dial skip the single-call
        // hang-up, so the original survives.
        if (original.State != CallState.Connected) return null;
        SetHold(original, true);
        return Dial(number, consultOf: original);
    }

    public async Task<bool> CompleteAttendedTransferAsync(SipCall original, SipCall target)
    {
        // Both legs must be Connected, and the target must have a dialogue. The REFER carries
        // Replaces that points at that dialogue.
        if (original.State != CallState.Connected || target.State != CallState.Connected || target.UA.Dialogue == null)
        {
            Notice?.Invoke("As duas chamadas precisam estar conectadas para concluir a transferência.");
            return false;
        }
        original.Status = "Transferindo...";
        CallsChanged?.Invoke();
        bool ok;
        try
        {
            ok = await original.UA.AttendedTransfer(target.UA.Dialogue, TimeSpan.FromSeconds(15), original.Cts.Token, null, account?.EffectiveLogin, account?.Password);
        }
        catch (Exception ex) { Log("Transferência assistida: " + ex.Message); ok = false; }
        // The record stores the target's number, plus its name when there is one.
        RecordTransfer(original, TransferKind.Attended, target.Number, ok, (ok ? "Concluída" : "Não aceita") + (string.IsNullOrEmpty(target.Name) ? "" : " — destino: " + target.Name));

        if (ok)
        {
            // esta perna só troca de transação e fica sem uso; a outra é despachada no servidor
            original.TransferredTo = target.Number;
            Hangup(original, "Transferida para " + target.Display);
            // The target leg is left up for 4 s and then hung up, unless something else ended it
            // first.
            _ = Task.Delay(4000).ContinueWith(_ => Post(() =>
            {
                if (!target.Finalized) Hangup(target, "Transferida");
            }));
            Notice?.Invoke("Transferência assistida concluída.");
        }
        else
        {
            // On failure, both legs stay up. The original only shows the status.
            if (!original.Finalized) { original.Status = "Transferência não aceita"; CallsChanged?.Invoke(); }
            Notice?.Invoke("A transferência assistida não foi aceita.");
        }
        return ok;
    }

    public void CancelConsult(SipCall consult)
    {
        // The original is read before hanging up, then resumed if it is still alive.
        var original = consult.ConsultOf;
        Hangup(consult, "Consulta cancelada");
        if (original != null && !original.Finalized) SetHold(original, false);
    }

    /// <summary>Conferência de 3 vias: reúne todas as chamadas conectadas numa só mistura.</summary>
    public void Conference()
    {
        // Needs at least two connected calls. Every one of them is taken off hold and mixed
        // together.
        var connected = Calls.Where(c => c.State == CallState.Connected).ToList();
        if (connected.Count < 2)
        {
            Notice?.Invoke("É preciso ter pelo menos duas chamadas conectadas para a conferência.");
            return;
        }
        foreach (var c in connected)
        {
            if (c.OnHold) { try { c.UA.TakeOffHold(); } catch { } c.Audio.OnHold = false; }
            c.Audio.InConference = true;
            // Clearing ConsultOf stops a former consult leg from showing the consult status.
            c.ConsultOf = null;
        }
        CallsChanged?.Invoke();
    }

    public void SplitConference(SipCall keep)
    {
        // Unmixes every call, then holds every connected call except keep. Calls that are already
        // held are skipped inside SetHold.
        foreach (var c in Calls.Where(c => c.InConference)) c.Audio.InConference = false;
        foreach (var c in Calls.Where(c => c != keep && c.State == CallState.Connected).ToList())
            SetHold(c, true);
        CallsChanged?.Invoke();
    }

    public void StartRecording(SipCall call)
    {
        // Starting again while a recording is running does nothing.
        if (call.IsRecording) return;
        // Characters that are not allowed in file names become '_', so "12/34" becomes "12_34".
        string safe = new string(call.Number.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        // The file is named by local timestamp and sanitized number, and saved in RecordingFolder
        // as .wav.
        string file = Path.Combine(settings.RecordingFolder, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{safe}.wav");
        try { call.Audio.StartRecording(file); }
        catch (Exception ex) { Notice?.Invoke("Não foi possível gravar: " + ex.Message); }
        CallsChanged?.Invoke();
    }

    public void StopRecording(SipCall call)
    {
        // Stops through CallAudio unconditionally, whether or not a recording is running.
        call.Audio.StopRecording();
        CallsChanged?.Invoke();
    }

    /// <summary>Envia uma mensagem de texto (SIP MESSAGE) para um número/ramal.</summary>
    public bool SendMessage(string number, string text)
    {
        // Returns true once the MESSAGE has been handed off, not once it is delivered. A later
        // final response of 300 or above is reported through Notice.
        if (transport == null) return false;
        try
        {
            string uri = BuildUri(number);
            var cd = new SIPCallDescriptor(account?.Username.Trim() ?? "", account?.Password ?? "", uri,
                FromHeader(), uri, null, null, account?.EffectiveLogin, SIPCallDirection.Out,
                "text/plain;charset=UTF-8", text, null);
            // A non-INVITE client agent sends a single request, using the same identity and
            // credentials as calls.
            var msgUa = new SIPNonInviteClientUserAgent(transport, outboundProxy, cd);
            msgUa.ResponseReceived += resp => Post(() =>
            {
                if (resp != null && !resp.IsSuccessStatusCode && resp.StatusCode >= 300)
                    Notice?.Invoke($"Mensagem para {number} não entregue: {resp.StatusCode} {resp.ReasonPhrase}");
            });
            msgUa.SendRequest(SIPMethodsEnum.MESSAGE);
            return true;
        }
        catch (Exception ex) { Notice?.Invoke("Erro ao enviar mensagem: " + ex.Message); return false; }
    }

    // ================================================================= log
    public void Log(string text)
    {
        // Does nothing unless logging is enabled in the current settings.
        if (!settings.EnableLog) return;
        try
        {
            lock (logLock)
            {
                // The folder is created before each append, so deleting it while running does not
                // stop logging. Any I/O error is swallowed.
                Directory.CreateDirectory(Storage.Folder);
                File.AppendAllText(Storage.LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}\r\n");
            }
        }
        catch { }
    }

    /// <summary>
    /// Logs every SIP request and response. Sent traffic reads local -&gt; remote and received
    /// traffic reads remote -&gt; local.
    /// </summary>
    private void EnableTrace(SIPTransport t)
    {
        t.SIPRequestOutTraceEvent += (l, r, req) => Log($"ENVIADO {l} -> {r}\r\n{req}");
        t.SIPRequestInTraceEvent += (l, r, req) => Log($"RECEBIDO {r} -> {l}\r\n{req}");
        t.SIPResponseOutTraceEvent += (l, r, resp) => Log($"ENVIADO {l} -> {r}\r\n{resp}");
        t.SIPResponseInTraceEvent += (l, r, resp) => Log($"RECEBIDO {r} -> {l}\r\n{resp}");
    }
}
