/*
 * Event data for a license change: licensed and expiring flags, remaining days and the related
 * credential. Each value has a getter method and a same-named setter overload. Until set, the
 * fields keep their defaults of false, 0 and null.
 */
using System;

namespace midaLio
{
    internal sealed class LicenseChangedEventArgs : EventArgs
    {
        private bool _isLicensed;
        private bool _isExpiring;
        /// <summary>
        /// Stored as given; nothing here keeps it non-negative or in step with the flags.
        /// </summary>
        private int _daysRemaining;
        private Credential _credential;

        public LicenseChangedEventArgs()
        {
        }

        public bool IsLicensed()
        {
            return _isLicensed;
        }

        public void IsLicensed(bool isLicensed)
        {
            _isLicensed = isLicensed;
        }

        public bool IsExpiring()
        {
            return _isExpiring;
        }

        public void IsExpiring(bool isExpiring)
        {
            _isExpiring = isExpiring;
        }

        public int DaysRemaining()
        {
            return this._daysRemaining;
        }

        public void DaysRemaining(int daysRemaining)
        {
            this._daysRemaining = daysRemaining;
        }

        public Credential Credential()
        {
            return this._credential;
        }

        public void Credential(Credential credential)
        {
            this._credential = credential;
        }
    }
}
