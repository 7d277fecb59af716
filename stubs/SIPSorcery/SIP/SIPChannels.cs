// Stand-in for the SIPSorcery library (SIPSorcery.SIP): own code written from the callers in src/ and RFC 3261.
// The network channels: UDP datagrams, TCP streams and TLS over TCP (SslStream), framed by Content-Length.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.SIP;

public abstract class SIPChannel
{
    internal SIPProtocolsEnum Protocol { get; set; }
    internal IPEndPoint ListeningEndPoint { get; set; } = new(IPAddress.Any, 0);
    internal Action<SIPChannel, SIPEndPoint, SIPEndPoint, byte[], int>? Received;
    protected volatile bool closed;

    internal abstract Task SendAsync(IPEndPoint dst, byte[] data, string? serverName);
    internal virtual void Close() { closed = true; }

    /// <summary>Endereço local usado para chegar a <paramref name="dst"/> (o sistema escolhe a rota).</summary>
    internal static IPAddress LocalAddressFor(IPAddress dst)
    {
        if (IPAddress.IsLoopback(dst)) return dst;
        try
        {
            using var s = new Socket(dst.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            s.Connect(dst, 9);
            return ((IPEndPoint)s.LocalEndPoint!).Address;
        }
        catch { return IPAddress.Loopback; }
    }
}

public class SIPUDPChannel : SIPChannel
{
    private readonly UdpClient udp;

    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode = false)
    {
        Protocol = SIPProtocolsEnum.udp;
        udp = new UdpClient(endPoint);
        ListeningEndPoint = (IPEndPoint)udp.Client.LocalEndPoint!;
        // sem isto o Windows/Mono fecha o socket quando chega um ICMP port unreachable
        try { udp.Client.IOControl(-1744830452, new byte[] { 0 }, null); } catch { }
        new Thread(ReceiveLoop) { IsBackground = true, Name = "SIP UDP " + ListeningEndPoint.Port }.Start();
    }

    private void ReceiveLoop()
    {
        while (!closed)
        {
            try
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var data = udp.Receive(ref remote);
                if (data.Length <= 4) continue;  // keep-alive CRLF
                var local = new SIPEndPoint(Protocol, LocalAddressFor(remote.Address), ListeningEndPoint.Port);
                Received?.Invoke(this, local, new SIPEndPoint(Protocol, remote), data, data.Length);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
            catch (Exception) { if (closed) return; }
        }
    }

    internal override Task SendAsync(IPEndPoint dst, byte[] data, string? serverName) => udp.SendAsync(data, data.Length, dst);

    internal override void Close() { base.Close(); udp.Close(); }
}

/// <summary>TCP (and, in the subclass, TLS): one connection per remote end point, kept open and reused both ways.</summary>
public class SIPTCPChannel : SIPChannel
{
    private TcpListener? listener;
    private readonly ConcurrentDictionary<string, Stream> streams = new();

    public SIPTCPChannel(IPEndPoint endPoint, bool useDualMode = false) : this(endPoint, SIPProtocolsEnum.tcp, true) { }

    protected SIPTCPChannel(IPEndPoint endPoint, SIPProtocolsEnum protocol, bool listen)
    {
        Protocol = protocol;
        ListeningEndPoint = endPoint;
        if (!listen) return;
        listener = new TcpListener(endPoint);
        listener.Start();
        ListeningEndPoint = (IPEndPoint)listener.LocalEndpoint;
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (!closed)
        {
            TcpClient c;
            try { c = await listener!.AcceptTcpClientAsync(); }
            catch { return; }
            var remote = (IPEndPoint)c.Client.RemoteEndPoint!;
            streams[remote.ToString()] = c.GetStream();
            _ = ReadLoop(c, c.GetStream(), remote);
        }
    }

    protected virtual Task<Stream> WrapClientAsync(TcpClient c, string? serverName) => Task.FromResult<Stream>(c.GetStream());

    private readonly SemaphoreSlim connectLock = new(1, 1);

    internal override async Task SendAsync(IPEndPoint dst, byte[] data, string? serverName)
    {
        if (!streams.TryGetValue(dst.ToString(), out var s))
        {
            await connectLock.WaitAsync();
            try
            {
                if (!streams.TryGetValue(dst.ToString(), out s))
                {
                    var c = new TcpClient(dst.AddressFamily);
                    await c.ConnectAsync(dst.Address, dst.Port);
                    s = await WrapClientAsync(c, serverName ?? dst.Address.ToString());
                    streams[dst.ToString()] = s;
                    _ = ReadLoop(c, s, dst);
                }
            }
            finally { connectLock.Release(); }
        }
        lock (s) s.Write(data, 0, data.Length);
    }

    private async Task ReadLoop(TcpClient c, Stream s, IPEndPoint remote)
    {
        var buf = new byte[65536];
        int have = 0;
        var localEp = (IPEndPoint)c.Client.LocalEndPoint!;
        var local = new SIPEndPoint(Protocol, localEp.Address, ListeningEndPoint.Port == 0 ? localEp.Port : ListeningEndPoint.Port);
        try
        {
            while (!closed)
            {
                int n = await s.ReadAsync(buf, have, buf.Length - have);
                if (n <= 0) break;
                have += n;
                while (true)
                {
                    // descarta CRLF de keep-alive
                    int skip = 0;
                    while (skip < have && (buf[skip] == 13 || buf[skip] == 10)) skip++;
                    if (skip > 0) { Buffer.BlockCopy(buf, skip, buf, 0, have - skip); have -= skip; }
                    string text = Encoding.ASCII.GetString(buf, 0, have);
                    int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (end < 0) break;
                    int len = 0;
                    foreach (var line in text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None))
                    {
                        int col = line.IndexOf(':');
                        if (col < 0) continue;
                        var name = line.Substring(0, col).Trim();
                        if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || name == "l")
                            int.TryParse(line.Substring(col + 1).Trim(), out len);
                    }
                    int total = end + 4 + len;
                    if (have < total) break;
                    var msg = new byte[total];
                    Buffer.BlockCopy(buf, 0, msg, 0, total);
                    Buffer.BlockCopy(buf, total, buf, 0, have - total);
                    have -= total;
                    Received?.Invoke(this, local, new SIPEndPoint(Protocol, remote), msg, total);
                }
            }
        }
        catch { }
        streams.TryRemove(remote.ToString(), out _);
        try { c.Close(); } catch { }
    }

    internal override void Close()
    {
        base.Close();
        try { listener?.Stop(); } catch { }
        foreach (var s in streams.Values) try { s.Dispose(); } catch { }
        streams.Clear();
    }
}

/// <summary>TLS client connections (no server certificate is given, so it does not listen).</summary>
public class SIPTLSChannel : SIPTCPChannel
{
    private readonly RemoteCertificateValidationCallback? validate;

    public SIPTLSChannel(IPEndPoint endPoint, bool useDualMode = false, RemoteCertificateValidationCallback? certificateValidationCallback = null)
        : base(endPoint, SIPProtocolsEnum.tls, false)
    {
        validate = certificateValidationCallback;
    }

    protected override async Task<Stream> WrapClientAsync(TcpClient c, string? serverName)
    {
        var ssl = new SslStream(c.GetStream(), false, validate ?? ((_, _, _, e) => e == SslPolicyErrors.None));
        await ssl.AuthenticateAsClientAsync(serverName ?? "");
        return ssl;
    }
}
