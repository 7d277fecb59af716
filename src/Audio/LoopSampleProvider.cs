/*
 * Wraps a file reader so playback repeats: Read keeps filling the caller's buffer and rewinds the
 * reader whenever it runs out.
 */
using NAudio.Wave;

namespace FentaNor.Audio;

sealed class LoopSampleProvider : ISampleProvider
{
    readonly AudioFileReader reader;
    public LoopSampleProvider(AudioFileReader reader) { this.reader = reader; }
    public WaveFormat WaveFormat => reader.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int total = 0;
        while (total < count)
        {
            int n = reader.Read(buffer, offset + total, count - total);
            if (n == 0)
            {
                if (reader.Position == 0) break;   // empty file – avoid infinite loop
                reader.Position = 0;               // loop
            }
            else total += n;
        }
        // This is short of count only when a read at position zero returns nothing.
        return total;
    }
}
