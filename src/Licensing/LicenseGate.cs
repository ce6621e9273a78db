using AccessLog.Localization;

namespace AccessLog.Licensing;

/// <summary>Portă globală: decide modul licenței și dacă badge-urile apar.</summary>
public static class LicenseGate
{
    /// <summary>
    /// Null until a client is assigned; the gate then reports mode None, not locked, and no full
    /// access.
    /// </summary>
    public static LicenseClient? Client { get; internal set; }

    public static LicenseMode Mode => Client?.Mode ?? LicenseMode.None;

    /// <summary>
    /// Dacă plugin-ul funcționează complet: deblocat pentru dezvoltare sau permis de licență.
    /// </summary>
    public static bool AllowsFull => DevUnlocked || (Client?.AllowsFull ?? false);

    /// <summary>Deblocarea pentru dezvoltare; în release este mereu oprită.</summary>
    public static bool DevUnlocked => false;

    /// <summary>Dacă licența blochează versiunea care rulează.</summary>
    public static bool IsLocked => Client?.IsLocked ?? false;

    /// <summary>
    /// Aruncă dacă plugin-ul nu are acces complet (<see cref="AllowsFull"/>), cu motivul curent.
    /// </summary>
    public static void Require()
    {
        // Callers get the localized Reason as the exception message, so it can be shown to the
        // user as is.
        if (!AllowsFull)
        {
            throw new InvalidOperationException(Reason);
        }
    }

    /// <summary>Motivul, după mod, pentru mesajele din pagina de licență.</summary>
    public static string Reason => Mode switch
    {
        LicenseMode.None =>
            L.T("Fără licență plugin-ul este oprit: introdu cheia sau pornește perioada de probă în pagina „Licență”.",
                "Without a license the plugin is stopped: enter your key or start the trial on the License page."),
        LicenseMode.Pending =>
            L.T("Se așteaptă finalizarea plății.", "Waiting for the payment to complete."),
        LicenseMode.Limited =>
            Client?.LimitedCause switch
            {
                "released" => L.T("Licența a fost mutată pe alt server, iar plugin-ul este oprit aici. Introdu cheia din nou în pagina „Licență” ca s-o activezi pe acest server.",
                                  "This license was moved to another server and the plugin is stopped here. Enter the key again on the License page to activate it on this server."),
                "server" or "hardware" => L.T("Licența a fost activată pe alt server sau hardware-ul s-a schimbat: plugin-ul este oprit. Introdu cheia din nou în pagina „Licență”.",
                                "The license was activated for another server or the hardware changed: the plugin is stopped. Enter the key again on the License page."),
                _ => L.T("Licența a expirat sau nu a putut fi verificată de peste 7 zile: plugin-ul este oprit.",
                        "The license expired or could not be verified for more than 7 days: the plugin is stopped."),
            },
        LicenseMode.Locked =>
            L.T("Versiune neacoperită de licență: fă rollback sau cumpără update pass-ul.", "Version not covered by your license: roll back or buy the update pass."),
        _ => string.Empty,
    };
}
