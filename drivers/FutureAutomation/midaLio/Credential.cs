namespace midaLio
{
    /// <summary>
    /// The credential that AuthState and LicenseChangedEventArgs hold; nothing reads its contents.
    /// </summary>
    internal sealed class Credential
    {
    }
}
