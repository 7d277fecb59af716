// STAND-IN for NAudio.Lame's LameMP3FileWriter (not served here; an MP3 encoder would outgrow its one
// caller): it always refuses, so the caller takes its own WAV fallback.
using NAudio.Wave;

namespace NAudio.Lame;

public sealed class LameMP3FileWriter : Stream
{
    public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate, object? id3)
        => throw new NotSupportedException("Codificador MP3 indisponível");

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => 0;
    public override long Position { get => 0; set { } }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => 0;
    public override long Seek(long offset, SeekOrigin origin) => 0;
    public override void SetLength(long value) { }
    public override void Write(byte[] buffer, int offset, int count) { }
}
