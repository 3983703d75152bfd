/*
 * Carries a snapshot of licence state to handlers of the licence-changed event: licensed, usable,
 * trial, status code and status. LicenceManager.SetLicensed fills every field after construction,
 * while OnLicenceChanged reads only the licensed flag from arguments the engine raises. Any field
 * left unset keeps its default of false, 0 or Valid.
 */
namespace midaLio
{
    using System;

    /// <summary>
    /// used for marshalling events around the verification class.
    /// </summary>
    sealed class LicenceChangedEventArgs : EventArgs
    {
        private bool _isLicensed;

        /// <summary>
        /// Set from IsUsable, so it can be false while the licensed flag is true once failures
        /// exceed the status code.
        /// </summary>
        private bool _valid;

        private bool _trial;

        private int _statusCode;

        private LicenceStatus _status;

        public LicenceChangedEventArgs()
        {
        }

        public bool GetLicensed()
        {
            return _isLicensed;
        }

        public void SetLicensed(bool value)
        {
            _isLicensed = value;
        }

        public bool GetValid()
        {
            return _valid;
        }

        public void SetValid(bool value)
        {
            _valid = value;
        }

        public bool GetTrial()
        {
            return _trial;
        }

        public void SetTrial(bool value)
        {
            _trial = value;
        }

        public int GetStatusCode()
        {
            return _statusCode;
        }

        public void SetStatusCode(int value)
        {
            _statusCode = value;
        }

        public LicenceStatus GetStatus()
        {
            return _status;
        }

        public void SetStatus(LicenceStatus value)
        {
            _status = value;
        }
    }
}
