using System;
using System.Text;
using Crestron.SimplSharp.Cryptography;

namespace midaLio
{
    /// <summary>
    /// Manage licensing validation and offline key verification.
    /// </summary>
    internal sealed class LicenceManager : IDisposable
    {
        private bool _isValid;
        private EventHandler<ProjectorStatusEventArgs> _statusChanged;
        private int _daysRemaining;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="request">Licence request settings.</param>
        public LicenceManager(LicenceRequest request)
          :this(request.LicenceKey(), request.ProductName(), request.ApiKey(), request.IsValid(), request.IsOffline())
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="product">Driver or distribution name.</param>
        /// <param name="publishingName">Publishing name.</param>
        /// <param name="apiKey">Key of the licensing service.</param>
        /// <param name="disableOfflineKeyCheck">Skip the offline key check.</param>
        /// <param name="enableDevMode">Dev mode limits the run time.</param>
        public LicenceManager(string product, string publishingName, string apiKey, bool disableOfflineKeyCheck, bool enableDevMode)
        {
            LicenceService.ProductName(product);
            LicenceService.PublishingName(publishingName);
            LicenceService.ApiKey(apiKey);
            LicenceService.DisableOfflineKeyCheck(disableOfflineKeyCheck);
            LicenceService.DevMode = enableDevMode;

            LicenceService license = LicenceService.Instance();

            // Combine keeps any handlers already on the service; Dispose removes these with equal
            // delegates.
            license.SetStatusHandler((EventHandler<ProjectorStatusEventArgs>)Delegate.Combine(
              license.GetStatusHandler(), new EventHandler<ProjectorStatusEventArgs>(OnStatusChanged)));
            license.SetUpdatedHandler((EventHandler)Delegate.Combine(
              license.GetUpdatedHandler(), new EventHandler(OnLicenceUpdated)));

            // Raises a status event only if the service is already activated, because the flag
            // starts false.
            SetLicensed(license.IsActivated());
        }

        /// <summary>
        /// Accessor for the status changed handler.
        /// </summary>
        public EventHandler<ProjectorStatusEventArgs> GetStatusHandler()
        {
            return _statusChanged;
        }

        /// <summary>
        /// Setter for the status changed handler.
        /// </summary>
        public void SetStatusHandler(EventHandler<ProjectorStatusEventArgs> handler)
        {
            _statusChanged = handler;
        }

        /// <summary>
        /// Boolean indicating if the license is valid.
        /// </summary>
        public bool IsLicensed()
        {
            return _isValid;
        }

        private void SetLicensed(bool value)
        {
            // Listeners are notified only on an actual change, so repeated updates with the same
            // value stay silent.
            if(_isValid != value)
            {
                _isValid = value;
                RaiseStatusChanged();
            }
        }

        /// <summary>
        /// Combines IsLicensed with other statuses.  
        /// Also returns true if not a candidate for license check or in trial mode.
        /// In dev mode the remaining time is checked as well.
        /// </summary>
        /// <returns></returns>
        public bool IsLicenceValid()
        {
            bool isLicValid = IsLicensed() && (LicenceService.Instance().Status() != LicenceStatus.LicenceRevoked)
              && (LicenceService.Instance().Status() != LicenceStatus.LicenceExpired);

            // An uninitialised service or trial mode lets the driver run even without a licence.
            bool canRun = 
              ((LicenceService.Instance().Status() == LicenceStatus.NotInitialized) ||
              IsTrial()) || 
              isLicValid;

            if(LicenceService.IsDevMode())
            {
                // A finished dev period blocks running only when the service also disallows it.
                bool isDevComplete = LicenceService.Instance().IsDevComplete() && LicenceService.Instance().DontAllowDevComplete();

                return canRun &&
                  GetDaysRemaining() <= LicenceService.Instance().AllowedMinutesTrialTime() &&
                  !isDevComplete;
            }
            else
            {
                return canRun;
            }
        }

        /// <summary>
        /// Notification code for listeners.
        /// </summary>
        public void RaiseStatusChanged()
        {
            // Arguments are built only when someone is listening.
            if(GetStatusHandler() != null)
            {
                EventHandler<ProjectorStatusEventArgs> handler = GetStatusHandler();

                ProjectorStatusEventArgs args = new ProjectorStatusEventArgs();
                args.IsEnabled(IsLicenceValid());
                args.IsPending(LicenceService.Instance().IsTrialMode());
                // Level carries the allowed trial time, not a day count.
                args.Level(GetServiceDaysRemaining());
                args.Status(GetLicenceStatus());

                handler(this, args);
            }
        }

        private void OnStatusChanged(object sender, ProjectorStatusEventArgs e)
        {
            RaiseStatusChanged();
        }

        /// <summary>
        /// Return the trial mode of the licence service.
        /// </summary>
        /// <returns>Boolean indicating if in trial mode.</returns>
        public bool IsTrial()
        {
            return LicenceService.Instance().IsTrialMode();
        }

        /// <summary>
        /// Status accessor.
        /// </summary>
        /// <returns>Return the validation state</returns>
        public LicenceStatus GetLicenceStatus()
        {
            return LicenceService.Instance().Status();
        }

        /// <summary>
        /// Return the allowed trial time.
        /// </summary>
        /// <returns></returns>
        public int GetServiceDaysRemaining()
        {
            return LicenceService.Instance().AllowedMinutesTrialTime();
        }

        /// <summary>
        /// Apply an offline key supplied by installer/integrator.
        /// </summary>
        /// <param name="offlineKey">Offline key.</param>
        public void ApplyOfflineKey(string offlineKey)
        {
            // A null or empty key leaves the licence state and the timer untouched.
            if(String.IsNullOrEmpty(offlineKey))
            {
                return;
            }

            // The timer is reset before the status checks, so it also happens when those return
            // early.
            LicenceService.Instance().TimeRemainingTimer(null);

            if(LicenceService.Instance().Status() == LicenceStatus.NotInitialized)
            {
                return;
            }

            if(LicenceService.Instance().Status() == LicenceStatus.LicenceRevoked)
            {
                DriverLog.Error(LicenceService.LogSource(), "ApplyOfflineKey", "Offline key verification failed - Licence is revoked", new object[0]);
                return;
            }

            // From here on the decoded form is compared and stored.
            offlineKey = LicenceService.Base32Decode(offlineKey);

            MD5 md5 = MD5.Create(); 

            // Product and API key are lowercased and trimmed, the MAC address only lowercased.
            // ASCII encoding turns non-ASCII characters into '?'.
            string key = String.Format("{0}{1}{2}",
              LicenceService.ProductName().ToLower().Trim(),
              LicenceService.Instance().MacAddress().ToLower(),
              LicenceService.ApiKey().ToLower().Trim());

            byte[] buffer = Encoding.ASCII.GetBytes(key);

            byte[] hash = md5.ComputeHash(buffer);

            char[] map = { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
            string un = string.Empty;

            // Each of the 16 hash bytes gives two characters, high nibble first. For example, 0x3A
            // maps to map[3] then map[10].
            for(int i = 0; i < 32; ++i)
            {
                un += map[(i % 2) == 0 ? hash[i / 2] >> 4 : hash[i / 2] & 0xF];
            }

            // Exact, case-sensitive match against the decoded key.
            if(un == offlineKey)
            {
                DriverLog.Notice(LicenceService.LogSource(), "ApplyOfflineKey", "Offline key applied successfully!", new object[0]);

                // Trial mode is left before SetLicensed raises its event, so listeners see pending
                // as false.
                if(LicenceService.Instance().IsTrialMode())
                {
                    DriverLog.Notice(LicenceService.LogSource(), "TrialState", "Elevating from trial state to valid offline key.", new object[0]);
                    LicenceService.Instance().ExitTrialMode();
                }

                SetLicensed(true);
                LicenceService.Instance().OfflineKey(offlineKey);
            }
            else
            {
                DriverLog.Notice(LicenceService.LogSource(), "ApplyOfflineKey", "Invalid offline key entered for MAC Address : {0}",
                  new object[] { LicenceService.Instance().MacAddress() });
                // A wrong key discards any stored key and drops the licence, which raises an event
                // only if it was licensed.
                LicenceService.Instance().ClearOfflineKey();
                SetLicensed(false);
            }
        }

        /// <summary>
        /// Return the remaining days.
        /// </summary>
        public int GetDaysRemaining()
        {
            return _daysRemaining;
        }

        /// <summary>
        /// Handler for licence updated locally.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event Args</param>
        private void OnLicenceUpdated(object sender, EventArgs e)
        {
            // The licensed flag follows the service's activation state.
            SetLicensed(LicenceService.Instance().IsActivated());
        }

        /// <summary>
        /// Detach from the licence service.
        /// </summary>
        public void Dispose()
        {
            LicenceService license = LicenceService.Instance();

            // Delegate.Remove matches on target and method, so new delegate instances detach the
            // ones added in the constructor.
            license.SetStatusHandler((EventHandler<ProjectorStatusEventArgs>)Delegate.Remove(
              license.GetStatusHandler(), new EventHandler<ProjectorStatusEventArgs>(OnStatusChanged)));
            license.SetUpdatedHandler((EventHandler)Delegate.Remove(
              license.GetUpdatedHandler(), new EventHandler(OnLicenceUpdated)));

            // Released only after this instance's handlers are detached.
            LicenceService.Instance().Release();
        }
    }
}
