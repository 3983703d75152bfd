/*
 * Mutable holder for an authentication snapshot: a credential, a counter, a validity flag, issue
 * and expiry times and a token list. Each value is read by a parameterless method and written by a
 * same-named one-argument overload rather than by properties. Nothing is checked on write, so the
 * state is whatever callers last stored.
 */
using System;
using System.Collections.Generic;

namespace midaLio
{
    internal sealed class AuthState
    {
        private Credential _credential;
        private int _count;
        /// <summary>
        /// False until IsValid(true) is called.
        /// </summary>
        private bool _isValid;
        /// <summary>
        /// Both times are DateTime.MinValue until set.
        /// </summary>
        private DateTime _issuedAt;
        private DateTime _expiresAt;
        /// <summary>
        /// Null until Tokens(list) is called. Tokens() returns that same list object, so a caller's
        /// changes to it show up here.
        /// </summary>
        private List<AccessToken> _tokens;

        public AuthState()
        {
        }

        public Credential Credential()
        {
            return _credential;
        }

        public void Credential(Credential credential)
        {
            _credential = credential;
        }

        public int Count()
        {
            return _count;
        }

        public void Count(int count)
        {
            _count = count;
        }

        public bool IsValid()
        {
            return this._isValid;
        }

        public void IsValid(bool isValid)
        {
            this._isValid = isValid;
        }

        public DateTime IssuedAt()
        {
            return this._issuedAt;
        }

        public void IssuedAt(DateTime issuedAt)
        {
            this._issuedAt = issuedAt;
        }

        public DateTime ExpiresAt()
        {
            return this._expiresAt;
        }

        public void ExpiresAt(DateTime expiresAt)
        {
            this._expiresAt = expiresAt;
        }

        public List<AccessToken> Tokens()
        {
            return this._tokens;
        }

        public void Tokens(List<AccessToken> tokens)
        {
            this._tokens = tokens;
        }
    }
}
