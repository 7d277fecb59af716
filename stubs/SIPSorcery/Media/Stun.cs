// Stand-in for SIPSorcery (SIPSorcery.Net.STUNClient): a STUN binding request (RFC 5389) over UDP,
// reading XOR-MAPPED-ADDRESS (or the older MAPPED-ADDRESS). Own code written from the RFC.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Net;

public static class STUNClient
{
    private const uint MagicCookie = 0x2112A442;

    /// <summary>Endereço público visto pelo servidor STUN, ou null sem resposta.</summary>
    public static IPAddress? GetPublicIPAddress(string stunServer, int port = 3478)
    {
        var server = IPAddress.TryParse(stunServer, out var ip) ? ip
            : Dns.GetHostAddresses(stunServer).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.ReceiveTimeout = 1000;
        var req = new byte[20];
        req[1] = 0x01;                                           // Binding Request, sem atributos
        req[4] = 0x21; req[5] = 0x12; req[6] = 0xA4; req[7] = 0x42;
        var id = new byte[12];
        new Random().NextBytes(id);
        Array.Copy(id, 0, req, 8, 12);
        for (int attempt = 0; attempt < 3; attempt++)            // retransmite (RFC 5389 7.2.1, simplificado)
        {
            udp.Send(req, req.Length, new IPEndPoint(server, port));
            var deadline = DateTime.UtcNow.AddSeconds(1);
            while (DateTime.UtcNow < deadline)
            {
                IPEndPoint? from = null;
                byte[] resp;
                try { resp = udp.Receive(ref from); } catch (SocketException) { break; }
                if (resp.Length < 20 || resp[0] != 0x01 || resp[1] != 0x01) continue;   // Binding Success Response
                if (!resp.Skip(8).Take(12).SequenceEqual(id)) continue;
                var addr = ParseAddress(resp);
                if (addr != null) return addr;
            }
        }
        return null;
    }

    private static IPAddress? ParseAddress(byte[] r)
    {
        int len = (r[2] << 8) | r[3];
        IPAddress? mapped = null;
        for (int pos = 20; pos + 4 <= 20 + len && pos + 4 <= r.Length;)
        {
            int type = (r[pos] << 8) | r[pos + 1], alen = (r[pos + 2] << 8) | r[pos + 3];
            int v = pos + 4;
            if (alen >= 8 && r[v + 1] == 0x01 && v + 8 <= r.Length)           // família IPv4
            {
                var a = new byte[] { r[v + 4], r[v + 5], r[v + 6], r[v + 7] };
                if (type == 0x0020)                                          // XOR-MAPPED-ADDRESS
                {
                    for (int i = 0; i < 4; i++) a[i] ^= (byte)(MagicCookie >> (24 - 8 * i));
                    return new IPAddress(a);
                }
                if (type == 0x0001) mapped = new IPAddress(a);                // MAPPED-ADDRESS
            }
            pos = v + ((alen + 3) & ~3);
        }
        return mapped;
    }
}
