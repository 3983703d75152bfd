using System;
using Crestron.SimplSharp;

namespace midaLio
{
    /// <summary>
    /// Licence engine behind LicenceManager, with only the members it calls. No licence server exists: it makes no
    /// network call and grants no server licence. A licence comes only from an offline key that LicenceManager's check
    /// accepted in this run; the engine always starts invalid. Where TrialEnabled is set, a trial of one hour starts
    /// with the engine; StartTrial resumes it within that hour and never extends it.
    /// </summary>
    internal sealed class LicenceManager2
    {
        private const int trialMinutes = 60;
        private static readonly object padlock = new object();
        private static LicenceManager2 instance;
        private static string clientKey = string.Empty;
        private static string productId = string.Empty;
        private static string sharedSecret = string.Empty;
        private static bool limitEnforced;

        private EventHandler<LicenceStateChangedEventArgs> licenceStateChanged;
        private EventHandler usageReset;
        private LicenceStatus status = LicenceStatus.LicenceInvalid;
        private int usage;
        private bool trialActive;
        private DateTime trialEnds = DateTime.MinValue;
        private CTimer trialTimer;

        public static bool TrialEnabled { get; set; }

        /// <summary>
        /// Starts invalid, with the trial where it is enabled.
        /// </summary>
        private LicenceManager2()
        {
            StartTrial();
        }

        public static void SetClientKey(string value) { clientKey = value ?? string.Empty; }

        public static string GetClientKey() { return clientKey; }

        public static void SetProductId(string value) { productId = value ?? string.Empty; }

        public static string GetProductId() { return productId; }

        public static void SetSharedSecret(string value) { sharedSecret = value ?? string.Empty; }

        public static string GetSharedSecret() { return sharedSecret; }

        public static void SetLimitEnforced(bool value) { limitEnforced = value; }

        public static bool GetLimitEnforced() { return limitEnforced; }

        public static LicenceManager2 GetInstance()
        {
            lock(padlock)
            {
                if(instance == null)
                {
                    instance = new LicenceManager2();
                }

                return instance;
            }
        }

        /// <summary>
        /// Brings an entered key to the form the offline check compares: without the dashes and spaces that group it,
        /// in upper case.
        /// </summary>
        public static string NormaliseMacAddress(string key)
        {
            return key.Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
        }

        public EventHandler<LicenceStateChangedEventArgs> GetLicenceStateChanged() { return licenceStateChanged; }

        public void SetLicenceStateChanged(EventHandler<LicenceStateChangedEventArgs> handler) { licenceStateChanged = handler; }

        public EventHandler GetUsageReset() { return usageReset; }

        public void SetUsageReset(EventHandler handler) { usageReset = handler; }

        /// <summary>
        /// Counts one more user of the licence; answers whether an accepted offline key licenses it.
        /// </summary>
        public bool IncrementUsage()
        {
            usage++;
            return status == LicenceStatus.Valid;
        }

        /// <summary>
        /// Sets the count back to none and asks the remaining users to count themselves again.
        /// </summary>
        public void ResetUsage()
        {
            usage = 0;
            EventHandler handler = usageReset;
            if(handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public LicenceStatus GetLicenceStatus() { return status; }

        /// <summary>
        /// No server grants a number of licences: the count is that of the licence's users.
        /// </summary>
        public int GetLicenceCount() { return usage; }

        public bool IsTrialActive() { return trialActive; }

        /// <summary>
        /// Only a licence server's result could change the status, and none exists: the result (null from
        /// LicenceManager) is not used, and the status is refreshed from the trial clock.
        /// </summary>
        public void ApplyStatusResult(object result)
        {
            if(trialActive && DateTime.UtcNow >= trialEnds)
            {
                TrialExpired(null);
            }
        }

        public string GetProcessorId()
        {
            return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
        }

        /// <summary>
        /// Starts the trial hour, or resumes it for the time it has left; a trial whose hour is over stays over.
        /// </summary>
        public void StartTrial()
        {
            if(!TrialEnabled)
            {
                return;
            }

            if(trialEnds == DateTime.MinValue)
            {
                trialEnds = DateTime.UtcNow.AddMinutes(trialMinutes);
            }

            long left = (long)(trialEnds - DateTime.UtcNow).TotalMilliseconds;
            if(left <= 0)
            {
                TrialExpired(null);
                return;
            }

            StopTrialTimer();
            trialActive = true;
            trialTimer = new CTimer(TrialExpired, left);
            Logger.LogNotice(clientKey, "TrialState", "No licence - trial mode, {0} minutes left", (left + 59999) / 60000);
            RaiseLicenceStateChanged();
        }

        public void StopTrial()
        {
            StopTrialTimer();
            trialActive = false;
        }

        /// <summary>
        /// Licenses this run with the offline key that LicenceManager's check accepted.
        /// </summary>
        public void NotifyOfflineKeyEntered(string key)
        {
            status = LicenceStatus.Valid;
            RaiseLicenceStateChanged();
        }

        /// <summary>
        /// The trial timer's callback: the trial hour is over.
        /// </summary>
        internal void TrialExpired(object state)
        {
            if(!trialActive)
            {
                return;
            }

            StopTrialTimer();
            trialEnds = DateTime.UtcNow;
            trialActive = false;
            if(status != LicenceStatus.Valid)
            {
                status = LicenceStatus.LicenceExpired;
            }

            Logger.LogNotice(clientKey, "TrialState", "Trial mode has expired");
            RaiseLicenceStateChanged();
        }

        private void StopTrialTimer()
        {
            if(trialTimer != null)
            {
                trialTimer.Dispose();
                trialTimer = null;
            }
        }

        private void RaiseLicenceStateChanged()
        {
            EventHandler<LicenceStateChangedEventArgs> handler = licenceStateChanged;
            if(handler != null)
            {
                LicenceStateChangedEventArgs args = new LicenceStateChangedEventArgs();
                args.SetIsValid(status == LicenceStatus.Valid);
                args.SetIsTrialActive(trialActive);
                args.SetLicenceCount(usage);
                args.SetStatus(status);
                handler(this, args);
            }
        }
    }
}
