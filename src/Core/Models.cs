/*
 * Defines the JSON-serializable settings: AccountConfig describes one SIP account, and AppSettings
 * holds the list of accounts plus app-wide audio, call, window and notification preferences. The
 * password is serialized only in encrypted form through Secret. Members marked JsonIgnore are
 * derived from stored fields. Both Clone methods round-trip through System.Text.Json, so each copy
 * is independent of its source.
 */
using System.Text.Json.Serialization;

namespace FentaNor.Core;

public sealed class AccountConfig
{
    public string AccountName { get; set; } = "";
    public string Server { get; set; } = "";          // empty = local account (direct IP/gateway)
    public string Proxy { get; set; } = "";
    public string Username { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Login { get; set; } = "";
    /// <summary>
    /// Holds Base64 DPAPI ciphertext tied to the current Windows user, so under another user the
    /// Password property reads back as "".
    /// </summary>
    public string PasswordProtected { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string VoicemailNumber { get; set; } = "";
    public string DialingPrefix { get; set; } = "";
    public string Transport { get; set; } = "UDP";     // UDP | TCP | TLS
    public string MediaEncryption { get; set; } = "Desabilitado";   // Desabilitado | Opcional | Necessário (SRTP)
    public bool HideCallerId { get; set; }
    public string PublicAddress { get; set; } = "";    // NAT / STUN
    public string StunServer { get; set; } = "";
    public bool TlsIgnoreCertErrors { get; set; }
    public int RegisterRefresh { get; set; } = 300;
    public int KeepAlive { get; set; } = 15;
    public bool FromPanel { get; set; }                // saved from the web panel (gets the hosts-file button)

    /// <summary>
    /// Every get decrypts and every set encrypts; setting null or "" stores "".
    /// </summary>
    [JsonIgnore] public string Password
    {
        get => Secret.Unprotect(PasswordProtected);
        set => PasswordProtected = Secret.Protect(value);
    }
    /// <summary>
    /// Falls back to the trimmed Server when Domain is blank, e.g. Domain "" and Server " pbx.local
    /// " gives "pbx.local".
    /// </summary>
    [JsonIgnore] public string EffectiveDomain => string.IsNullOrWhiteSpace(Domain) ? Server.Trim() : Domain.Trim();
    /// <summary>
    /// Same fallback pattern: a blank Login means the trimmed Username is used.
    /// </summary>
    [JsonIgnore] public string EffectiveLogin => string.IsNullOrWhiteSpace(Login) ? Username.Trim() : Login.Trim();
    /// <summary>
    /// An account counts as local when Server is null, empty or whitespace, regardless of Domain.
    /// </summary>
    [JsonIgnore] public bool IsLocal => string.IsNullOrWhiteSpace(Server);
    /// <summary>
    /// Has no JsonIgnore, so it is written to the JSON, but being get-only it is not read back. For
    /// example, a blank AccountName with Username "200" and Domain "pbx" gives "200@pbx".
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(AccountName)
        ? (IsLocal ? "Conta local (IP direto)" : Username + "@" + EffectiveDomain)
        : AccountName;
    /// <summary>
    /// The serialize-then-deserialize copy carries PasswordProtected, so the clone keeps the
    /// password without decrypting it.
    /// </summary>
    public AccountConfig Clone() => System.Text.Json.JsonSerializer.Deserialize<AccountConfig>(
        System.Text.Json.JsonSerializer.Serialize(this))!;
}

public sealed class AppSettings
{
    public List<AccountConfig> Accounts { get; set; } = new();
    public int ActiveAccount { get; set; }

    public string MicDevice { get; set; } = "";
    public string SpeakerDevice { get; set; } = "";
    public string RingDevice { get; set; } = "";
    public int MicVolume { get; set; } = 100;
    public int SpeakerVolume { get; set; } = 100;
    public int RingVolume { get; set; } = 80;
    public string RingtoneFile { get; set; } = "";
    public bool LocalDtmfTones { get; set; } = true;

    /// <summary>
    /// Order of the default codec list: G722, then PCMA, then PCMU.
    /// </summary>
    public List<string> Codecs { get; set; } = new() { "G722", "PCMA", "PCMU" };
    public bool AutoAnswer { get; set; }
    public int AutoAnswerDelay { get; set; }
    public bool DoNotDisturb { get; set; }
    public bool DenyIncoming { get; set; }
    public string ForwardMode { get; set; } = "Desligado";   // Desligado | Sempre | Ocupado | SemResposta
    public string ForwardNumber { get; set; } = "";
    public int ForwardNoAnswerSeconds { get; set; } = 20;
    public bool SingleCallMode { get; set; }
    public bool AutoRecord { get; set; }
    public string RecordingFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FentaNor", "Gravações");
    public string SpyPrefix { get; set; } = "";   // e.g. *555 => call *555<ext> for monitor

    public string WorkStart { get; set; } = "08:00";
    public string WorkEnd { get; set; } = "18:00";

    public int SipPort { get; set; }
    public int RtpPortStart { get; set; }
    public int RtpPortEnd { get; set; }

    public bool EnableLog { get; set; }
    public bool RunAtStartup { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
    public bool BringToFrontOnIncoming { get; set; } = true;
    public DndAutoReason AutoDndReason { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool HandleTelLinks { get; set; }
    public string LastVersion { get; set; } = "";
    public bool NeverOfferInstall { get; set; }       // user said "no" to adding to Programs / Settings

    public bool ChatSound { get; set; } = true;              // play a sound on incoming chat messages
    public bool NotifyChatGeneral { get; set; } = true;      // toasts per chat type
    public bool NotifyChatDepartment { get; set; } = true;
    public bool NotifyChatDirect { get; set; } = true;
    public bool NotifyTeamStatus { get; set; } = true;  // toast when a team member changes status

    public bool TeamCollapsed { get; set; }          // "Status da equipe" section collapsed
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;

    /// <summary>
    /// Clamps a stale index instead of throwing. With 3 accounts, ActiveAccount 5 selects index 2
    /// and -1 selects index 0; with no accounts the result is null.
    /// </summary>
    [JsonIgnore] public AccountConfig? Account => Accounts.Count == 0
        ? null : Accounts[Math.Clamp(ActiveAccount, 0, Accounts.Count - 1)];

    /// <summary>
    /// Produces a deep copy, so edits to the clone's lists and accounts don't touch the original
    /// until it is swapped in.
    /// </summary>
    public AppSettings Clone() => System.Text.Json.JsonSerializer.Deserialize<AppSettings>(
        System.Text.Json.JsonSerializer.Serialize(this))!;
}
