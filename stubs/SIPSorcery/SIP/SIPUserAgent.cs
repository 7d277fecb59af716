// Stand-in for the SIPSorcery library (SIPSorcery.SIP.App): own code written from the callers in src/ and
// RFC 3261 (INVITE/ACK/BYE/CANCEL), RFC 3264 (hold by re-INVITE), RFC 3515 + RFC 5589 (REFER, NOTIFY sipfrag)
// and RFC 3891 (Replaces). One SIPUserAgent carries one call; the media session does the SDP and RTP.
using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>The server side of an incoming INVITE until it is answered, rejected, redirected or cancelled.</summary>
public class SIPServerUserAgent
{
    private readonly SIPTransport transport;
    internal SIPRequest Invite { get; }
    internal string LocalTag { get; } = SIPConstants.NewTag();
    internal volatile bool Finished;

    /// <summary>The caller gave up (CANCEL): the INVITE got 487.</summary>
    public event Action<SIPServerUserAgent, SIPRequest>? CallCancelled;

    public bool IsCancelled { get; private set; }

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
    {
        this.transport = transport;
        Invite = invite;
        transport.OnCancel(invite, cancel =>
        {
            if (Finished) return;
            IsCancelled = true;
            Send(SIPResponseStatusCodesEnum.RequestTerminated, null);
            CallCancelled?.Invoke(this, cancel);
        });
    }

    internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reason)
    {
        var r = SIPResponse.GetResponse(Invite, status, reason);
        if (r.Header.To != null && status != SIPResponseStatusCodesEnum.Trying) r.Header.To.ToTag = LocalTag;
        return r;
    }

    internal void Send(SIPResponseStatusCodesEnum status, string? reason, Action<SIPResponse>? fill = null)
    {
        var r = Response(status, reason);
        fill?.Invoke(r);
        if ((int)status >= 200) Finished = true;
        _ = transport.SendResponseAsync(r);
    }

    public void Progress(SIPResponseStatusCodesEnum progressStatus, string? reasonPhrase, string[]? customHeaders, string? progressContentType, string? progressBody)
    {
        if (Finished) return;
        Send(progressStatus, reasonPhrase, r =>
        {
            if (customHeaders != null)
                foreach (var h in customHeaders) { int c = h.IndexOf(':'); if (c > 0) r.Header.Add(h.Substring(0, c).Trim(), h.Substring(c + 1).Trim()); }
            if (progressBody != null) { r.Header.Set("Content-Type", progressContentType ?? "application/sdp"); r.Body = progressBody; }
        });
    }

    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase, string[]? customHeaders = null)
    {
        if (Finished) return;
        Send(failureStatus, reasonPhrase, r =>
        {
            if (customHeaders != null)
                foreach (var h in customHeaders) { int c = h.IndexOf(':'); if (c > 0) r.Header.Add(h.Substring(0, c).Trim(), h.Substring(c + 1).Trim()); }
        });
    }

    /// <summary>3xx with the new target in Contact.</summary>
    public void Redirect(SIPResponseStatusCodesEnum redirectCode, SIPURI redirectURI)
    {
        if (Finished) return;
        Send(redirectCode, null, r => r.Header.Set("Contact", "<" + redirectURI + ">"));
    }
}

public class SIPUserAgent : IDisposable
{
    private readonly SIPTransport transport;
    private readonly SIPEndPoint? outboundProxy;
    private VoIPMediaSession? media;
    private SIPCallDescriptor? callDescriptor;
    private SIPServerUserAgent? uas;
    private SIPDialogue? oldDialogue;          // diálogo anterior a uma transferência recebida
    private InviteAttempt? pending;            // INVITE de saída ainda sem resposta final
    private TaskCompletionSource<bool>? ackWait;
    private TaskCompletionSource<bool>? referResult;
    private volatile bool referRinging;
    private volatile bool transferring, hungUpWhileTransferring;   // REFER recebido em andamento
    private volatile bool remoteOnHold;
    private volatile bool disposed;
    private readonly SemaphoreSlim dialogLock = new(1, 1);

    public SIPDialogue? Dialogue { get; private set; }
    public bool IsCallActive { get; private set; }

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPDialogue>? OnCallHungup;
    public event Action? RemotePutOnHold, RemoteTookOffHold;
    /// <summary>REFER received: (Refer-To, Referred-By); false declines it.</summary>
    public event Func<SIPUserField, string?, bool>? OnTransferRequested;
    public event Action<SIPCallDescriptor, SIPRequest>? OnTransferCallDescriptorCreated;
    public event Action<SIPUserField>? OnTransferToTargetSuccessful, OnTransferToTargetFailed;
    /// <summary>sipfrag of each NOTIFY about a REFER we sent.</summary>
    public event Action<string>? OnTransferNotify;

    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy)
    {
        this.transport = transport;
        this.outboundProxy = outboundProxy;
    }

    private sealed class InviteAttempt
    {
        public SIPRequest Request = null!;
        public SIPEndPoint Dst = null!;
        public volatile bool Provisional, Cancelled, CancelSent;
    }

    // ================================================================ chamada de saída
    public async Task<bool> Call(SIPCallDescriptor sipCallDescriptor, VoIPMediaSession? mediaSession)
    {
        callDescriptor = sipCallDescriptor;
        media = mediaSession;
        var r = await Invite(sipCallDescriptor, a => pending = a, resp =>
        {
            if (resp.StatusCode == 100) ClientCallTrying?.Invoke(this, resp);
            else ClientCallRinging?.Invoke(this, resp);
        });
        pending = null;
        if (r.dialogue == null)
        {
            ClientCallFailed?.Invoke(this, r.error, r.final);
            return false;
        }
        SetDialogue(r.dialogue);
        return true;
    }

    /// <summary>INVITE with SDP offer, digest, provisional responses, ACK of the 2xx. On success the media is started.</summary>
    private async Task<(SIPDialogue? dialogue, SIPResponse? final, string error)> Invite(SIPCallDescriptor cd, Action<InviteAttempt> started, Action<SIPResponse> provisional)
    {
        SIPURI uri;
        SIPEndPoint dst;
        try
        {
            uri = SIPURI.ParseSIPURIRelaxed(cd.Uri);
            dst = outboundProxy ?? await SIPTransport.ResolveAsync(uri);
        }
        catch (Exception ex) { return (null, null, ex.Message); }
        var local = transport.GetLocalEndPoint(dst);
        var sdpAddress = cd.MangleIPAddress ?? local.Address;
        var from = SIPUserField.ParseSIPUserField(cd.From); from.Tag = SIPConstants.NewTag();
        var to = SIPUserField.ParseSIPUserField(cd.To);
        string user = !string.IsNullOrEmpty(cd.Username) ? cd.Username : from.URI.User ?? "";
        string contact = ContactFor(user, local);
        string? offer = media?.CreateOffer(sdpAddress);
        var req = SIPRequestBuilder.Build(SIPMethodsEnum.INVITE, uri, from, to, SIPConstants.NewCallId(), 1, contact,
            cd.CustomHeaders, offer != null ? "application/sdp" : null, offer);
        var attempt = new InviteAttempt { Dst = dst };
        started(attempt);
        var resp = await SIPRequestBuilder.SendWithAuth(transport, req, dst, cd.AuthUser, cd.Password, p =>
        {
            attempt.Provisional = true;
            if (attempt.Cancelled && !attempt.CancelSent) SendCancel(attempt);
            if (p.StatusCode == 183 && p.Body != null && media != null && media.SetRemoteAnswer(p.Body)) media.StartMedia();  // early media
            provisional(p);
        }, r => attempt.Request = r);
        if (resp == null) return (null, null, attempt.Cancelled ? "Cancelada" : "Timeout: sem resposta do destino");
        if (!resp.IsSuccessStatusCode) return (null, resp, resp.ReasonPhrase);

        var dlg = new SIPDialogue
        {
            CallId = req.Header.CallId, LocalTag = from.Tag!, RemoteTag = resp.Header.To?.ToTag ?? "",
            LocalUserField = SIPUserField.ParseSIPUserField(from.ToString()), RemoteUserField = SIPUserField.ParseSIPUserField(to.ToString()),
            RemoteTarget = TargetFrom(resp.Header.Contact) ?? uri, CSeq = attempt.Request.Header.CSeq, LocalContact = contact
        };
        dlg.LocalUserField.Tag = null;
        dlg.RemoteUserField.Tag = null;
        // Record-Route em ordem inversa para o lado cliente
        foreach (var rr in resp.Header.GetAll("Record-Route").Reverse()) dlg.RouteSet.Add(rr);
        dlg.Destination = await DestinationFor(dlg);
        transport.RegisterDialog(dlg.CallId, dlg.LocalTag, r => OnDialogRequest(dlg, r));
        await SendAck(dlg, attempt.Request.Header.CSeq);
        if (attempt.Cancelled)
        {
            await SendBye(dlg);
            return (null, resp, "Cancelada");
        }
        if (media != null && (resp.Body == null || !media.SetRemoteAnswer(resp.Body)))
        {
            await SendBye(dlg);
            return (null, new SIPResponse(488, null), "Codec/mídia não aceito");
        }
        media?.StartMedia();
        return (dlg, resp, "");
    }

    private static string ContactFor(string user, SIPEndPoint local) =>
        $"<sip:{(string.IsNullOrEmpty(user) ? "" : user + "@")}{local.Address}:{local.Port}{(local.Protocol == SIPProtocolsEnum.udp ? "" : ";transport=" + local.Protocol)}>";

    private static SIPURI? TargetFrom(string? contact)
    {
        if (string.IsNullOrEmpty(contact) || contact!.Trim() == "*") return null;
        try { return SIPUserField.ParseSIPUserField(contact).URI; } catch { return null; }
    }

    private async Task<SIPEndPoint> DestinationFor(SIPDialogue dlg)
    {
        if (outboundProxy != null) return outboundProxy;
        if (dlg.RouteSet.Count > 0) return await SIPTransport.ResolveAsync(SIPUserField.ParseSIPUserField(dlg.RouteSet[0]).URI);
        return await SIPTransport.ResolveAsync(dlg.RemoteTarget);
    }

    private async Task SendAck(SIPDialogue dlg, int cseq, string? body = null)
    {
        var ack = dlg.NewRequest(SIPMethodsEnum.ACK, cseq);
        if (body != null) { ack.Header.Set("Content-Type", "application/sdp"); ack.Body = body; }
        try { await transport.SendRequestRaw(ack, dlg.Destination!); } catch { }
        transport.RememberAck(ack, dlg.Destination!);
    }

    private void SendCancel(InviteAttempt a)
    {
        a.CancelSent = true;
        var inv = a.Request;
        var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, inv.URI) { Header = new SIPHeader() };
        cancel.Header.Vias.Add(inv.Header.Vias[0]);
        cancel.Header.From = inv.Header.From;
        cancel.Header.To = inv.Header.To;
        cancel.Header.CallId = inv.Header.CallId;
        cancel.Header.CSeq = inv.Header.CSeq;
        cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
        foreach (var r in inv.Header.GetAll("Route")) cancel.Header.Add("Route", r);
        _ = transport.SendRequestAsync(cancel, a.Dst);
    }

    /// <summary>Desiste da chamada de saída (CANCEL; o INVITE recebe 487).</summary>
    public void Cancel()
    {
        var a = pending;
        if (a == null) { if (IsCallActive) Hangup(); return; }
        a.Cancelled = true;
        // sem resposta provisória ainda: o CANCEL sai quando ela chegar (RFC 3261 9.1)
        if (a.Provisional && !a.CancelSent && a.Request != null) SendCancel(a);
    }

    // ================================================================ chamada recebida
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        uas = new SIPServerUserAgent(transport, inviteRequest);
        uas.Send(SIPResponseStatusCodesEnum.Trying, null);
        return uas;
    }

    /// <summary>200 OK with the SDP answer (or offer, when the INVITE had none); true once the ACK arrives.</summary>
    public async Task<bool> Answer(SIPServerUserAgent serverUa, VoIPMediaSession mediaSession, IPAddress? publicIpAddress = null)
    {
        uas = serverUa;
        media = mediaSession;
        if (serverUa.Finished || serverUa.IsCancelled) return false;
        var inv = serverUa.Invite;
        var remote = inv.RemoteSIPEndPoint!;
        var local = transport.GetLocalEndPoint(remote);
        var sdpAddress = publicIpAddress ?? local.Address;
        bool offerInInvite = !string.IsNullOrEmpty(inv.Body);
        string? sdp = offerInInvite ? media.CreateAnswer(inv.Body!, sdpAddress) : media.CreateOffer(sdpAddress);
        if (sdp == null)
        {
            serverUa.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
            return false;
        }
        string contact = ContactFor(inv.URI.User ?? "", new SIPEndPoint(remote.Protocol, local.Address, local.Port));
        var dlg = new SIPDialogue
        {
            CallId = inv.Header.CallId, LocalTag = serverUa.LocalTag, RemoteTag = inv.Header.From?.FromTag ?? "",
            LocalUserField = SIPUserField.ParseSIPUserField(inv.Header.To!.ToString()),
            RemoteUserField = SIPUserField.ParseSIPUserField(inv.Header.From!.ToString()),
            RemoteTarget = TargetFrom(inv.Header.Contact) ?? inv.Header.From!.FromURI, CSeq = new Random().Next(1, 10000),
            RemoteCSeq = inv.Header.CSeq, LocalContact = contact
        };
        dlg.LocalUserField.Tag = null;
        dlg.RemoteUserField.Tag = null;
        foreach (var rr in inv.Header.GetAll("Record-Route")) dlg.RouteSet.Add(rr);
        // por TCP/TLS e sem rota, as requisições do diálogo voltam pela mesma conexão
        dlg.Destination = outboundProxy ?? (dlg.RouteSet.Count == 0 && remote.Protocol != SIPProtocolsEnum.udp ? remote : await DestinationFor(dlg));
        ackWait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        transport.RegisterDialog(dlg.CallId, dlg.LocalTag, r => OnDialogRequest(dlg, r));
        Dialogue = dlg;
        serverUa.Send(SIPResponseStatusCodesEnum.Ok, null, r =>
        {
            r.Header.Set("Contact", contact);
            foreach (var rr in inv.Header.GetAll("Record-Route")) r.Header.Add("Record-Route", rr);
            r.Header.Set("Content-Type", "application/sdp");
            r.Body = sdp;
        });
        var t = await Task.WhenAny(ackWait.Task, Task.Delay(SIPConstants.TimerB));
        if (t != ackWait.Task || disposed)
        {
            await SendBye(dlg);
            return false;
        }
        if (offerInInvite) media.StartMedia();
        IsCallActive = true;
        CheckRemoteHold();
        return true;
    }

    private void SetDialogue(SIPDialogue dlg)
    {
        Dialogue = dlg;
        IsCallActive = true;
        CheckRemoteHold();
    }

    private void CheckRemoteHold()
    {
        if (media == null) return;
        var d = media.RemoteDirection;
        bool held = d == "sendonly" || d == "inactive";
        if (held == remoteOnHold) return;
        remoteOnHold = held;
        if (held) RemotePutOnHold?.Invoke(); else RemoteTookOffHold?.Invoke();
    }

    // ================================================================ requisições no diálogo
    private void Respond(SIPRequest req, SIPResponseStatusCodesEnum status, Action<SIPResponse>? fill = null)
    {
        var r = SIPResponse.GetResponse(req, status, null);
        fill?.Invoke(r);
        _ = transport.SendResponseAsync(r);
    }

    private void OnDialogRequest(SIPDialogue dlg, SIPRequest req)
    {
        try
        {
            switch (req.Method)
            {
                case SIPMethodsEnum.ACK:
                    // ACK com SDP: resposta à oferta que mandamos no 200 (INVITE ou re-INVITE sem SDP)
                    if (req.Body != null && dlg == Dialogue && media != null && media.SetRemoteAnswer(req.Body))
                    {
                        media.StartMedia();
                        if (IsCallActive) CheckRemoteHold();
                    }
                    ackWait?.TrySetResult(true);
                    break;
                case SIPMethodsEnum.BYE:
                    Respond(req, SIPResponseStatusCodesEnum.Ok);
                    transport.UnregisterDialog(dlg.CallId, dlg.LocalTag);
                    if (dlg != Dialogue) break;          // diálogo antigo, cedido a uma transferência
                    // quem transferiu desligou antes do fim: a chamada segue viva até o resultado da transferência
                    if (transferring) hungUpWhileTransferring = true;
                    else IsCallActive = false;
                    OnCallHungup?.Invoke(dlg);
                    break;
                case SIPMethodsEnum.INVITE:
                    OnReInvite(dlg, req);
                    break;
                case SIPMethodsEnum.REFER:
                    OnRefer(dlg, req);
                    break;
                case SIPMethodsEnum.NOTIFY:
                    Respond(req, SIPResponseStatusCodesEnum.Ok);
                    if (req.Header.Event?.StartsWith("refer", StringComparison.OrdinalIgnoreCase) == true) OnReferNotify(req);
                    break;
                case SIPMethodsEnum.OPTIONS:
                case SIPMethodsEnum.INFO:
                case SIPMethodsEnum.UPDATE when req.Body == null:
                    Respond(req, SIPResponseStatusCodesEnum.Ok);
                    break;
                default:
                    Respond(req, SIPResponseStatusCodesEnum.NotImplemented);
                    break;
            }
        }
        catch (Exception)
        {
            if (req.Method != SIPMethodsEnum.ACK) Respond(req, SIPResponseStatusCodesEnum.InternalServerError);
        }
    }

    /// <summary>re-INVITE do outro lado: nova oferta (espera, retomada, mudança de endereço).</summary>
    private void OnReInvite(SIPDialogue dlg, SIPRequest req)
    {
        if (media == null || dlg != Dialogue) { Respond(req, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist); return; }
        var local = transport.GetLocalEndPoint(req.RemoteSIPEndPoint!);
        string? sdp = req.Body != null ? media.CreateAnswer(req.Body, callDescriptor?.MangleIPAddress ?? local.Address)
                                      : media.CreateOffer(local.Address);
        if (sdp == null) { Respond(req, SIPResponseStatusCodesEnum.NotAcceptableHere); return; }
        if (TargetFrom(req.Header.Contact) is { } target) dlg.RemoteTarget = target;
        dlg.RemoteCSeq = req.Header.CSeq;
        Respond(req, SIPResponseStatusCodesEnum.Ok, r =>
        {
            r.Header.To!.ToTag = dlg.LocalTag;
            r.Header.Set("Contact", dlg.LocalContact);
            r.Header.Set("Content-Type", "application/sdp");
            r.Body = sdp;
        });
        media.StartMedia();
        CheckRemoteHold();
    }

    /// <summary>Sends a request in the current dialog, answering digest challenges with the call's credentials.</summary>
    private async Task<SIPResponse?> SendInDialog(SIPDialogue dlg, SIPRequest req, string? user = null, string? password = null)
    {
        return await SIPRequestBuilder.SendWithAuth(transport, req, dlg.Destination!, user ?? callDescriptor?.AuthUser, password ?? callDescriptor?.Password,
            null, r => dlg.CSeq = Math.Max(dlg.CSeq, r.Header.CSeq));
    }

    private async Task SendBye(SIPDialogue dlg)
    {
        transport.UnregisterDialog(dlg.CallId, dlg.LocalTag);
        try { await SendInDialog(dlg, dlg.NewRequest(SIPMethodsEnum.BYE)); } catch { }
    }

    public void Hangup()
    {
        var dlg = Dialogue;
        if (pending != null) { Cancel(); return; }
        if (dlg == null || !IsCallActive) return;
        IsCallActive = false;
        _ = SendBye(dlg);
    }

    /// <summary>re-INVITE com a direção local (sendonly = espera, sendrecv = retomada).</summary>
    private async Task<bool> ReInvite(string direction)
    {
        var dlg = Dialogue;
        if (dlg == null || media == null) return false;
        await dialogLock.WaitAsync();
        try
        {
            media.LocalDirection = direction;
            var local = transport.GetLocalEndPoint(dlg.Destination!);
            var req = dlg.NewRequest(SIPMethodsEnum.INVITE);
            req.Header.Set("Content-Type", "application/sdp");
            req.Body = media.CreateOffer(callDescriptor?.MangleIPAddress ?? local.Address);
            SIPRequest sent = req;
            var resp = await SIPRequestBuilder.SendWithAuth(transport, req, dlg.Destination!, callDescriptor?.AuthUser, callDescriptor?.Password,
                null, r => { sent = r; dlg.CSeq = Math.Max(dlg.CSeq, r.Header.CSeq); });
            if (resp == null || !resp.IsSuccessStatusCode) return false;
            await SendAck(dlg, sent.Header.CSeq);
            if (resp.Body != null) media.SetRemoteAnswer(resp.Body);
            return true;
        }
        finally { dialogLock.Release(); }
    }

    public void PutOnHold() => _ = ReInvite("sendonly");

    public void TakeOffHold() => _ = ReInvite("sendrecv");

    /// <summary>RFC 4733 telephone-event (0-9, * = 10, # = 11).</summary>
    public Task SendDtmf(byte key) => media?.SendDtmfEvent(key, 100) ?? Task.CompletedTask;

    // ================================================================ transferências (quem transfere)
    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[]? customHeaders = null,
        string? authUsername = null, string? password = null)
        => Refer("<" + destination + ">", timeout, ct, customHeaders, authUsername, password);

    /// <summary>REFER to the other side with Refer-To = the target of <paramref name="transferee"/> and its dialog in Replaces.</summary>
    public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct, string[]? customHeaders = null,
        string? authUsername = null, string? password = null)
    {
        // Replaces do ponto de vista de quem recebe o INVITE: to-tag = a tag dele, from-tag = a nossa
        string replaces = $"{transferee.CallId};to-tag={transferee.RemoteTag};from-tag={transferee.LocalTag}";
        var target = transferee.RemoteTarget.CopyWithoutHeaders();
        target.Headers = "Replaces=" + Uri.EscapeDataString(replaces);
        return Refer("<" + target + ">", timeout, ct, customHeaders, authUsername, password);
    }

    private async Task<bool> Refer(string referTo, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string? user, string? password)
    {
        var dlg = Dialogue;
        if (dlg == null || !IsCallActive) return false;
        referResult = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        referRinging = false;
        var req = dlg.NewRequest(SIPMethodsEnum.REFER);
        req.Header.Add("Refer-To", referTo);
        req.Header.Add("Referred-By", "<" + dlg.LocalUserField.URI + ">");
        if (customHeaders != null)
            foreach (var h in customHeaders) { int c = h.IndexOf(':'); if (c > 0) req.Header.Add(h.Substring(0, c).Trim(), h.Substring(c + 1).Trim()); }
        var resp = await SendInDialog(dlg, req, user, password);
        if (resp == null || !resp.IsSuccessStatusCode) return false;
        // o resultado vem nos NOTIFY (sipfrag): 2xx = transferida, >= 300 = falhou
        var done = await Task.WhenAny(referResult.Task, Task.Delay(timeout, ct).ContinueWith(_ => { }));
        if (done == referResult.Task) return referResult.Task.Result;
        // sem resposta final no prazo: vale se o destino já estava tocando
        return referRinging;
    }

    private void OnReferNotify(SIPRequest req)
    {
        string frag = req.Body ?? "";
        OnTransferNotify?.Invoke(frag);
        var parts = frag.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !int.TryParse(parts[1], out var code)) return;
        if (code >= 180 && code < 200) referRinging = true;
        else if (code >= 200) referResult?.TrySetResult(code < 300);
    }

    // ================================================================ sendo transferido (REFER recebido)
    private void OnRefer(SIPDialogue dlg, SIPRequest req)
    {
        var raw = req.Header.Get("Refer-To");
        if (raw == null || dlg != Dialogue) { Respond(req, SIPResponseStatusCodesEnum.BadRequest); return; }
        var referTo = SIPUserField.ParseSIPUserField(raw);
        bool accept = OnTransferRequested?.Invoke(referTo, req.Header.Get("Referred-By")) ?? true;
        if (!accept) { Respond(req, SIPResponseStatusCodesEnum.Decline); return; }
        Respond(req, SIPResponseStatusCodesEnum.Accepted, r => r.Header.To!.ToTag = dlg.LocalTag);
        _ = RunTransfer(dlg, req, referTo);
    }

    private async Task RunTransfer(SIPDialogue dlg, SIPRequest refer, SIPUserField referTo)
    {
        transferring = true;
        hungUpWhileTransferring = false;
        await Notify(dlg, "SIP/2.0 100 Trying", false);
        var target = referTo.URI.CopyWithoutHeaders();
        var headers = new List<string>();
        if (referTo.URI.Headers != null)
            foreach (var h in referTo.URI.Headers.Split('&'))
            {
                int eq = h.IndexOf('=');
                if (eq > 0) headers.Add(Uri.UnescapeDataString(h.Substring(0, eq)) + ": " + Uri.UnescapeDataString(h.Substring(eq + 1)));
            }
        var by = refer.Header.Get("Referred-By");
        if (by != null) headers.Add("Referred-By: " + by);
        var cd = new SIPCallDescriptor(callDescriptor?.Username ?? dlg.LocalUserField.URI.User ?? "", callDescriptor?.Password ?? "",
            target.ToString(), dlg.LocalUserField.ToString(), "<" + target + ">", null, headers, callDescriptor?.AuthUsername,
            SIPCallDirection.Out, "application/sdp", null, callDescriptor?.MangleIPAddress);
        OnTransferCallDescriptorCreated?.Invoke(cd, refer);
        (SIPDialogue? dialogue, SIPResponse? final, string error) r;
        try
        {
            if (media != null) media.LocalDirection = "sendrecv";
            r = await Invite(cd, _ => { }, p => { if (!hungUpWhileTransferring) _ = Notify(dlg, $"SIP/2.0 {p.StatusCode} {p.ReasonPhrase}", false); });
        }
        catch (Exception ex) { r = (null, null, ex.Message); }
        var fin = r.final;
        if (!hungUpWhileTransferring) await Notify(dlg, fin != null ? $"SIP/2.0 {fin.StatusCode} {fin.ReasonPhrase}" : "SIP/2.0 408 Request Timeout", true);
        transferring = false;
        if (r.dialogue == null && hungUpWhileTransferring) IsCallActive = false;
        if (r.dialogue != null)
        {
            // a chamada continua com o destino; o diálogo antigo só responde ao BYE de quem transferiu
            callDescriptor = cd;
            oldDialogue = dlg;
            SetDialogue(r.dialogue);
            OnTransferToTargetSuccessful?.Invoke(referTo);
        }
        else
        {
            OnTransferToTargetFailed?.Invoke(referTo);
        }
    }

    private async Task Notify(SIPDialogue dlg, string sipfrag, bool final)
    {
        var n = dlg.NewRequest(SIPMethodsEnum.NOTIFY);
        n.Header.Add("Event", "refer");
        n.Header.Add("Subscription-State", final ? "terminated;reason=noresource" : "active;expires=60");
        n.Header.Add("Content-Type", "message/sipfrag;version=2.0");
        n.Body = sipfrag + "\r\n";
        try { await SendInDialog(dlg, n); } catch { }
    }

    public void Dispose()
    {
        disposed = true;
        ackWait?.TrySetResult(false);
        referResult?.TrySetResult(false);
        var d = Dialogue;
        // o diálogo segue registrado enquanto a chamada estiver ativa (BYE ainda pode chegar)
        if (d != null && !IsCallActive) transport.UnregisterDialog(d.CallId, d.LocalTag);
        if (oldDialogue != null) _ = Task.Delay(SIPConstants.TimerB).ContinueWith(_ => transport.UnregisterDialog(oldDialogue.CallId, oldDialogue.LocalTag));
    }
}
