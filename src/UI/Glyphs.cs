namespace FentaNor.UI;

/// <summary>
/// Segoe MDL2 Assets code points - Windows ships this as an icon font.
/// https://learn.microsoft.com/fluent-ui/mdl2
/// </summary>
internal static class Glyphs
{
    public const string Phone = "\uE717";   // Call
    public const string HangUp = "\uE778";  // EndCall
    public const string Pause = "\uE769";   // Pause
    public const string Play = "\uE768";    // Resume
    public const string Mic = "\uE720";     // Microphone
    public const string MicOff = "\uEC54";  // MicMute
    public const string Volume = "\uE767";  // Speaker
    public const string VolumeMute = "\uE74F"; // Mute
    public const string Contact = "\uE77B"; // Contact
    public const string People = "\uE716";  // Contacts page
    public const string History = "\uE81C"; // History page
    public const string Settings = "\uE713";// Settings
    public const string Menu = "\uE700";    // GlobalNavigationButton (hamburger)
    public const string Forward = "\uE72A"; // Forward
    public const string Record = "\uE7C8"; // Record
    public const string Dialpad = "\uE75F"; // Dialpad
    public const string Backspace = "\uE750";
    public const string Add = "\uE710";
    public const string Delete = "\uE74D";
    public const string Edit = "\uE70F";
    public const string Message = "\uE8BD"; // Chat / SMS
    public const string Mail = "\uE715";    // Email
    public const string Check = "\uE8FB";   // Accept (dialog OK)
    public const string Cancel = "\uE711";  // Cancel (dialog)
    public const string Search = "\uE721";
    public const string Import = "\uE8B5";  // Sync
    public const string Export = "\uEDE1";  // Export
    /// <summary>
    /// Call-history direction arrows reuse the download and upload icons.
    /// </summary>
    public const string Incoming = "\uE896";// Download
    public const string Outgoing = "\uE898";// Upload
    /// <summary>
    /// Used for call transfer; the trailing names on these lines give the icon's name in the font.
    /// </summary>
    public const string Swap = "\uE8AB";    // transfer
    public const string Ringer = "\uEA8F";  // Ringer
    public const string Attach = "\uE723";  // Attach
}
