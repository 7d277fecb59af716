using System.Collections.Concurrent;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace FentaNor.Audio;

/// <summary>Áudio de UMA chamada: encoder/decoder RTP (via SIPSorcery AudioEncoder) + capacidade de gravar.
/// O SIPSorcery alimenta este objeto como IAudioSource/IAudioSink.</summary>
public sealed class CallAudio : IAudioSource, IAudioSink
{
    public const int Rate = 16000;
    public const int FrameSamples = 320;                 // 20 ms

    /// <summary>
    /// The shared Encoder only lists the supported formats; each call encodes and decodes with its
    /// own encoder, so codec state (G.722, Opus) is never mixed between calls.
    /// </summary>
    private static readonly AudioEncoder Encoder = new(false, true);
    private readonly AudioEncoder encoder = new(false, true);
    private static readonly object EncoderLock = new();

    public BufferedWaveProvider Playback { get; }        // áudio recebido → toca
    public ISampleProvider PlaybackSamples { get; }      // fonte pro mixer (contribui com o mix mesmo sem áudio recebido)

    private List<AudioFormat> formats;
    private AudioFormat sendFormat;
    private bool hasSendFormat;
    private AudioFormat recvFormat;
    private bool hasRecvFormat;
    private volatile bool started;
    private volatile bool paused;
    private volatile bool sinkPaused;

    /// <summary>o codec realmente em uso na mídia (só vale depois que o formato de envio é definido)</summary>
    public string CodecInUse => hasSendFormat ? (CodecName(sendFormat) ?? sendFormat.FormatName) : "";

    /// <summary>
    /// Only one receive path is used per call, chosen by whichever delivers the first packet; the
    /// other is then ignored so decoder state is not fed twice.
    /// </summary>
    private int receiveMode;                              // 0 = nenhum caminho ainda, 1 = GotAudioRtp, 2 = GotEncodedMediaFrame

    public List<AudioFormat> GetAudioSourceFormats() => formats;
    public void SetAudioSourceFormat(AudioFormat audioFormat) { sendFormat = audioFormat; hasSendFormat = true; }

    /// <summary>restringe os codecs oferecidos por esta chamada aos que passam no filtro.</summary>
    public void RestrictFormats(Func<AudioFormat, bool> filter) => formats = formats.Where(filter).ToList();
    public bool HasEncodedAudioSubscribers() => OnAudioSourceEncodedSample != null;
    public bool IsAudioSourcePaused() => paused;

    public Task StartAudio() { started = true; return Task.CompletedTask; }

    private long _pausedTick;

    public Task PauseAudio() { if (!paused) _pausedTick = Environment.TickCount64; paused = true; return Task.CompletedTask; }

    public Task ResumeAudio() { paused = false; return Task.CompletedTask; }

    public Task CloseAudio() { started = false; paused = false; return Task.CompletedTask; }

    /// <summary>recepção</summary>
    public List<AudioFormat> GetAudioSinkFormats() => formats;
    public void SetAudioSinkFormat(AudioFormat audioFormat) { recvFormat = audioFormat; hasRecvFormat = true; }

    public Task PauseAudioSink() { sinkPaused = true; return Task.CompletedTask; }
    public Task ResumeAudioSink() { sinkPaused = false; return Task.CompletedTask; }
    public Task StartAudioSink() => Task.CompletedTask;                         // áudio é iniciado pelo source (start()), não pelo sink
    public Task CloseAudioSink() => Task.CompletedTask;

    public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMilliseconds, short[] sample) { /* alimentamos via SendFrame */ }

    // ----------------- eventos exigidos pela interface (delegar para o que precisamos) -----------------

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;
    /// <summary>
    /// These events are never raised; their empty add and remove accessors drop any subscriber.
    /// </summary>
    public event Action<EncodedAudioFrame>? OnAudioSourceEncodedFrameReady { add { } remove { } }
    public event RawAudioSampleDelegate? OnAudioSourceRawSample { add { } remove { } }
    public event SourceErrorDelegate? OnAudioSourceError { add { } remove { } }
    public event SourceErrorDelegate? OnAudioSinkError { add { } remove { } }

    public int FramesReceived;
    public int FramesSent;

    private readonly ConcurrentQueue<short[]> remoteFrames = new();
    private readonly List<short> pending = new();
    private WaveFileWriter? recorder;
    private readonly object recLock = new();

    public volatile bool Muted;

    /// <summary>Em conferência local: cada chamada envia o próprio mic somado à voz das outras chamadas
    /// que também estão em conferência. Fora dela só o que este participante fala é enviado.</summary>
    public volatile bool InConference;

    /// <summary>recusa o áudio recebido e não envia</summary>
    public volatile bool OnHold;
    public string? RecordingFile { get; private set; }
    public bool IsRecording => recorder != null;

    public CallAudio(IEnumerable<string> codecOrder)
    {
        formats = BuildFormats(codecOrder);
        // Playback holds at most 2 s and drops overflow instead of throwing; ReadFully returns
        // silence when empty so the mixer input stays alive.
        Playback = new BufferedWaveProvider(new WaveFormat(Rate, 16, 1)) { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true, ReadFully = true };
        PlaybackSamples = Playback.ToSampleProvider();
    }

    // codecs suportados pelo encoder, sem repetição
    public static IReadOnlyList<string> AvailableCodecs()
    {
        var l = new List<string>();
        foreach (var f in Encoder.SupportedFormats)
        {
            var n = CodecName(f);
            if (n != null && !l.Contains(n)) l.Add(n);
        }
        return l;
    }

    private static string? CodecName(AudioFormat f) => f.Codec switch
    {
        AudioCodecsEnum.PCMU => "PCMU",
        AudioCodecsEnum.PCMA => "PCMA",
        AudioCodecsEnum.G722 => "G722",
        AudioCodecsEnum.G729 => "G729",
        AudioCodecsEnum.OPUS => "OPUS",
        _ => null
    };

    public static string CodecDescription(string name) => name switch
    {
        "PCMU" => "G.711 µ-law (PCMU) — 8 kHz",
        "PCMA" => "G.711 A-law (PCMA) — 8 kHz",
        "G722" => "G.722 — 16 kHz (HD)",
        "G729" => "G.729 — 8 kHz (baixa banda)",
        "OPUS" => "Opus — 48 kHz (HD)",
        _ => name
    };

    private static List<AudioFormat> BuildFormats(IEnumerable<string> order)
    {
        var list = new List<AudioFormat>();
        foreach (var name in order)
            foreach (var f in Encoder.SupportedFormats)
                if (CodecName(f) == name && !list.Any(x => x.FormatID == f.FormatID)) list.Add(f);
        // If none of the requested codec names are supported, PCMA is offered so the call always
        // has a format.
        if (list.Count == 0) list.Add(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA));
        return list;
    }

    // ---------------- recepção ----------------

    /// <summary>chamado pelo SIPSorcery para cada pacote RTP de áudio recebido</summary>
    public void GotAudioRtp(System.Net.IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
    {
        if (receiveMode == 2) return;         // o outro caminho de recepção já está em uso — ignora
        receiveMode = 1;
        AudioFormat fmt;
        // The negotiated receive format is preferred; otherwise the payload type is looked up
        // among offered formats and unknown types are dropped.
        if (hasRecvFormat && recvFormat.FormatID == payloadID) fmt = recvFormat;
        else
        {
            fmt = formats.FirstOrDefault(f => f.FormatID == payloadID);
            if (fmt.IsEmpty()) return;
        }
        Receive(fmt, payload);
    }

    /// <summary>frame codificado → decodificamos</summary>
    public void GotEncodedMediaFrame(EncodedAudioFrame frame)
    {
        if (receiveMode == 1) return;         // o outro caminho já está em uso — ignoramos este (não mistura decoder states)
        receiveMode = 2;
        if (CodecName(frame.AudioFormat) == null) return;
        Receive(frame.AudioFormat, frame.EncodedAudio);
    }

    private void Receive(AudioFormat fmt, byte[] payload)
    {
        // The count includes packets later discarded for pause, empty payload or decode failure.
        Interlocked.Increment(ref FramesReceived);
        if (sinkPaused || payload.Length == 0) return;
        // o Opus mantém estado entre pacotes; a recepção e o envio rodam em threads diferentes e usam o
        // mesmo encoder, então o lock serializa decode e encode.
        short[] pcm;
        try
        {
            lock (EncoderLock)
            {
                pcm = encoder.DecodeAudio(payload, fmt);
                // Opus costuma anunciar 2 canais mesmo falando mono — misturar em mono antes de resamplear
                if (fmt.Codec == AudioCodecsEnum.OPUS) pcm = ToMono(pcm, fmt.ChannelCount);
                // Opus is decoded at 48 kHz regardless of its clock rate, then resampled to 16
                // kHz. Example: 960 samples become 320.
                int inRate = fmt.Codec == AudioCodecsEnum.OPUS ? 48000 : fmt.ClockRate;
                if (inRate != Rate)
                    pcm = SIPSorcery.Media.PcmResampler.Resample(pcm, inRate, Rate);
            }
        }
        catch (Exception) { return; }
        // On hold the packet is still decoded, keeping decoder state current, but nothing is
        // queued or played.
        if (OnHold) return;                             // em espera: recusa (não toca, não mixa)
        var bytes = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        // descarta se o jitter buffer passar de ~500 ms
        if (Playback.BufferedDuration < TimeSpan.FromMilliseconds(500)) Playback.AddSamples(bytes, 0, bytes.Length);

        // Decoded audio is also cut into 320-sample frames for the conference and recording mix,
        // kept apart from the speaker buffer.
        lock (pending)
        {
            pending.AddRange(pcm);
            while (pending.Count >= FrameSamples)
            {
                remoteFrames.Enqueue(pending.GetRange(0, FrameSamples).ToArray());
                pending.RemoveRange(0, FrameSamples);
            }
        }
        while (remoteFrames.Count > 10) remoteFrames.TryDequeue(out _);	// descarta se ficar para trás
    }

    private static short[] ToMono(short[] pcm, int channels)
    {
        if (channels <= 1) return pcm;
        // Any trailing partial frame is dropped. Example: 1920 stereo samples give 960 mono ones.
        var mono = new short[pcm.Length / channels];
        for (int i = 0; i < mono.Length; i++)
        {
            int sum = 0;
            for (int c = 0; c < channels; c++) sum += pcm[i * channels + c];
            mono[i] = (short)(sum / channels);
        }
        return mono;
    }

    /// <summary>próximo frame recebido (320 amostras) para o mix local, ou null se não houver</summary>
    public short[]? TakeRemoteFrame() => remoteFrames.TryDequeue(out var f) ? f : null;

    // ---------------- envio ----------------

    /// <summary>envia um frame (320 amostras a 16k) para a operadora, codificado com o codec da chamada</summary>
    public void SendFrame(short[] pcm16k)
    {
        // pausado por mais de 1,5 s: retoma o envio
        if (paused && Environment.TickCount64 - _pausedTick > 1500) { paused = false; }
        if (!started || paused || !hasSendFormat || OnAudioSourceEncodedSample is null) return;
        byte[] encoded;
        uint rtpDuration;
        // serializa com o decode da recepção — encode e decode usam o mesmo encoder da chamada
        try
        {
            lock (EncoderLock)
            {
                short[] send = pcm16k;
                if (sendFormat.Codec == AudioCodecsEnum.OPUS)
                {
                    // Opus opera a 48 kHz (RFC 7587)
                    send = SIPSorcery.Media.PcmResampler.Resample(pcm16k, Rate, 48000);
                    if (sendFormat.ChannelCount == 2)
                    {
                        var stereo = new short[send.Length * 2];
                        // Both channels get the same sample when the negotiated Opus format is
                        // stereo.
                        for (int i = 0; i < send.Length; i++) stereo[2 * i] = stereo[2 * i + 1] = send[i];
                        send = stereo;
                    }
                }
                else if (sendFormat.ClockRate != Rate)
                    send = SIPSorcery.Media.PcmResampler.Resample(pcm16k, Rate, sendFormat.ClockRate);
                encoded = encoder.EncodeAudio(send, sendFormat);
            }
            // The RTP timestamp step is in the codec's RTP clock. Example: 8000 × 320 / 16000 =
            // 160 for PCMU; G.722 also advertises 8000, giving 160.
            rtpDuration = (uint)(sendFormat.RtpClockRate * FrameSamples / Rate);
        }
        catch (Exception) { return; }
        Interlocked.Increment(ref FramesSent);
        OnAudioSourceEncodedSample?.Invoke(rtpDuration, encoded);
    }

    // ---------------- gravação ----------------

    public void StartRecording(string file)
    {
        lock (recLock)
        {
            // Starting again while already recording is ignored, and the first file is kept.
            if (recorder != null) return;
            // The path must include a directory part; the directory is created if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            recorder = new WaveFileWriter(file, new WaveFormat(Rate, 16, 1));
            RecordingFile = file;
        }
    }

    public void StopRecording()
    {
        // RecordingFile keeps the last path after stopping.
        lock (recLock) { recorder?.Dispose(); recorder = null; }
    }

    public void WriteRecording(short[] mixed)
    {
        lock (recLock)
        {
            if (recorder == null) return;
            var bytes = new byte[mixed.Length * 2];
            Buffer.BlockCopy(mixed, 0, bytes, 0, bytes.Length);
            recorder.Write(bytes, 0, bytes.Length);
        }
    }
}
