/*
 * Enumerations for registration status and the phases of a call.
 */
namespace FentaNor.Sip;

public enum RegState { Offline, Registering, Online, Error, Local }
public enum CallState { Idle, Calling, Ringing, Incoming, Connecting, Connected, Ended }
