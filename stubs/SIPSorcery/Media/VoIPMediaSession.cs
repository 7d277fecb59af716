// Stand-in for SIPSorcery (SIPSorcery.Media.VoIPMediaSession and its config): one audio stream over
// RTP/AVP (RFC 3550/3551), or RTP/SAVP with SDES keys (RFC 4568, RFC 3711), offer/answer (RFC 3264)
// and RFC 4733 telephone-events. Own code written from the callers and the RFCs.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    /// <summary>
    /// Only None and SDES keys are offered in this stub; SIPSorcery's enum also has DtlsSrtp.
    /// </summary>
    public enum RtpSecureMediaOptionEnum { None, SdpCryptoNegotiation }
}

namespace SIPSorcery.Media
{
    public sealed class VoIPMediaSessionConfig
    {
        public MediaEndPoints? MediaEndPoint { get; set; }
        public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
        public PortRange? RtpPortRange { get; set; }
    }

    public class VoIPMediaSession
    {
        private const int TelephoneEventPayloadType = 101;

        private readonly IAudioSource? source;
        private readonly IAudioSink? sink;
        private readonly bool secure;
        private readonly Socket rtp;
        private readonly uint ssrc;
        private readonly byte[] localKey = new byte[30];
        private readonly object sendLock = new();
        private readonly long sessionId = DateTime.UtcNow.Ticks & 0x7FFFFFFF;
        private int sdpVersion;
        private ushort seq;
        private uint timestamp;
        private bool marker = true;

        private IPEndPoint? remote;
        private int dtmfPayload = -1, sendPayload;
        private bool canSend = true;
        private SrtpContext? srtpSend, srtpRecv;
        private string? remoteKey;
        private volatile bool started, closed;
        private uint lastDtmfTimestamp = uint.MaxValue;

        /// <summary>aceita RTP de qualquer origem (não só do endereço do SDP remoto)</summary>
        public bool AcceptRtpFromAny { get; set; }
        public int LocalRtpPort { get; }
        /// <summary>evento RFC 4733 recebido: tom (0-9, 10 = *, 11 = #) e a duração (ms) do primeiro pacote</summary>
        public event Action<byte, int>? OnDtmfTone;

        public VoIPMediaSession(VoIPMediaSessionConfig config)
        {
            source = config.MediaEndPoint?.AudioSource;
            sink = config.MediaEndPoint?.AudioSink;
            secure = config.RtpSecureMediaOption == RtpSecureMediaOptionEnum.SdpCryptoNegotiation;
            var rnd = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(rnd); rng.GetBytes(localKey); }
            ssrc = BitConverter.ToUInt32(rnd, 0);
            seq = BitConverter.ToUInt16(rnd, 4);
            timestamp = (uint)rnd[6] << 16 | (uint)rnd[7] << 8;

            rtp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // o Mono liga SO_REUSEADDR por padrão: duas chamadas acabariam na mesma porta
            rtp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            var range = config.RtpPortRange;
            for (int i = 0; range != null && i < range.Count; i++)
            {
                try { rtp.Bind(new IPEndPoint(IPAddress.Any, range.GetNextPort())); break; }
                catch (SocketException) { }
            }
            if (!rtp.IsBound) rtp.Bind(new IPEndPoint(IPAddress.Any, 0));
            LocalRtpPort = ((IPEndPoint)rtp.LocalEndPoint).Port;
            new Thread(ReceiveLoop) { IsBackground = true, Name = "RTP " + LocalRtpPort }.Start();
        }

        // ================================================================ oferta / resposta (usado pelo SIP)

        /// <summary>"sendrecv" | "sendonly" | "inactive" (espera) para a próxima oferta/resposta</summary>
        internal string LocalDirection { get; set; } = "sendrecv";
        /// <summary>direção do último SDP remoto</summary>
        internal string RemoteDirection { get; private set; } = "sendrecv";

        /// <summary>SDP para INVITE / re-INVITE com os codecs na ordem do CallAudio.</summary>
        internal string CreateOffer(IPAddress localAddress)
        {
            var formats = source?.GetAudioSourceFormats() ?? new List<AudioFormat>();
            return BuildSdp(localAddress, formats, TelephoneEventPayloadType, "1", LocalDirection);
        }

        /// <summary>Resposta à oferta remota; null quando não há codec (ou cifra) em comum.</summary>
        internal string? CreateAnswer(string remoteOffer, IPAddress localAddress)
        {
            var offer = SdpAudio.Parse(remoteOffer);
            if (offer == null || offer.Port == 0) return null;
            var common = Common(offer);
            if (common.Count == 0) return null;
            string? tag = null;
            if (!ApplyCrypto(offer, ref tag)) return null;
            dtmfPayload = DtmfPayload(offer);
            ApplyRemote(offer, common[0]);
            // direção da resposta: o que os dois lados permitem (RFC 3264 6.1)
            bool send = Sends(LocalDirection) && Receives(offer.Direction), recv = Receives(LocalDirection) && Sends(offer.Direction);
            string dir = send && recv ? "sendrecv" : send ? "sendonly" : recv ? "recvonly" : "inactive";
            canSend = send;
            return BuildSdp(localAddress, common, dtmfPayload, tag, dir, offer);
        }

        /// <summary>Resposta à nossa oferta; false se não der para usar.</summary>
        internal bool SetRemoteAnswer(string remoteAnswer)
        {
            var ans = SdpAudio.Parse(remoteAnswer);
            if (ans == null || ans.Port == 0) return false;
            var common = Common(ans);
            if (common.Count == 0) return false;
            // quem oferece segue a ordem da resposta (RFC 3264 6.1): os dois lados usam o mesmo codec
            common = common.OrderBy(f => ans.Payloads.IndexOf(f.FormatID)).ToList();
            string? tag = null;
            if (!ApplyCrypto(ans, ref tag)) return false;
            dtmfPayload = DtmfPayload(ans);
            ApplyRemote(ans, common[0]);
            canSend = Sends(LocalDirection) && Receives(ans.Direction);
            return true;
        }

        // telephone-event/8000 do SDP remoto (RFC 4733), -1 se não houver
        private static int DtmfPayload(SdpAudio sdp)
        {
            foreach (var pt in sdp.Payloads)
                if (sdp.Map(pt) is var m && m.Name.Equals("telephone-event", StringComparison.OrdinalIgnoreCase) && m.Clock == 8000) return pt;
            return -1;
        }

        private static bool Sends(string dir) => dir is "sendrecv" or "sendonly";
        private static bool Receives(string dir) => dir is "sendrecv" or "recvonly";

        /// <summary>nossos formatos presentes no SDP remoto, na nossa ordem, com o payload type do remoto</summary>
        private List<AudioFormat> Common(SdpAudio remoteSdp)
        {
            var res = new List<AudioFormat>();
            foreach (var f in source?.GetAudioSourceFormats() ?? new List<AudioFormat>())
                foreach (var pt in remoteSdp.Payloads)
                {
                    var m = remoteSdp.Map(pt);
                    if (m.Name.Equals(f.FormatName, StringComparison.OrdinalIgnoreCase) && m.Clock == f.RtpClockRate)
                    {
                        var g = f;
                        g.FormatID = pt;
                        if (f.Codec == AudioCodecsEnum.OPUS) g.ChannelCount = m.Channels;
                        res.Add(g);
                        break;
                    }
                }
            return res;
        }

        // SDES: a=crypto AES_CM_128_HMAC_SHA1_80 exigido quando RtpSecureMediaOption pede, recusado quando não
        private bool ApplyCrypto(SdpAudio sdp, ref string? tag)
        {
            bool savp = sdp.Proto.Equals("RTP/SAVP", StringComparison.OrdinalIgnoreCase);
            if (!secure) return !savp;
            if (!savp) return false;
            var c = sdp.Crypto.FirstOrDefault(x => x.Suite == SrtpContext.Suite);
            if (c.Key == null) return false;
            byte[] key;
            try { key = Convert.FromBase64String(c.Key); } catch (FormatException) { return false; }
            if (key.Length != 30) return false;
            tag = c.Tag;
            if (c.Key != remoteKey) { srtpRecv = new SrtpContext(key); remoteKey = c.Key; }
            srtpSend ??= new SrtpContext(localKey);
            return true;
        }

        private void ApplyRemote(SdpAudio sdp, AudioFormat format)
        {
            RemoteDirection = sdp.Direction;
            if (sdp.Address != null) remote = new IPEndPoint(sdp.Address, sdp.Port);
            sendPayload = format.FormatID;
            source?.SetAudioSourceFormat(format);
            sink?.SetAudioSinkFormat(format);
        }

        private string BuildSdp(IPAddress addr, List<AudioFormat> formats, int dtmf, string? cryptoTag, string direction, SdpAudio? offer = null)
        {
            if (addr.Equals(IPAddress.Any)) addr = IPAddress.Loopback;
            var pts = formats.Select(f => f.FormatID).ToList();
            if (dtmf >= 0) pts.Add(dtmf);
            var sb = new StringBuilder();
            sb.Append("v=0\r\n");
            sb.Append($"o=- {sessionId} {++sdpVersion} IN IP4 {addr}\r\n");
            sb.Append("s=-\r\n");
            sb.Append($"c=IN IP4 {addr}\r\n");
            sb.Append("t=0 0\r\n");
            for (int i = 0; offer != null && i < offer.AudioIndex; i++) sb.Append($"m={offer.OtherMedia[i]}\r\n");
            sb.Append($"m=audio {LocalRtpPort} {(secure ? "RTP/SAVP" : "RTP/AVP")} {string.Join(" ", pts)}\r\n");
            foreach (var f in formats)
            {
                sb.Append($"a=rtpmap:{f.FormatID} {f.FormatName}/{f.RtpClockRate}{(f.Codec == AudioCodecsEnum.OPUS ? "/" + f.ChannelCount : "")}\r\n");
                if (!string.IsNullOrEmpty(f.Parameters)) sb.Append($"a=fmtp:{f.FormatID} {f.Parameters}\r\n");
            }
            if (dtmf >= 0) sb.Append($"a=rtpmap:{dtmf} telephone-event/8000\r\na=fmtp:{dtmf} 0-16\r\n");
            if (secure) sb.Append($"a=crypto:{cryptoTag ?? "1"} {SrtpContext.Suite} inline:{Convert.ToBase64String(localKey)}\r\n");
            sb.Append("a=ptime:20\r\n");
            sb.Append($"a={direction}\r\n");
            for (int i = offer?.AudioIndex ?? 0; offer != null && i < offer.OtherMedia.Count; i++) sb.Append($"m={offer.OtherMedia[i]}\r\n");
            return sb.ToString();
        }

        // ================================================================ RTP

        /// <summary>Começa a mídia depois de acertada a oferta/resposta (idempotente).</summary>
        internal void StartMedia()
        {
            if (started || closed) return;
            started = true;
            if (source != null)
            {
                source.OnAudioSourceEncodedSample += SendAudio;
                source.StartAudio();
            }
            sink?.StartAudioSink();
        }

        private void SendAudio(uint durationRtpUnits, byte[] payload)
        {
            lock (sendLock)
            {
                if (canSend) Send(sendPayload, marker, timestamp, payload);
                marker = false;
                timestamp += durationRtpUnits;
            }
        }

        private void Send(int pt, bool mark, uint ts, byte[] payload)
        {
            var ep = remote;
            if (ep == null || closed) return;
            var p = new byte[12 + payload.Length];
            p[0] = 0x80;
            p[1] = (byte)((mark ? 0x80 : 0) | (pt & 0x7F));
            p[2] = (byte)(seq >> 8); p[3] = (byte)seq;
            seq++;
            p[4] = (byte)(ts >> 24); p[5] = (byte)(ts >> 16); p[6] = (byte)(ts >> 8); p[7] = (byte)ts;
            p[8] = (byte)(ssrc >> 24); p[9] = (byte)(ssrc >> 16); p[10] = (byte)(ssrc >> 8); p[11] = (byte)ssrc;
            Array.Copy(payload, 0, p, 12, payload.Length);
            if (srtpSend != null) p = srtpSend.Protect(p);
            try { rtp.SendTo(p, ep); } catch (Exception) { }
        }

        private void ReceiveLoop()
        {
            var buf = new byte[2048];
            while (!closed)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = rtp.ReceiveFrom(buf, ref from); }
                catch (Exception) { if (closed) return; continue; }
                try { OnPacket((IPEndPoint)from, buf, n); } catch (Exception) { }
            }
        }

        private void OnPacket(IPEndPoint from, byte[] buf, int n)
        {
            if (n < 12 || (buf[0] >> 6) != 2) return;
            int pt = buf[1] & 0x7F;
            // RTCP is dropped, and this stub never sends any RTCP reports, unlike SIPSorcery's
            // RTPSession, which runs RTCP for the stream.
            if (pt >= 72 && pt <= 76) return;                   // RTCP na mesma porta
            if (!AcceptRtpFromAny && remote != null && !from.Equals(remote)) return;
            byte[] p;
            if (srtpRecv != null) { var u = srtpRecv.Unprotect(buf, n); if (u == null) return; p = u; n = p.Length; }
            else if (secure) return;
            else p = buf;
            int hdr = 12 + 4 * (p[0] & 0x0F);
            if ((p[0] & 0x10) != 0 && n >= hdr + 4) hdr += 4 + 4 * ((p[hdr + 2] << 8) | p[hdr + 3]);
            if ((p[0] & 0x20) != 0) n -= p[n - 1];               // padding
            if (n < hdr) return;
            var payload = new byte[n - hdr];
            Array.Copy(p, hdr, payload, 0, payload.Length);
            uint ts = (uint)(p[4] << 24 | p[5] << 16 | p[6] << 8 | p[7]);
            if (pt == dtmfPayload)
            {
                // RFC 4733: um aviso por evento (mesmo timestamp), já no primeiro pacote que chegar
                if (payload.Length >= 4 && ts != lastDtmfTimestamp)
                {
                    lastDtmfTimestamp = ts;
                    OnDtmfTone?.Invoke(payload[0], ((payload[2] << 8) | payload[3]) / 8);
                }
                return;
            }
            sink?.GotAudioRtp(from, (uint)(p[8] << 24 | p[9] << 16 | p[10] << 8 | p[11]), (uint)(p[2] << 8 | p[3]), ts, pt, (p[1] & 0x80) != 0, payload);
        }

        /// <summary>RFC 4733: evento de tom (0-9, * = 10, # = 11), pacotes a cada 50 ms e três finais com o bit E.</summary>
        internal async Task SendDtmfEvent(byte tone, int durationMs)
        {
            if (dtmfPayload < 0 || remote == null) return;
            uint ts;
            lock (sendLock) ts = timestamp;
            int total = durationMs * 8;                                   // unidades de 8 kHz
            for (int elapsed = 0; ; elapsed += 50)
            {
                bool end = elapsed + 50 >= durationMs;
                int dur = end ? total : (elapsed + 50) * 8;
                var ev = new byte[] { tone, (byte)((end ? 0x80 : 0) | 10), (byte)(dur >> 8), (byte)dur };
                lock (sendLock)
                {
                    Send(dtmfPayload, elapsed == 0, ts, ev);
                    if (end) { Send(dtmfPayload, false, ts, ev); Send(dtmfPayload, false, ts, ev); }
                }
                if (end) break;
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// reason is ignored in this stub, and no RTCP BYE goes out; SIPSorcery's Close sends a BYE
        /// carrying the reason.
        /// </summary>
        public void Close(string reason)
        {
            if (closed) return;
            closed = true;
            if (source != null) { source.OnAudioSourceEncodedSample -= SendAudio; source.CloseAudio(); }
            sink?.CloseAudioSink();
            try { rtp.Close(); } catch (Exception) { }
        }
    }
}
