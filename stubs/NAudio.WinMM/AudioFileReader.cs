// STAND-IN for NAudio's AudioFileReader (its package, NAudio.WinForms' sibling, is not served here):
// reads WAV files through NAudio.Core as float samples with a settable Position.
namespace NAudio.Wave;

public sealed class AudioFileReader : WaveStream, ISampleProvider
{
    readonly WaveFileReader reader;
    readonly ISampleProvider samples;

    public AudioFileReader(string fileName)
    {
        FileName = fileName;
        reader = new WaveFileReader(fileName);
        samples = reader.ToSampleProvider();
    }

    public string FileName { get; }
    public override WaveFormat WaveFormat => samples.WaveFormat;
    public override long Length => reader.Length * 4 / (reader.WaveFormat.BitsPerSample / 8);
    public override long Position
    {
        get => reader.Position * 4 / (reader.WaveFormat.BitsPerSample / 8);
        set => reader.Position = value / 4 * (reader.WaveFormat.BitsPerSample / 8);
    }

    public int Read(float[] buffer, int offset, int count) => samples.Read(buffer, offset, count);

    public override int Read(byte[] buffer, int offset, int count)
    {
        var floats = new float[count / 4];
        var read = samples.Read(floats, 0, floats.Length);
        Buffer.BlockCopy(floats, 0, buffer, offset, read * 4);
        return read * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) reader.Dispose();
        base.Dispose(disposing);
    }
}
