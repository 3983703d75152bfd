/*
 * Event data for a licence state change: validity, trial flag, licence count and LicenceStatus,
 * each written through its own setter, so whoever raises the event fills the fields one call at a
 * time.
 */
using System;

namespace midaLio
{
    /// <summary>
    /// Licence state that LicenceManager hands to its StatusChanged handler.
    /// </summary>
    internal sealed class LicenceStateChangedEventArgs : EventArgs
    {
        private bool isValid;
        private bool isTrialActive;
        private int licenceCount;
        private LicenceStatus status;

        public void SetIsValid(bool value) { isValid = value; }

        public void SetIsTrialActive(bool value) { isTrialActive = value; }

        public void SetLicenceCount(int value) { licenceCount = value; }

        public void SetStatus(LicenceStatus value) { status = value; }
    }
}
