using FentaNor.Audio;
using SIPSorcery.Media;
using SIPSorcery.SIP.App;

namespace FentaNor.Sip;

/// <summary>
/// Representa uma chamada SIP, com seu próprio pipeline de áudio.
/// </summary>
public sealed class SipCall
{
    static int nextId;
    /// <summary>
    /// Interlocked keeps ids unique across threads, and the first call gets 1.
    /// </summary>
    public int Id { get; } = Interlocked.Increment(ref nextId);
    /// <summary>Identificador persistente interno.</summary>
    public string Uid { get; } = Guid.NewGuid().ToString("N");
    /// <summary>Para onde esta chamada foi transferida.</summary>
    public string TransferredTo { get; set; } = "";

    /// <summary>User agent da chamada.</summary>
    public required SIPUserAgent UA { get; init; }
    /// <summary>Pipeline de audio da chamada.</summary>
    public required CallAudio Audio { get; init; }
    /// <summary>Servidor User Agent (UAS) da chamada recebida - null para chamadas saintes.</summary>
    public SIPServerUserAgent? Uas { get; init; }
    /// <summary>Sessão de media (RTP) da chamada.</summary>
    public VoIPMediaSession? Media { get; set; }

    public bool Incoming { get; init; }
    public CallState State { get; set; } = CallState.Idle;
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime? ConnectedAt { get; set; }

    public DateTime Created { get; } = DateTime.Now;

    /// <summary>
    /// Hold, mute, conference and recording state belong to the audio pipeline, and these
    /// properties only read it.
    /// </summary>
    public bool OnHold => Audio.OnHold;
    /// <summary>true se o par colocou a chamada em espera.</summary>
    public bool RemoteHold { get; set; }
    public bool Muted => Audio.Muted;
    public bool InConference => Audio.InConference;
    public bool IsRecording => Audio.IsRecording;

    /// <summary>A qual chamada esta pertence, em uma transferência com consulta.</summary>
    public SipCall? ConsultOf { get; set; }
    /// <summary>Silenciou o toque desta chamada recebida.</summary>
    public bool RingSilenced { get; set; }

    /// <summary>
    /// Each call owns its own cancellation source, separate from other calls.
    /// </summary>
    internal CancellationTokenSource Cts { get; } = new();
    internal bool Transferring { get; set; }
    internal bool Finalized { get; set; }
    internal bool Answered { get; set; }

    public bool IsActive => State == CallState.Connected;
    public bool IsRingingIn => State == CallState.Incoming;

    public string Display => string.IsNullOrWhiteSpace(Name) ? Number : Name;

    /// <summary>
    /// Stays zero until ConnectedAt is set, and it is measured against local time like Created.
    /// </summary>
    public TimeSpan Duration => ConnectedAt is DateTime t ? DateTime.Now - t : TimeSpan.Zero;

    /// <summary>
    /// In a connected call, conference takes precedence over local hold, and local hold takes
    /// precedence over remote hold. All of them append the elapsed time.
    /// </summary>
    public string StateText => State switch
    {
        CallState.Calling    => "Chamando...",
        CallState.Ringing    => "Tocando...",
        CallState.Incoming   => "Chamada recebida",
        CallState.Connecting => "Conectando...",
        CallState.Connected  => InConference ? "Conferência " + FormatDuration(Duration)
            : OnHold ? "Em espera " + FormatDuration(Duration)
            : RemoteHold ? "Em espera (remoto) " + FormatDuration(Duration)
            : FormatDuration(Duration),
        _ => "Encerrada",
    };

    /// <summary>
    /// Hours are shown only from one hour up, so 65 s gives "01:05" and 3725 s gives "1:02:05".
    /// </summary>
    public static string FormatDuration(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
}
