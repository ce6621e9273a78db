namespace AccessLog.Licensing;

/// <summary>
/// Modul licenței.
/// </summary>
public enum LicenseMode
{
    None,
    Pending,
    Trial,
    Active,
    PastDue,
    Limited,
    Locked,
}
