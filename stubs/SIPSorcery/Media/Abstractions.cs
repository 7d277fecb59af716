// Stand-in for SIPSorcery (SIPSorceryMedia.Abstractions): the audio source/sink contract, formats and
// delegates that FentaNor's CallAudio implements. Own code written from the callers.
using System.Net;

namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum { PCMU, PCMA, G722, G729, OPUS, Unknown }

/// <summary>Tipos de payload estáticos da RFC 3551 (e o OPUS dinâmico).</summary>
public enum SDPWellKnownMediaFormatsEnum { PCMU = 0, PCMA = 8, G722 = 9, G729 = 18 }

public enum AudioSamplingRatesEnum { Rate8KHz = 8000, Rate16KHz = 16000, Rate48KHz = 48000 }

public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);
public delegate void RawAudioSampleDelegate(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
public delegate void SourceErrorDelegate(string errorMessage);

/// <summary>Um formato de áudio: payload type RTP, nome SDP, taxa de amostragem e taxa do relógio RTP.</summary>
public struct AudioFormat
{
    public AudioCodecsEnum Codec { get; set; }
    public int FormatID { get; set; }
    public string FormatName { get; set; }
    public int ClockRate { get; set; }          // taxa real das amostras
    public int RtpClockRate { get; set; }       // taxa do relógio RTP (G.722 anuncia 8000, RFC 3551)
    public int ChannelCount { get; set; }
    public string? Parameters { get; set; }     // a=fmtp

    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int rtpClockRate, int channelCount, string? parameters = null)
    {
        Codec = codec; FormatID = formatID; ClockRate = clockRate; RtpClockRate = rtpClockRate;
        ChannelCount = channelCount; Parameters = parameters;
        FormatName = codec == AudioCodecsEnum.OPUS ? "opus" : codec.ToString();
    }

    public AudioFormat(SDPWellKnownMediaFormatsEnum known) : this(
        known switch { SDPWellKnownMediaFormatsEnum.PCMU => AudioCodecsEnum.PCMU, SDPWellKnownMediaFormatsEnum.PCMA => AudioCodecsEnum.PCMA,
                       SDPWellKnownMediaFormatsEnum.G722 => AudioCodecsEnum.G722, _ => AudioCodecsEnum.G729 },
        (int)known, known == SDPWellKnownMediaFormatsEnum.G722 ? 16000 : 8000, 8000, 1) { }

    public bool IsEmpty() => FormatName == null;
}

public sealed class EncodedAudioFrame
{
    public AudioFormat AudioFormat { get; }
    public byte[] EncodedAudio { get; }
    public EncodedAudioFrame(AudioFormat format, byte[] encoded) { AudioFormat = format; EncodedAudio = encoded; }
}

/// <summary>Quem entrega o áudio a enviar (já codificado, em OnAudioSourceEncodedSample).</summary>
public interface IAudioSource
{
    event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady;
    event RawAudioSampleDelegate? OnAudioSourceRawSample;
    event SourceErrorDelegate? OnAudioSourceError;
    Task PauseAudio();
    Task ResumeAudio();
    Task StartAudio();
    Task CloseAudio();
    List<AudioFormat> GetAudioSourceFormats();
    void SetAudioSourceFormat(AudioFormat audioFormat);
    void RestrictFormats(Func<AudioFormat, bool> filter);
    void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample);
    bool HasEncodedAudioSubscribers();
    bool IsAudioSourcePaused();
}

/// <summary>Quem recebe o áudio que chega por RTP.</summary>
public interface IAudioSink
{
    event SourceErrorDelegate? OnAudioSinkError;
    List<AudioFormat> GetAudioSinkFormats();
    void SetAudioSinkFormat(AudioFormat audioFormat);
    void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload);
    void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame);
    Task PauseAudioSink();
    Task ResumeAudioSink();
    Task StartAudioSink();
    Task CloseAudioSink();
}

public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}
