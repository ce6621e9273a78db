/*
 * String constants naming kinds of access event, as lowercase hyphenated text of the kind the
 * string AccessEvent.Kind property holds.
 */
namespace AccessLog.Storage;

/// <summary>
/// Ce s-a petrecut.
/// </summary>
public static class EventKinds
{
    public const string Login = "login";
    public const string LoginFailed = "login-failed";
    public const string SessionStart = "session-start";
    public const string SessionEnd = "session-end";
    public const string AddressChange = "address-change";
    public const string Playback = "playback";
}
