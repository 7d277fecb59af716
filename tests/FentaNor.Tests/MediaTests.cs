using System.Net;
using System.Net.Sockets;
using FentaNor.Audio;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace FentaNor.Tests;

/// <summary>Áudio das chamadas: os codecs do CallAudio e a mídia RTP/SRTP entre duas sessões.</summary>
public class MediaTests
{
    private static short[] Tone(int frame, int highHz)
    {
        var pcm = new short[CallAudio.FrameSamples];
        for (int i = 0; i < pcm.Length; i++)
        {
            double t = (frame * pcm.Length + i) / (double)CallAudio.Rate;
            pcm[i] = (short)(6000 * Math.Sin(2 * Math.PI * 440 * t) + 3000 * Math.Sin(2 * Math.PI * highHz * t));
        }
        return pcm;
    }

    // maior correlação normalizada entre a entrada e a saída atrasada (o codec e o QMF do G.722 atrasam)
    private static double BestCorrelation(List<short> a, List<short> b)
    {
        double best = 0;
        for (int lag = 0; lag < 200; lag++)
        {
            double xy = 0, xx = 0, yy = 0;
            for (int i = 1600; i + lag < b.Count && i < a.Count; i++) { xy += a[i] * (double)b[i + lag]; xx += a[i] * (double)a[i]; yy += b[i + lag] * (double)b[i + lag]; }
            best = Math.Max(best, xy / Math.Sqrt(xx * yy + 1));
        }
        return best;
    }

    [Theory]
    [InlineData("G722", 5300)]      // 16 kHz: a banda alta do G.722 também passa
    [InlineData("OPUS", 5300)]
    [InlineData("PCMA", 1270)]
    [InlineData("PCMU", 1270)]
    public void EachOfferedCodecCarriesATone(string codec, int highHz)
    {
        var send = new CallAudio(new[] { codec });
        var recv = new CallAudio(new[] { codec });
        var fmt = send.GetAudioSourceFormats()[0];
        send.SetAudioSourceFormat(fmt);
        recv.SetAudioSinkFormat(fmt);
        send.OnAudioSourceEncodedSample += (_, payload) => recv.GotAudioRtp(new IPEndPoint(IPAddress.Loopback, 1), 1, 1, 1, fmt.FormatID, false, payload);
        send.StartAudio();
        var input = new List<short>();
        var output = new List<short>();
        for (int k = 0; k < 40; k++)
        {
            var frame = Tone(k, highHz);
            input.AddRange(frame);
            send.SendFrame(frame);
            while (recv.TakeRemoteFrame() is { } r) output.AddRange(r);
        }
        Assert.Equal(codec, send.CodecInUse);
        Assert.True(output.Count >= input.Count - CallAudio.FrameSamples, $"{output.Count} amostras");
        Assert.True(BestCorrelation(input, output) > 0.95, codec);
    }

    private static VoIPMediaSession Session(CallAudio audio, bool srtp) => new(new VoIPMediaSessionConfig
    {
        MediaEndPoint = new MediaEndPoints { AudioSource = audio, AudioSink = audio },
        RtpSecureMediaOption = srtp ? RtpSecureMediaOptionEnum.SdpCryptoNegotiation : RtpSecureMediaOptionEnum.None,
        RtpPortRange = new SIPSorcery.Sys.PortRange(41000, 41100)
    }) { AcceptRtpFromAny = true };

    private static void WaitFor(Func<bool> cond)
    {
        for (int i = 0; i < 100 && !cond(); i++) Thread.Sleep(20);
    }

    [Fact]
    public void SrtpCallCarriesAudioAndDtmfAndDropsTamperedPackets()
    {
        var a = new CallAudio(new[] { "G722", "PCMA" });
        var b = new CallAudio(new[] { "PCMA", "G722" });
        var sa = Session(a, true);
        var sb = Session(b, true);
        // o RTP de A passa por um "meio do caminho" que pode adulterar pacotes antes de chegar em B
        using var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        relay.Client.ReceiveTimeout = 2000;
        try
        {
            var answer = sb.CreateAnswer(sa.CreateOffer(IPAddress.Loopback), IPAddress.Loopback)!;
            Assert.Contains("RTP/SAVP", answer);
            Assert.True(sa.SetRemoteAnswer(answer.Replace($"m=audio {sb.LocalRtpPort} ", $"m=audio {((IPEndPoint)relay.Client.LocalEndPoint).Port} ")));
            sa.StartMedia();
            sb.StartMedia();
            Assert.Equal("PCMA", a.CodecInUse);   // quem oferece segue a ordem da resposta
            var toB = new IPEndPoint(IPAddress.Loopback, sb.LocalRtpPort);

            IPEndPoint? from = null;
            a.SendFrame(Tone(0, 1000));
            var packet = relay.Receive(ref from);
            relay.Send(packet, packet.Length, toB);
            WaitFor(() => b.FramesReceived == 1);
            Assert.Equal(1, b.FramesReceived);

            a.SendFrame(Tone(1, 1000));
            packet = relay.Receive(ref from);
            packet[20] ^= 1;                                  // um bit do payload cifrado
            relay.Send(packet, packet.Length, toB);
            Thread.Sleep(200);
            Assert.Equal(1, b.FramesReceived);

            b.SendFrame(Tone(0, 1000));
            WaitFor(() => a.FramesReceived == 1);
            Assert.Equal(1, a.FramesReceived);

            int tone = -1;
            sa.OnDtmfTone += (t, _) => tone = t;
            sb.SendDtmfEvent(11, 100).Wait(2000);
            WaitFor(() => tone >= 0);
            Assert.Equal(11, tone);
        }
        finally { sa.Close("fim"); sb.Close("fim"); }
    }

    [Fact]
    public void HoldOfferGetsRecvonlyAndMismatchedOffersAreRefused()
    {
        var sa = Session(new CallAudio(new[] { "G722" }), false);
        var sb = Session(new CallAudio(new[] { "G722", "PCMU" }), false);
        var sc = Session(new CallAudio(new[] { "PCMU" }), false);
        var ss = Session(new CallAudio(new[] { "G722" }), true);
        try
        {
            sa.LocalDirection = "sendonly";
            var answer = sb.CreateAnswer(sa.CreateOffer(IPAddress.Loopback), IPAddress.Loopback)!;
            Assert.Equal("sendonly", sb.RemoteDirection);
            Assert.Contains("a=recvonly", answer);
            Assert.True(sa.SetRemoteAnswer(answer));
            Assert.Equal("recvonly", sa.RemoteDirection);

            Assert.Null(sc.CreateAnswer(sa.CreateOffer(IPAddress.Loopback), IPAddress.Loopback));   // sem codec comum → 488
            Assert.Null(ss.CreateAnswer(sa.CreateOffer(IPAddress.Loopback), IPAddress.Loopback));   // SRTP exigido, oferta sem a=crypto
            Assert.Null(sa.CreateAnswer(ss.CreateOffer(IPAddress.Loopback), IPAddress.Loopback));   // RTP/SAVP para quem não usa SRTP
        }
        finally { sa.Close("fim"); sb.Close("fim"); sc.Close("fim"); ss.Close("fim"); }
    }
}
