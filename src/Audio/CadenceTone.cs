using NAudio.Wave;

namespace FentaNor.Audio;

/// <summary>Gera tons por cadência (toque de chamada, ocupado, espera) como fonte de áudio local — sem depender
/// de arquivos de som nem da operadora. Para quando termina a duração (ou em loop até ser parado).</summary>
public sealed class CadenceTone : ISampleProvider
{
    private readonly int rate;
    private readonly double[] freqs;
    private readonly int[] patternMs;     // ex.: { on, off }, repetido
    private readonly float amplitude;
    private long pos;                     // amostras geradas
    private long stopAt = long.MaxValue;
    public bool Active { get; private set; }
    private readonly bool trill;

    public CadenceTone(int rate, double[] freqs, int[] patternMs, float amplitude = 0.25f, bool trill = false)
    {
        this.rate = rate;
        this.freqs = freqs;
        this.patternMs = patternMs;
        this.amplitude = amplitude;
        this.trill = trill;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public void Start(int durationMs = 0)
    {
        pos = 0;
        // A duration of 0 or less means play until Stop. Example: 1500 ms at 16 kHz stops after
        // 24000 samples.
        stopAt = durationMs > 0 ? (long)durationMs * rate / 1000 : long.MaxValue;
        Active = true;
    }

    public void Stop() => Active = false;

    public int Read(float[] buffer, int offset, int count)
    {
        // When inactive the tone writes silence and still reports a full read, so the mixer keeps
        // it as an input.
        if (!Active) { Array.Clear(buffer, offset, count); return count; }
        // Cycle length in samples. Example: ringback 1000+4000 ms at 16 kHz gives 80000.
        long cycle = patternMs.Sum() * rate / 1000;
        int written = 0;
        while (written < count)
        {
            if (pos >= stopAt) { Active = false; Array.Clear(buffer, offset + written, count - written); break; }
            long p = pos % cycle;
            // descobre em que segmento da cadência estamos (on/off alternados)
            bool on = false; long acc = 0;
            for (int i = 0; i < patternMs.Length; i++)
            {
                acc += patternMs[i] * rate / 1000;
                // Even-index segments are tone and odd ones are silence, so patterns are on/off
                // pairs starting with on.
                if (p < acc) { on = i % 2 == 0; break; }
            }
            float s = 0;
            if (on)
            {
                double t = (double)pos / rate;
                if (trill)
                {
                    // trinado: alterna rapidamente entre as frequências (40 vezes por segundo)
                    double f = freqs[(int)(t * 40) % freqs.Length];
                    s = (float)Math.Sin(2 * Math.PI * f * t);
                }
                else
                {
                    foreach (var f in freqs) s += (float)Math.Sin(2 * Math.PI * f * t);
                    // Frequencies are averaged so several tones together stay within the
                    // amplitude.
                    s /= freqs.Length;
                }
            }
            buffer[offset + written] = s * amplitude;
            written++;
            pos++;
        }
        return count;
    }

    /// <summary>toca de volta (ringback) brasileiro/europeu: 425 Hz, 1s on / 4s off</summary>
    public static CadenceTone Ringback(int rate) => new(rate, new[] { 425.0 }, new[] { 1000, 4000 }, 0.2f);

    /// <summary>ocupado: 425 Hz, 250 ms on / 250 ms off</summary>
    public static CadenceTone Busy(int rate) => new(rate, new[] { 425.0 }, new[] { 250, 250 }, 0.2f);

    /// <summary>oferta de chamada (call waiting): 425 Hz — três bursts curtos e pausa longa</summary>
    public static CadenceTone CallWaiting(int rate) => new(rate, new[] { 425.0 }, new[] { 50, 1000, 50, 1000, 50, 5000 }, 0.2f);

    /// <summary>toque de chamada recebida: trinado 1000/1250 Hz, dois toques de 1 s e pausa
    /// — destacado do ringback pra dar nitidez auditiva (não parecer o próprio ringback local)</summary>
    public static CadenceTone Ring(int rate) => new(rate, new[] { 1000.0, 1250.0 }, new[] { 1000, 400, 1000, 2600 }, amplitude: 0.5f, trill: true);
}
