// STAND-IN for NAudio.WinMM's WaveInEvent / WaveOutEvent / WaveOut (winmm.dll does not exist here).
// One device each way, run at real-time pace on a thread: the output pulls its provider and drops the
// samples, or appends them to the WAV file named by FENTANOR_SPEAKER_WAV; the input delivers silence, or
// loops the WAV file named by FENTANOR_MIC_WAV converted to the asked format.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public sealed class WaveInCapabilities { public string ProductName { get; internal set; } = ""; }
public sealed class WaveOutCapabilities { public string ProductName { get; internal set; } = ""; }

public static class WaveOut
{
    public static int DeviceCount => 1;
    public static WaveOutCapabilities GetCapabilities(int device) => new() { ProductName = "Alto-falante (simulado)" };
}

public sealed class WaveOutEvent : IWavePlayer
{
    static readonly object fileLock = new();
    static WaveFileWriter? speakerFile;

    IWaveProvider? provider;
    Thread? thread;
    volatile bool stopping;
    public int DeviceNumber { get; set; } = -1;
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;
    public float Volume { get; set; } = 1f;
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => provider!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => provider = waveProvider;

    public void Play()
    {
        if (provider == null) throw new InvalidOperationException("Must call Init first");
        if (PlaybackState == PlaybackState.Playing) return;
        PlaybackState = PlaybackState.Playing;
        stopping = false;
        thread = new Thread(Pump) { IsBackground = true, Name = "waveout-stub" };
        thread.Start();
    }

    void Pump()
    {
        var fmt = provider!.WaveFormat;
        var ms = Math.Max(10, DesiredLatency / Math.Max(1, NumberOfBuffers));
        var buffer = new byte[fmt.ConvertLatencyToByteSize(ms)];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long sent = 0;
        Exception? error = null;
        try
        {
            while (!stopping)
            {
                var read = provider.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                Record(fmt, buffer, read);
                sent += ms;
                var wait = sent - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
        catch (Exception ex) { error = ex; }
        PlaybackState = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    static void Record(WaveFormat fmt, byte[] data, int count)
    {
        var path = Environment.GetEnvironmentVariable("FENTANOR_SPEAKER_WAV");
        if (string.IsNullOrEmpty(path)) return;
        lock (fileLock)
        {
            speakerFile ??= new WaveFileWriter(path, fmt);
            if (!speakerFile.WaveFormat.Equals(fmt)) return;   // one format per file: the first output's
            speakerFile.Write(data, 0, count);
            speakerFile.Flush();
        }
    }

    public void Stop()
    {
        stopping = true;
        if (thread != null && thread != Thread.CurrentThread) thread.Join(1000);
        PlaybackState = PlaybackState.Stopped;
    }

    public void Pause() => Stop();
    public void Dispose() => Stop();
}

public sealed class WaveInEvent : IWaveIn
{
    Thread? thread;
    volatile bool stopping;
    public static int DeviceCount => 1;
    public static WaveInCapabilities GetCapabilities(int device) => new() { ProductName = "Microfone (simulado)" };
    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public int NumberOfBuffers { get; set; } = 3;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        if (thread != null) throw new InvalidOperationException("Already recording");
        stopping = false;
        thread = new Thread(Pump) { IsBackground = true, Name = "wavein-stub" };
        thread.Start();
    }

    void Pump()
    {
        var buffer = new byte[WaveFormat.ConvertLatencyToByteSize(BufferMilliseconds)];
        var source = OpenMicFile();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long sent = 0;
        Exception? error = null;
        try
        {
            while (!stopping)
            {
                sent += BufferMilliseconds;
                var wait = sent - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                if (stopping) break;
                Array.Clear(buffer, 0, buffer.Length);
                if (source != null && source.Read(buffer, 0, buffer.Length) < buffer.Length)
                {
                    source = OpenMicFile();   // loops the file
                }
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }
        catch (Exception ex) { error = ex; }
        thread = null;
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    IWaveProvider? OpenMicFile()
    {
        var path = Environment.GetEnvironmentVariable("FENTANOR_MIC_WAV");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        ISampleProvider s = new WaveFileReader(path).ToSampleProvider();
        if (s.WaveFormat.Channels == 2 && WaveFormat.Channels == 1) s = new StereoToMonoSampleProvider(s);
        if (s.WaveFormat.SampleRate != WaveFormat.SampleRate) s = new WdlResamplingSampleProvider(s, WaveFormat.SampleRate);
        return new SampleToWaveProvider16(s);
    }

    public void StopRecording()
    {
        stopping = true;
        var t = thread;
        if (t != null && t != Thread.CurrentThread) t.Join(1000);
    }

    public void Dispose() => StopRecording();
}
