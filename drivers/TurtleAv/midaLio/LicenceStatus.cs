namespace midaLio
{
    /// <summary>
    /// Licence state of LicenceManager2. LicenceInvalid comes first, so that a default status is not licensed;
    /// LicenceManager treats NoLicence (no licence needed) as licensed.
    /// </summary>
    internal enum LicenceStatus
    {
        LicenceInvalid,

        Valid,

        NoLicence,

        LicenceExpired,

        LicenceRevoked
    }
}
