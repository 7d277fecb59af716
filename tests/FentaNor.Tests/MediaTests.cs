using System.Net;
using FentaNor.Audio;
using NAudio.Wave;

namespace FentaNor.Tests;

/// <summary>Áudio das chamadas: os codecs do CallAudio.</summary>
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
        // duas chamadas ao mesmo tempo (como numa conferência), cada uma com o seu tom
        var calls = new[] { highHz, 300 }.Select(hz =>
        {
            var send = new CallAudio(new[] { codec });
            var recv = new CallAudio(new[] { codec });
            var fmt = send.GetAudioSourceFormats()[0];
            send.SetAudioSourceFormat(fmt);
            recv.SetAudioSinkFormat(fmt);
            send.OnAudioSourceEncodedSample += (_, payload) => recv.GotAudioRtp(new IPEndPoint(IPAddress.Loopback, 1), 1, 1, 1, fmt.FormatID, false, payload);
            send.StartAudio();
            return (hz, send, recv, input: new List<short>(), output: new List<short>());
        }).ToList();
        for (int k = 0; k < 40; k++)
            foreach (var c in calls)
            {
                var frame = Tone(k, c.hz);
                c.input.AddRange(frame);
                c.send.SendFrame(frame);
                while (c.recv.TakeRemoteFrame() is { } r) c.output.AddRange(r);
            }
        foreach (var c in calls)
        {
            Assert.Equal(codec, c.send.CodecInUse);
            Assert.True(c.output.Count >= c.input.Count - CallAudio.FrameSamples, $"{c.output.Count} amostras");
            Assert.True(BestCorrelation(c.input, c.output) > 0.95, codec + " " + c.hz);
        }
    }

    [Fact]
    public void DevicesCloseAfterTheBusyToneThatEndsTheLastCall()
    {
        var engine = new AudioEngine();
        int frames = 0;
        engine.MicLevel += _ => Interlocked.Increment(ref frames);
        var call = new CallAudio(new[] { "PCMA" });
        try
        {
            engine.Register(call);
            Thread.Sleep(300);
            Assert.True(frames > 0);
            // a última chamada termina ocupada (o SipEngine toca o ocupado depois de tirá-la): o microfone fecha depois do tom
            engine.Unregister(call);
            engine.BusyTone.Start(2000);
            Thread.Sleep(3800);
            Interlocked.Exchange(ref frames, 0);
            Thread.Sleep(300);
            Assert.Equal(0, frames);
        }
        finally { engine.Dispose(); }
    }

    [Fact]
    public void MutedSpeakerPlaysSilenceAndUnmutedPlaysAgain()
    {
        // a placa de som substituta grava no arquivo o que o alto-falante toca
        var wav = TestData.File("alto-falante.wav");
        Environment.SetEnvironmentVariable("FENTANOR_SPEAKER_WAV", wav);
        var engine = new AudioEngine { SpeakerMuted = true };
        try
        {
            engine.PlayDtmf('5');
            Thread.Sleep(400);
            engine.SpeakerMuted = false;
            engine.PlayDtmf('5');
            Thread.Sleep(400);
        }
        finally { engine.Dispose(); Environment.SetEnvironmentVariable("FENTANOR_SPEAKER_WAV", null); }
        using var reader = new WaveFileReader(new FileStream(wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var samples = new float[reader.SampleCount];
        reader.ToSampleProvider().Read(samples, 0, samples.Length);
        // só o tom tocado sem o silenciador: 120 ms a 16 kHz
        Assert.InRange(samples.Count(x => Math.Abs(x) > 0.001f), 1500, 1920);
    }
}
