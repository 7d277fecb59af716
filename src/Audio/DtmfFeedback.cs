/*
 * Generates keypad feedback tones as an endless mono float stream. Play looks up a digit's low and
 * high frequencies and arms a 120 ms burst. Read, pulled by the audio output, synthesizes that
 * burst sample by sample and pads the rest with silence. Both methods share the tone, counter and
 * position under one lock.
 */
using NAudio.Wave;

namespace FentaNor.Audio;

public sealed class DtmfFeedback : ISampleProvider
{
    static readonly Dictionary<char, (double low, double high)> Map = new()
    {
        ['1'] = (697, 1209), ['2'] = (697, 1336), ['3'] = (697, 1477),
        ['4'] = (770, 1209), ['5'] = (770, 1336), ['6'] = (770, 1477),
        ['7'] = (852, 1209), ['8'] = (852, 1336), ['9'] = (852, 1477),
        ['*'] = (941, 1209), ['0'] = (941, 1336), ['#'] = (941, 1477)
    };
    readonly int rate;
    (double low, double high) current;
    long remaining;
    long pos;
    readonly object lk = new();

    public DtmfFeedback(int rate)
    {
        this.rate = rate;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public void Play(char digit)
    {
        if (!Map.TryGetValue(digit, out var tone)) return;
        // Characters outside the map are ignored. At 44100 Hz the burst is 44100 * 120 / 1000 =
        // 5292 samples, and a new digit restarts both the burst and its phase.
        lock (lk) { current = tone; remaining = rate * 120 / 1000; pos = 0; }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (lk)
        {
            for (int i = 0; i < count; i++)
            {
                if (remaining > 0)
                {
                    double t = pos++ / (double)rate;
                    // Each sine peaks at 1, so the scaled sum stays within ±0.24.
                    buffer[offset + i] = 0.12f * (float)(
                        Math.Sin(2 * Math.PI * current.low * t) + Math.Sin(2 * Math.PI * current.high * t));
                    remaining--;
                }
                else buffer[offset + i] = 0f;
            }
        }
        // Always reporting a full buffer keeps the stream from ever signalling its end.
        return count;
    }
}
