/*
 * Plain holder for a licence check's outcome: status, error code, validity, expiry, last check
 * time and OAuth tokens. Each value sits behind a get/set pair that does no validation.
 */
namespace midaLio
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Holds the state of a licence.
    /// </summary>
    sealed class LicenceState
    {
        /// <summary>
        /// Defaults to Valid, the first enum member, so a fresh instance reports Valid while its
        /// validity flag is still false.
        /// </summary>
        private LicenceStatus _status;

        private int _errorCode;

        private bool _isValid;

        /// <summary>
        /// Holds DateTime.MinValue until set.
        /// </summary>
        private DateTime _expiresAt;

        /// <summary>
        /// Holds DateTime.MinValue until set.
        /// </summary>
        private DateTime _lastChecked;

        /// <summary>
        /// Null until SetTokens is called. The getter returns the stored reference, so a caller's
        /// changes to the list alter this state.
        /// </summary>
        private List<OAuthToken>? _tokens;

        public LicenceState()
        {
        }

        public LicenceStatus GetStatus()
        {
            return _status;
        }

        public void SetStatus(LicenceStatus value)
        {
            _status = value;
        }

        public int GetErrorCode()
        {
            return _errorCode;
        }

        public void SetErrorCode(int value)
        {
            _errorCode = value;
        }

        public bool GetIsValid()
        {
            return _isValid;
        }

        public void SetIsValid(bool value)
        {
            _isValid = value;
        }

        public DateTime GetExpiresAt()
        {
            return _expiresAt;
        }

        public void SetExpiresAt(DateTime value)
        {
            _expiresAt = value;
        }

        public DateTime GetLastChecked()
        {
            return _lastChecked;
        }

        public void SetLastChecked(DateTime value)
        {
            _lastChecked = value;
        }

        public List<OAuthToken>? GetTokens()
        {
            return _tokens;
        }

        public void SetTokens(List<OAuthToken>? value)
        {
            _tokens = value;
        }
    }
}
