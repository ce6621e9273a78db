namespace AccessLog.Licensing;

/// <summary>Ambalajul datelor de licență salvate pe disc; în prezent le lasă neschimbate.</summary>
internal static class Protect
{
    /// <summary>
    /// Load and Save both route through here, so changes must stay symmetric.
    /// </summary>
    public static byte[] ProtectBytes(byte[] data) => data;

    public static byte[] Unprotect(byte[] data) => data;
}
