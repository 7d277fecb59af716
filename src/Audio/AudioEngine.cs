using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FentaNor.Audio;

/// <summary>Motor realtime: microfone → (chamadas) → mixer → alto-falante.
/// • Um único WaveInEvent a 16 kHz mono 16-bit, frames de 20 ms (320 amostras).
/// • A cada frame: pega a contribuição de voz de cada chamada ativa, faz o mix (no modo conferência soma
///   também a voz das outras para cada participante), codifica pelo codec da chamada e envia, e grava a
///   gravação da chamada quando ela estiver sendo gravada.
/// • Áudio recebido alimenta o BufferedWaveProvider de cada chamada → mixer → saída (ponto-a-ponto, sem fila
///   que cresça).</summary>
public sealed class AudioEngine : IDisposable
{
    /// <summary>
    /// All sample rates and frame sizes below assume 16 kHz mono; 320 samples at 16 kHz is 20 ms,
    /// so one frame per mic buffer.
    /// </summary>
    public const int Rate = 16000;
    public const int FrameSamples = 320;

    private WaveInEvent? waveIn;
    private WaveOutEvent? waveOut;
    private Thread? silenceThread;
    private volatile bool running;
    private readonly object lk = new();
    private readonly List<CallAudio> calls = new();
    /// <summary>
    /// Mic samples arrive in arbitrary chunk sizes and are carved into exact 320-sample frames
    /// here; it is only touched from the capture callback or the silence thread.
    /// </summary>
    private readonly List<short> micBuffer = new();

    // fontes de som do próprio softphone (toque, ocupado, espera, DTMF)
    public CadenceTone Ringback { get; } = CadenceTone.Ringback(Rate);
    public CadenceTone BusyTone { get; } = CadenceTone.Busy(Rate);
    public CadenceTone CallWaiting { get; } = CadenceTone.CallWaiting(Rate);
    public DtmfFeedback Dtmf { get; } = new(Rate);

    public int MicDevice { get; set; } = -1;      // -1 = padrão
    public int SpeakerDevice { get; set; } = -1;
    public float MicGain { get; set; } = 1f;
    // ganho do alto-falante fica no VolumeSampleProvider de saída (callback do NAudio — sem locks/races)
    public float SpeakerGain { get => output.Volume; set => output.Volume = value; }
    public bool MicMuted { get; set; }
    public bool SpeakerMuted { get; set; }
    public string? LastError { get; private set; }

    private readonly MixingSampleProvider mixer;
    private readonly VolumeSampleProvider output;
    private CancellationTokenSource? stopCts;   // pra cancelar um desligamento "agendado" anterior

    public AudioEngine()
    {
        // ReadFully keeps the mixer returning full buffers of silence when no input is playing, so
        // the output device never sees end of stream and stops.
        mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1)) { ReadFully = true };
        mixer.AddMixerInput(Ringback); mixer.AddMixerInput(BusyTone); mixer.AddMixerInput(CallWaiting); mixer.AddMixerInput(Dtmf);
        // 1600 samples at 16 kHz raises a level update every 100 ms.
        var metered = new MeteringSampleProvider(mixer, 1600);
        metered.StreamVolume += (_, e) => SpeakerLevel?.Invoke(e.MaxSampleValues.Length > 0 ? e.MaxSampleValues[0] : 0);
        // Mute sits after metering, so the speaker meter still shows incoming level while the
        // output is silenced.
        output = new VolumeSampleProvider(new MuteableSampleProvider(metered, () => SpeakerMuted));
    }

    /// <summary>silenciador de saída tratado no Read() dentro do NAudio (roda na thread de áudio do próprio dispositivo).</summary>
    private sealed class MuteableSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider src;
        private readonly Func<bool> muted;
        public MuteableSampleProvider(ISampleProvider src, Func<bool> muted) { this.src = src; this.muted = muted; }
        public WaveFormat WaveFormat => src.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            int n = src.Read(buffer, offset, count);
            // Only the n samples actually read are cleared; the rest of the buffer is left as the
            // source wrote it.
            if (muted()) for (int i = 0; i < n; i++) buffer[offset + i] = 0;
            return n;
        }
    }

    /// <summary>nível do microfone (0..1) e do alto-falante (0..1) pra exibição ao vivo na UI</summary>
    public event Action<float>? MicLevel, SpeakerLevel;

    public static List<string> InputDevices()
    {
        var l = new List<string>();
        for (int i = 0; i < WaveInEvent.DeviceCount; i++) l.Add(WaveInEvent.GetCapabilities(i).ProductName);
        return l;
    }

    public static List<string> OutputDevices()
    {
        var l = new List<string>();
        for (int i = 0; i < WaveOut.DeviceCount; i++) l.Add(WaveOut.GetCapabilities(i).ProductName);
        return l;
    }

    /// <summary>Acha o índice do dispositivo pelo nome salvo (NAudio usa os mesmos índices do WaveInEvent.DeviceCount/WaveOut.DeviceCount).</summary>
    public static int FindDevice(List<string> devices, string? name)
        => string.IsNullOrEmpty(name) ? -1 : devices.IndexOf(name);

    // ---------------- chamadas ----------------

    public void Register(CallAudio call)
    {
        lock (lk)
        {
            // Registering the same call twice is ignored so its playback is not added to the mixer
            // twice and heard doubled.
            if (calls.Contains(call)) return;
            calls.Add(call);
            mixer.AddMixerInput(call.PlaybackSamples);
        }
        EnsureRunning();
    }

    public void Unregister(CallAudio call)
    {
        bool empty;
        lock (lk)
        {
            calls.Remove(call);
            mixer.RemoveMixerInput(call.PlaybackSamples);   // sem isso o mixer acumula provedores "terminados"
            call.StopRecording();
            empty = calls.Count == 0;
        }
        // Stopping is delayed and waits while ringback or busy tones still play, so the end of a
        // call does not cut off its busy tone.
        if (empty) StopDevicesLater();
    }

    /// <summary>Garante o dispositivo de SAÍDA (alto-falante) rodando — não depende de microfone nem de chamada,
    /// pra tom de toque/ocupado/beep tocarem mesmo se o microfone falhar ou estar ocupado.</summary>
    public void EnsureOutput()
    {
        lock (lk)
        {
            // Output is opened once and reused; a failed open leaves waveOut null so a later call
            // retries.
            if (waveOut != null) return;
            try
            {
                waveOut = new WaveOutEvent { DeviceNumber = SpeakerDevice, DesiredLatency = 120, NumberOfBuffers = 3 };
                waveOut.Init(output);
                waveOut.Play();
            }
            catch (Exception ex)
            {
                LastError = "Alto-falante: " + ex.Message;
                waveOut?.Dispose(); waveOut = null;
            }
        }
    }

    private void EnsureRunning()
    {
        EnsureOutput();
        lock (lk)
        {
            // running is set before trying the mic, so a failed mic still counts as running and
            // the silence thread's loop condition holds.
            if (running) return;
            running = true;
            micBuffer.Clear();
            try
            {
                waveIn = new WaveInEvent { DeviceNumber = MicDevice, WaveFormat = new WaveFormat(Rate, 16, 1), BufferMilliseconds = 20, NumberOfBuffers = 8 };
                waveIn.DataAvailable += OnMicData;
                waveIn.RecordingStopped += OnMicStopped;
                waveIn.StartRecording();
            }
            catch (Exception ex)
            {
                LastError = "Microfone: " + ex.Message;
                waveIn?.Dispose(); waveIn = null;
                // sem microfone: gera frames de silêncio para manter o RTP fluindo
                silenceThread = new Thread(SilenceLoop) { IsBackground = true, Name = "silence" };
                silenceThread.Start();
            }
        }
    }

    private void StopDevicesLater()
    {
        // Each new request cancels the previous pending stop, so only the last one can fire, 1500
        // ms after the last call left.
        stopCts?.Cancel();
        var cts = stopCts = new CancellationTokenSource();
        Task.Delay(1500, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            // Conditions are rechecked under the lock because a call or tone may have started
            // during the delay; a tone still playing puts the stop off until it ends.
            lock (lk) { if (calls.Count > 0) return; if (Ringback.Active || BusyTone.Active) { StopDevicesLater(); return; } StopDevices(); }
        });
    }

    private void StopDevices()
    {
        // Clearing running first makes the silence loop and the mic-restart task exit instead of
        // reopening devices.
        running = false;
        try { waveIn?.StopRecording(); } catch { }
        waveIn?.Dispose(); waveIn = null;
        try { waveOut?.Stop(); } catch { }
        waveOut?.Dispose(); waveOut = null;
    }

    /// <summary>Reinicia microfone e saída com os dispositivos atuais (aplica mudança em Configurações).</summary>
    public void Restart()
    {
        bool hadCalls;
        // Whether calls existed is read before stopping; with no calls the devices stay closed
        // until the next Register.
        lock (lk) { hadCalls = calls.Count > 0; StopDevices(); }
        if (hadCalls) EnsureRunning();
    }

    private void SilenceLoop()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long frames = 0;
        // A thread started later (Restart, mic retry) takes over and this one ends.
        while (running && waveIn == null && silenceThread == Thread.CurrentThread)
        {
            ProcessFrame(new short[FrameSamples]);
            frames++;
            // Waits are computed from total elapsed time rather than a fixed 20 ms sleep, so frame
            // pacing does not drift. Example: after 50 frames at 995 ms elapsed, it sleeps 5 ms.
            long wait = frames * 20 - sw.ElapsedMilliseconds;
            if (wait > 0) Thread.Sleep((int)wait);
        }
    }

    /// <summary>O WaveIn pode parar de entregar dados em silêncio (dispositivo desconectado, troca de formato,
    /// etc.) sem lançar exceção — aí o áudio da chamada morre mudo. Sendo stall (DataAvailable parou mas o
    /// dispositivo ainda existe), tenta reiniciar uma vez; se o dispositivo é que sumiu, o reallocate depois
    /// falha de novo e cai no mesmo comportamento anterior (fica sem microfone até outra reinicialização).</summary>
    private void OnMicStopped(object? sender, StoppedEventArgs e)
    {
        lock (lk)
        {
            // Ignores the stop raised by StopDevices itself, which clears running and waveIn
            // before disposing.
            if (!running || waveIn == null) return;
            // Handlers are detached first so disposing the device cannot re-enter this method.
            waveIn.DataAvailable -= OnMicData;
            waveIn.RecordingStopped -= OnMicStopped;
            waveIn.Dispose();
            waveIn = null;
        }
        Task.Delay(500).ContinueWith(_ =>
        {
            lock (lk)
            {
                // The retry is dropped if the engine was stopped or all calls ended during the 500
                // ms wait.
                if (!running || calls.Count == 0) return;
                try
                {
                    var w = new WaveInEvent { DeviceNumber = MicDevice, WaveFormat = new WaveFormat(Rate, 16, 1), BufferMilliseconds = 20, NumberOfBuffers = 8 };
                    w.DataAvailable += OnMicData;
                    w.RecordingStopped += OnMicStopped;
                    w.StartRecording();
                    waveIn = w;
                }
                catch (Exception ex)
                {
                    LastError = "Microfone: " + ex.Message;
                    silenceThread = new Thread(SilenceLoop) { IsBackground = true, Name = "silence" };
                    silenceThread.Start();
                }
            }
        });
    }

    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        // Each sample is 2 bytes of 16-bit PCM, so a 640-byte buffer gives one 320-sample frame.
        int n = e.BytesRecorded / 2;
        var pcm = new short[n];
        Buffer.BlockCopy(e.Buffer, 0, pcm, 0, n * 2);
        micBuffer.AddRange(pcm);
        while (micBuffer.Count >= FrameSamples)
        {
            var frame = micBuffer.GetRange(0, FrameSamples).ToArray();
            micBuffer.RemoveRange(0, FrameSamples);
            ProcessFrame(frame);
        }
    }

    // ---------------- mix + envio ----------------

    private void ProcessFrame(short[] mic)
    {
        float gain = MicGain;
        float peak = 0;
        for (int i = 0; i < mic.Length; i++)
        {
            // The gain product is computed in int and clamped, so a gain above 1 saturates instead
            // of wrapping.
            int v = (int)(mic[i] * gain);
            mic[i] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
            peak = Math.Max(peak, Math.Abs(mic[i]) / 32768f);
        }
        // The level is reported before muting zeroes the frame, so muting shows 0 rather than the
        // real peak.
        MicLevel?.Invoke(MicMuted ? 0 : peak);
        if (MicMuted) Array.Clear(mic);
        CallAudio[] snapshot;
        // Calls are copied under the lock and then processed without it, so registering or
        // encoding never blocks each other.
        lock (lk) snapshot = calls.ToArray();

        if (snapshot.Length == 0) return;

        // 1) frames remotos de cada chamada (da fila de recepção)
        var remote = new short[snapshot.Length][];
        // A call with no queued remote audio contributes a silent frame, so the mixing below never
        // sees null.
        for (int i = 0; i < snapshot.Length; i++) remote[i] = snapshot[i].TakeRemoteFrame() ?? new short[FrameSamples];

        // 2) envio individual (sem mexer em ninguém — qualquer chamada sem conferência é isolada)
        for (int k = 0; k < snapshot.Length; k++)
        {
            CallAudio ca = snapshot[k];
            // Calls on hold neither send nor record.
            if (ca.OnHold) continue;

            // Each call gets its own copy because Mix changes the target array in place.
            short[] toSend = ca.Muted ? new short[FrameSamples] : (short[])mic.Clone();
            // mix do que esse participante ouve = dele mesmo + todos os outros participantes da conferência também
            short[] heard = (short[])toSend.Clone();
            Mix(heard, remote[k]);
            if (ca.InConference)
                for (int p = 0; p < snapshot.Length; p++)
                    if (p != k && snapshot[p].InConference && !snapshot[p].OnHold)
                    {
                        // A participant's own remote audio is never sent back to it, only the
                        // other conference members' voices.
                        Mix(toSend, remote[p]);
                        Mix(heard, remote[p]);
                    }

            ca.SendFrame(toSend);

            if (ca.IsRecording) ca.WriteRecording(heard);
        }
    }

    private static void Mix(short[] target, short[] add)
    {
        // Sums are clamped to the 16-bit range to saturate rather than wrap on loud overlaps.
        for (int i = 0; i < target.Length && i < add.Length; i++)
            target[i] = (short)Math.Clamp(target[i] + add[i], short.MinValue, short.MaxValue);
    }

    /// <summary>toca o som de uma tecla DTMF localmente ao pressioná-la</summary>
    public void PlayDtmf(char digit)
    {
        EnsureOutput();          // garante o alto-falante rodando — senão o som é gerado mas não chega no dispositivo
        Dtmf.Play(digit);
    }

    public void Dispose()
    {
        lock (lk) StopDevices();
    }
}
