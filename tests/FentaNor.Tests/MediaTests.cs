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
