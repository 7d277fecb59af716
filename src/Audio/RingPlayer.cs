/*
 * Plays the ring on a chosen output device. Start picks a looping ringtone file or, when none is
 * usable, a built-in cadence at 44100 Hz. It scales the source by the volume percent and plays it
 * through a new WaveOutEvent. Stop and Dispose release the output and the file.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FentaNor.Audio;

public sealed class RingPlayer : IDisposable
{
    WaveOutEvent? output;
    AudioFileReader? file;

    public bool IsPlaying => output != null;

    public void Start(int deviceNumber, string? ringtoneFile, int volumePercent)
    {
        // Tearing down first means a repeated Start replaces the old player instead of stacking a
        // second one.
        Stop();
        try
        {
            ISampleProvider source;
            if (!string.IsNullOrWhiteSpace(ringtoneFile) && File.Exists(ringtoneFile))
            {
                file = new AudioFileReader(ringtoneFile);
                source = new LoopSampleProvider(file);
            }
            else
            {
                var cadence = CadenceTone.Ring(44100);
                cadence.Start(0);
                source = cadence;
            }
            // For example, 150 clamps to 100 and gives 1.0, while 35 gives 0.35.
            var vol = new VolumeSampleProvider(source)
            {
                Volume = Math.Clamp(volumePercent, 0, 100) / 100f
            };
            output = new WaveOutEvent { DeviceNumber = deviceNumber, DesiredLatency = 200 };
            output.Init(vol);
            output.Play();
        }
        catch
        {
            // The retry passes null, so a second failure stops here instead of recursing.
            Stop();
            // arquivo de toque corrompido ou não suportado: toca o toque embutido
            if (!string.IsNullOrWhiteSpace(ringtoneFile)) Start(deviceNumber, null, volumePercent);
        }
    }

    public void Stop()
    {
        try { output?.Stop(); } catch { }
        output?.Dispose();
        output = null;
        file?.Dispose();
        file = null;
    }

    public void Dispose() => Stop();
}
