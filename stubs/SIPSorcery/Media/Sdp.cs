// Stand-in for SIPSorcery (its SDP handling): just what the offer/answer of one audio stream needs
// (RFC 4566 lines, RFC 3264 offer/answer, RFC 4568 a=crypto). Own code written from the RFCs.
using System.Net;

namespace SIPSorcery.Net;

/// <summary>O que interessa de um SDP recebido: o primeiro m=audio.</summary>
internal sealed class SdpAudio
{
    public IPAddress? Address;
    public int Port;
    public string Proto = "RTP/AVP";
    public List<int> Payloads = new();
    public Dictionary<int, (string Name, int Clock, int Channels)> RtpMaps = new();
    public Dictionary<int, string> Fmtp = new();
    public List<(string Tag, string Suite, string Key)> Crypto = new();
    public string Direction = "sendrecv";
    // as outras linhas m= da oferta (vídeo etc.), na ordem: a resposta as recusa com porta 0 (RFC 3264 6)
    public List<string> OtherMedia = new();
    public int AudioIndex;

    /// <summary>
    /// Only the first m=audio section is read in full, and other media lines keep just their first
    /// fields; SIPSorcery's SDP parser keeps every media announcement with all its attributes.
    /// </summary>
    public static SdpAudio? Parse(string sdp)
    {
        SdpAudio? a = null;
        IPAddress? sessionAddr = null;
        bool inAudio = false, done = false, seenM = false;
        var others = new List<string>();
        int audioIndex = 0;
        string sessionDir = "sendrecv";
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length < 2 || line[1] != '=') continue;
            char t = line[0];
            var v = line[2..];
            if (t == 'm')
            {
                if (a != null) done = true;
                seenM = true;
                var f = v.Split(' ');
                inAudio = !done && f[0] == "audio" && f.Length >= 3;
                if (!inAudio)
                {
                    if (f.Length >= 4) others.Add($"{f[0]} 0 {f[2]} {f[3]}");
                    continue;
                }
                audioIndex = others.Count;
                a = new SdpAudio { Port = int.TryParse(f[1].Split('/')[0], out var port) ? port : 0, Proto = f[2], Direction = sessionDir };
                foreach (var pt in f.Skip(3)) if (int.TryParse(pt, out var n)) a.Payloads.Add(n);
                continue;
            }
            if (t == 'c')
            {
                var f = v.Split(' ');
                if (f.Length >= 3 && IPAddress.TryParse(f[2].Split('/')[0], out var ip))
                {
                    if (inAudio) a!.Address = ip; else if (!seenM) sessionAddr = ip;
                }
                continue;
            }
            if (t != 'a') continue;
            if (v is "sendrecv" or "sendonly" or "recvonly" or "inactive")
            {
                if (inAudio) a!.Direction = v; else if (!seenM) sessionDir = v;
                continue;
            }
            if (!inAudio) continue;
            int colon = v.IndexOf(':');
            if (colon < 0) continue;
            string name = v[..colon], val = v[(colon + 1)..];
            int sp = val.IndexOf(' ');
            if (sp < 0) continue;
            if (name == "rtpmap" && int.TryParse(val[..sp], out var rpt))
            {
                var enc = val[(sp + 1)..].Trim().Split('/');
                a!.RtpMaps[rpt] = (enc[0], enc.Length > 1 && int.TryParse(enc[1], out var c) ? c : 8000,
                                   enc.Length > 2 && int.TryParse(enc[2], out var ch) ? ch : 1);
            }
            else if (name == "fmtp" && int.TryParse(val[..sp], out var fpt)) a!.Fmtp[fpt] = val[(sp + 1)..].Trim();
            else if (name == "crypto")
            {
                // a=crypto:<tag> <suite> inline:<chave+sal base64>[|tempo de vida][|MKI]
                var f = val.Split(' ');
                if (f.Length >= 3 && f[2].StartsWith("inline:")) a!.Crypto.Add((f[0], f[1], f[2][7..].Split('|')[0]));
            }
        }
        if (a != null) { a.Address ??= sessionAddr; a.OtherMedia = others; a.AudioIndex = audioIndex; }
        return a;
    }

    /// <summary>nome/relógio/canais de um payload (estáticos da RFC 3551 sem rtpmap).</summary>
    public (string Name, int Clock, int Channels) Map(int pt) =>
        RtpMaps.TryGetValue(pt, out var m) ? m
        : pt switch { 0 => ("PCMU", 8000, 1), 8 => ("PCMA", 8000, 1), 9 => ("G722", 8000, 1), 18 => ("G729", 8000, 1), _ => ("", 0, 0) };
}
