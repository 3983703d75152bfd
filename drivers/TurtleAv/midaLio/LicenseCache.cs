/*
 * Holds licence check state in memory: a status object, a failure count, a validity flag, two
 * timestamps and a token list. Each field has a plain getter and setter with no checks, so callers
 * keep the values consistent. Until they are set, the status and tokens are null, the count is 0,
 * the flag is false and both DateTimes are DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace midaLio
{
    internal sealed class LicenseCache
    {
        private LicenceStatus? _License;
        private int _FailureCount;
        private bool _Valid;
        private DateTime _LastChecked;
        private DateTime _ExpiresOn;
        private List<AuthToken>? _Tokens;

        public LicenseCache ()
        {
        }

        public LicenceStatus? GetLicense() { return _License; }
		public void SetLicense (LicenceStatus value) { _License = value; } 
	
		public int GetFailureCount() { return _FailureCount; }
		public void SetFailureCount (int value) { _FailureCount = value; } 
	
		public bool IsValid() { return _Valid; }
		public void SetValid (bool value) { _Valid = value; } 
	
		public DateTime GetLastChecked() { return _LastChecked; }
		public void SetLastChecked (DateTime value) { _LastChecked = value; } 
	
		public DateTime GetExpiresOn() { return _ExpiresOn; }
		public void SetExpiresOn (DateTime value) { _ExpiresOn = value; } 
	
		public List<AuthToken>? GetTokens() { return _Tokens; }
		public void SetTokens (List<AuthToken>? value) { _Tokens = value; } 
	}
}
