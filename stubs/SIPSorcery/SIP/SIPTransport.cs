// Stand-in for the SIPSorcery library (SIPSorcery.SIP): own code written from the callers in src/ and RFC 3261.
// SIPTransport: channels, Via handling, client/server transactions with the RFC 3261 UDP timers
// (A/E doubling from T1, capped at T2 for non-INVITE; B/F = 64*T1; G for final INVITE responses until ACK),
// and dispatch of in-dialog requests to the user agents.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.SIP;

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportRequestTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportResponseTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse);

public class SIPTransport
{
    private readonly List<SIPChannel> channels = new();
    private volatile bool shutdown;

    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;
    public event SIPTransportRequestTraceDelegate? SIPRequestInTraceEvent, SIPRequestOutTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseInTraceEvent, SIPResponseOutTraceEvent;

    private sealed class ClientTx
    {
        public SIPRequest Request = null!;
        public SIPEndPoint Dst = null!;
        public TaskCompletionSource<SIPResponse?> Final = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Action<SIPResponse>? Provisional;
        public volatile bool GotResponse;
        public SIPRequest? Ack;   // ACK of a non-2xx final (same branch)
    }

    private sealed class ServerTx
    {
        public SIPResponse? Last;
        public DateTime Created = DateTime.UtcNow;
        public volatile bool Acked;
        public Action<SIPRequest>? OnCancel;
        public SIPRequest? CancelPending;   // CANCEL chegou antes de o user agent assumir o INVITE
    }

    private readonly ConcurrentDictionary<string, ClientTx> clientTx = new();
    private readonly ConcurrentDictionary<string, ServerTx> serverTx = new();
    private readonly ConcurrentDictionary<string, Action<SIPRequest>> dialogs = new();
    private readonly ConcurrentDictionary<string, (SIPRequest ack, SIPEndPoint dst, DateTime at)> acks2xx = new();

    public SIPTransport() { }

    public void AddSIPChannel(SIPChannel channel)
    {
        channel.Received = OnReceived;
        lock (channels) channels.Add(channel);
    }

    public void Shutdown()
    {
        shutdown = true;
        lock (channels) foreach (var c in channels) try { c.Close(); } catch { }
        foreach (var t in clientTx.Values) t.Final.TrySetResult(null);
    }

    private SIPChannel GetChannel(SIPProtocolsEnum protocol)
    {
        lock (channels)
            return channels.FirstOrDefault(c => c.Protocol == protocol)
                ?? throw new ApplicationException("Nenhum canal SIP " + protocol + " aberto.");
    }

    /// <summary>Endereço/porta locais que o outro lado vê para <paramref name="dst"/> (Via, Contact, SDP).</summary>
    internal SIPEndPoint GetLocalEndPoint(SIPEndPoint dst)
    {
        var ch = GetChannel(dst.Protocol);
        int port = ch.ListeningEndPoint.Port;
        if (port == 0 && dst.Protocol != SIPProtocolsEnum.udp) port = GetChannel(SIPProtocolsEnum.udp).ListeningEndPoint.Port;
        return new SIPEndPoint(dst.Protocol, SIPChannel.LocalAddressFor(dst.Address), port);
    }

    /// <summary>host[:port] da URI (ou do proxy) → end point; A record only.</summary>
    internal static async Task<SIPEndPoint> ResolveAsync(SIPURI uri)
    {
        var proto = uri.Protocol;
        int port = uri.Port ?? (proto == SIPProtocolsEnum.tls ? 5061 : 5060);
        string host = uri.HostName.Trim('[', ']');
        if (!IPAddress.TryParse(host, out var ip))
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs[0];
        }
        return new SIPEndPoint(proto, ip, port);
    }

    // ------------------------------------------------------------------ envio
    public Task SendResponseAsync(SIPResponse resp)
    {
        if (resp.RemoteSIPEndPoint == null) return Task.CompletedTask;
        string key = resp.Header.Branch + "|" + resp.Header.CSeqMethod;
        if (serverTx.TryGetValue(key, out var tx))
        {
            tx.Last = resp;
            // resposta final a INVITE por UDP: retransmite (timer G) até o ACK
            if (resp.Header.CSeqMethod == SIPMethodsEnum.INVITE && resp.StatusCode >= 200 && resp.RemoteSIPEndPoint.Protocol == SIPProtocolsEnum.udp)
                _ = RetransmitUntilAck(tx, resp);
        }
        return SendResponseRaw(resp);
    }

    private async Task RetransmitUntilAck(ServerTx tx, SIPResponse resp)
    {
        int wait = SIPConstants.T1, spent = 0;
        while (!shutdown && spent < SIPConstants.TimerB)
        {
            await Task.Delay(wait);
            spent += wait;
            if (tx.Acked || tx.Last != resp) return;
            await SendResponseRaw(resp);
            wait = Math.Min(wait * 2, SIPConstants.T2);
        }
    }

    private async Task SendResponseRaw(SIPResponse resp)
    {
        try
        {
            var ch = GetChannel(resp.RemoteSIPEndPoint!.Protocol);
            SIPResponseOutTraceEvent?.Invoke(resp.LocalSIPEndPoint ?? GetLocalEndPoint(resp.RemoteSIPEndPoint), resp.RemoteSIPEndPoint, resp);
            await ch.SendAsync(resp.RemoteSIPEndPoint.GetIPEndPoint(), resp.GetBytes(), null);
        }
        catch (Exception) { }
    }

    public async Task SendRawAsync(SIPEndPoint localSIPEndPoint, SIPEndPoint dstEndPoint, byte[] buffer)
    {
        try { await GetChannel(dstEndPoint.Protocol).SendAsync(dstEndPoint.GetIPEndPoint(), buffer, null); } catch { }
    }

    /// <summary>Sends a request with no transaction (ACK for 2xx). Adds the Via if missing.</summary>
    internal async Task SendRequestRaw(SIPRequest req, SIPEndPoint dst, string? serverName = null)
    {
        var local = GetLocalEndPoint(dst);
        if (req.Header.Vias.Count == 0)
            req.Header.Vias.Add($"SIP/2.0/{dst.Protocol.ToString().ToUpperInvariant()} {local.Address}:{local.Port};branch={SIPConstants.NewBranch()};rport");
        if (req.Header.Get("Max-Forwards") == null) req.Header.Other.Insert(0, new("Max-Forwards", "70"));
        req.LocalSIPEndPoint = local;
        req.RemoteSIPEndPoint = dst;
        SIPRequestOutTraceEvent?.Invoke(local, dst, req);
        await GetChannel(dst.Protocol).SendAsync(dst.GetIPEndPoint(), req.GetBytes(), serverName ?? req.URI.HostName);
    }

    /// <summary>Client transaction: sends, retransmits over UDP, returns the final response (null on timeout).
    /// Provisional responses go to <paramref name="provisional"/>; a non-2xx final to INVITE is ACKed here.</summary>
    internal async Task<SIPResponse?> SendRequestAsync(SIPRequest req, SIPEndPoint dst, Action<SIPResponse>? provisional = null, int timeoutMs = SIPConstants.TimerB)
    {
        var tx = new ClientTx { Request = req, Dst = dst, Provisional = provisional };
        if (req.Header.Vias.Count == 0)
        {
            var local = GetLocalEndPoint(dst);
            req.Header.Vias.Add($"SIP/2.0/{dst.Protocol.ToString().ToUpperInvariant()} {local.Address}:{local.Port};branch={SIPConstants.NewBranch()};rport");
        }
        // registrada antes de enviar: por TCP/TLS a resposta pode chegar antes do envio terminar
        string key = req.Header.Branch + "|" + req.Method;
        clientTx[key] = tx;
        try
        {
            try { await SendRequestRaw(req, dst); }
            catch (Exception) { return null; }
            bool invite = req.Method == SIPMethodsEnum.INVITE;
            int wait = SIPConstants.T1, spent = 0;
            var start = DateTime.UtcNow;
            while (true)
            {
                var t = await Task.WhenAny(tx.Final.Task, Task.Delay(wait));
                if (t == tx.Final.Task) return tx.Final.Task.Result;
                spent = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                // INVITE com resposta provisória: espera a final sem limite (até CANCEL/timeout da aplicação)
                if (invite && tx.GotResponse) { wait = 1000; continue; }
                if (spent >= timeoutMs || shutdown) return null;
                if (dst.Protocol == SIPProtocolsEnum.udp && !tx.GotResponse)
                    try { await SendRequestRaw(req, dst); } catch { }
                wait = invite ? wait * 2 : Math.Min(wait * 2, SIPConstants.T2);
                wait = Math.Min(wait, Math.Max(1, timeoutMs - spent));
            }
        }
        finally
        {
            // fica um tempo para absorver respostas retransmitidas
            _ = Task.Delay(SIPConstants.TimerB).ContinueWith(_ => clientTx.TryRemove(key, out ClientTx _));
        }
    }

    /// <summary>Keeps the ACK of a 2xx, resent if that 2xx comes again.</summary>
    internal void RememberAck(SIPRequest ack, SIPEndPoint dst)
    {
        string key = ack.Header.CallId + "|" + ack.Header.CSeq;
        acks2xx[key] = (ack, dst, DateTime.UtcNow);
        foreach (var k in acks2xx.Where(a => (DateTime.UtcNow - a.Value.at).TotalMilliseconds > SIPConstants.TimerB).Select(a => a.Key).ToList())
            acks2xx.TryRemove(k, out _);
    }

    internal void RegisterDialog(string callId, string localTag, Action<SIPRequest> handler) => dialogs[callId + "|" + localTag] = handler;
    internal void UnregisterDialog(string callId, string localTag) => dialogs.TryRemove(callId + "|" + localTag, out _);

    /// <summary>Where a CANCEL for this INVITE goes.</summary>
    internal void OnCancel(SIPRequest invite, Action<SIPRequest> handler)
    {
        if (!serverTx.TryGetValue(invite.Header.Branch + "|INVITE", out var tx)) return;
        tx.OnCancel = handler;
        if (tx.CancelPending != null) handler(tx.CancelPending);
    }

    // ------------------------------------------------------------------ recepção
    private void OnReceived(SIPChannel channel, SIPEndPoint local, SIPEndPoint remote, byte[] data, int count)
    {
        if (shutdown) return;
        SIPMessageBase? msg;
        try { msg = SIPMessageBase.Parse(data, count); }
        catch { return; }
        if (msg == null) return;
        msg.LocalSIPEndPoint = local;
        msg.RemoteSIPEndPoint = remote;
        if (msg is SIPResponse resp) OnResponse(resp);
        else if (msg is SIPRequest req) OnRequest(req);
    }

    private void OnResponse(SIPResponse resp)
    {
        SIPResponseInTraceEvent?.Invoke(resp.LocalSIPEndPoint!, resp.RemoteSIPEndPoint!, resp);
        // 200 do INVITE retransmitido (o ACK se perdeu): repete o ACK
        if (resp.Header.CSeqMethod == SIPMethodsEnum.INVITE && resp.IsSuccessStatusCode
            && acks2xx.TryGetValue(resp.Header.CallId + "|" + resp.Header.CSeq, out var a))
        {
            _ = SendRequestRaw(a.ack, a.dst);
            return;
        }
        string key = resp.Header.Branch + "|" + resp.Header.CSeqMethod;
        if (!clientTx.TryGetValue(key, out var tx)) return;
        tx.GotResponse = true;
        if (resp.StatusCode < 200)
        {
            if (!tx.Final.Task.IsCompleted) tx.Provisional?.Invoke(resp);
            return;
        }
        if (tx.Request.Method == SIPMethodsEnum.INVITE && !resp.IsSuccessStatusCode)
        {
            // ACK de resposta final não-2xx pertence à transação (mesmo branch)
            if (tx.Ack == null)
            {
                var ack = new SIPRequest(SIPMethodsEnum.ACK, tx.Request.URI) { Header = new SIPHeader() };
                ack.Header.Vias.Add(tx.Request.Header.Vias[0]);
                ack.Header.From = tx.Request.Header.From;
                ack.Header.To = resp.Header.To;
                ack.Header.CallId = tx.Request.Header.CallId;
                ack.Header.CSeq = tx.Request.Header.CSeq;
                ack.Header.CSeqMethod = SIPMethodsEnum.ACK;
                foreach (var r in tx.Request.Header.GetAll("Route")) ack.Header.Add("Route", r);
                tx.Ack = ack;
            }
            _ = SendRequestRaw(tx.Ack, tx.Dst);
        }
        tx.Final.TrySetResult(resp);
    }

    private void OnRequest(SIPRequest req)
    {
        SIPRequestInTraceEvent?.Invoke(req.LocalSIPEndPoint!, req.RemoteSIPEndPoint!, req);
        // rport/received (RFC 3581): a resposta volta de onde veio; nada a mudar aqui
        string branch = req.Header.Branch ?? "";
        if (req.Method == SIPMethodsEnum.ACK)
        {
            // ACK de não-2xx: mesmo branch do INVITE → absorvido pela transação
            if (serverTx.TryGetValue(branch + "|INVITE", out var itx) && itx.Last != null && !itx.Last.IsSuccessStatusCode)
            {
                itx.Acked = true;
                return;
            }
            // ACK de 2xx: para a retransmissão do 200 e segue para o diálogo
            foreach (var t in serverTx.Values)
                if (t.Last != null && t.Last.IsSuccessStatusCode && t.Last.Header.CallId == req.Header.CallId && t.Last.Header.CSeq == req.Header.CSeq)
                    t.Acked = true;
        }
        else
        {
            string key = branch + "|" + req.Method;
            if (serverTx.TryGetValue(key, out var existing))
            {
                // retransmissão: repete a última resposta
                if (existing.Last != null) _ = SendResponseRaw(existing.Last);
                return;
            }
            foreach (var k in serverTx.Where(s => (DateTime.UtcNow - s.Value.Created).TotalSeconds > 64).Select(s => s.Key).ToList())
                serverTx.TryRemove(k, out _);
            serverTx[key] = new ServerTx();

            if (req.Method == SIPMethodsEnum.CANCEL)
            {
                if (serverTx.TryGetValue(branch + "|INVITE", out var inv) && (inv.Last == null || inv.Last.StatusCode < 200))
                {
                    _ = SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    if (inv.OnCancel != null) inv.OnCancel(req); else inv.CancelPending = req;
                }
                else _ = SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
                return;
            }
        }

        // dentro de um diálogo: para o user agent dono dele
        string? toTag = req.Header.To?.ToTag;
        if (toTag != null)
        {
            if (dialogs.TryGetValue(req.Header.CallId + "|" + toTag, out var handler))
            {
                Task.Run(() => handler(req));
                return;
            }
            if (req.Method == SIPMethodsEnum.ACK) return;
            _ = SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
            return;
        }
        if (req.Method == SIPMethodsEnum.ACK) return;
        var ev = SIPTransportRequestReceived;
        if (ev != null) Task.Run(() => ev(req.LocalSIPEndPoint!, req.RemoteSIPEndPoint!, req));
    }
}
