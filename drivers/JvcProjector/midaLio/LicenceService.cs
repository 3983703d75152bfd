using System;
using Crestron.SimplSharp;
using Zenvatix.SimplSharp;

namespace midaLio
{
    /// <summary>
    /// Licence engine behind LicenceManager, with only the members it calls. No licence server exists: it makes no
    /// network call and grants no server licence. A licence comes only from an offline key that LicenceManager's check
    /// accepts, kept through the storage helpers. Dev mode runs a trial of AllowedMinutesTrialTime() minutes.
    /// </summary>
    internal sealed class LicenceService
    {
        private const int trialMinutes = 60;
        private static readonly object padlock = new object();
        private static LicenceService instance;
        private static string productName = string.Empty;
        private static string apiKey = string.Empty;

        private readonly IStorageManager storage = new CrestronLocalStorageHelper();
        private EventHandler<ProjectorStatusEventArgs> statusHandler;
        private EventHandler updatedHandler;
        private LicenceStatus status = LicenceStatus.LicenceInvalid;
        private bool activated;
        private bool trialMode;
        private bool devComplete;
        private DateTime trialEnds;
        private CTimer trialTimer;

        /// <summary>
        /// Dev mode limits the run time to the trial.
        /// </summary>
        public static bool DevMode { get; set; }

        public static string Publisher { get; private set; }

        public static bool OfflineKeyCheckDisabled { get; private set; }

        /// <summary>
        /// Starts without a licence; in dev mode the trial starts with it.
        /// </summary>
        private LicenceService()
        {
            if(DevMode)
            {
                trialMode = true;
                trialEnds = DateTime.UtcNow.AddMinutes(trialMinutes);
                trialTimer = new CTimer(TrialExpired, trialMinutes * 60000L);
                DriverLog.Notice(LogSource(), "TrialState", "No licence yet - trial mode for {0} minutes", new object[] { trialMinutes });
            }
        }

        public static void ProductName(string value)
        {
            productName = value ?? string.Empty;
        }

        public static string ProductName()
        {
            return productName;
        }

        public static void PublishingName(string value)
        {
            Publisher = value;
        }

        public static void ApiKey(string value)
        {
            apiKey = value ?? string.Empty;
        }

        public static string ApiKey()
        {
            return apiKey;
        }

        public static void DisableOfflineKeyCheck(bool value)
        {
            OfflineKeyCheckDisabled = value;
        }

        public static bool IsDevMode()
        {
            return DevMode;
        }

        public static LicenceService Instance()
        {
            lock(padlock)
            {
                if(instance == null)
                {
                    instance = new LicenceService();
                }

                return instance;
            }
        }

        public static string LogSource()
        {
            return productName;
        }

        /// <summary>
        /// Brings an entered key to the form the offline check compares: without the dashes and spaces that group it,
        /// in upper case.
        /// </summary>
        public static string Base32Decode(string key)
        {
            return key.Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
        }

        public EventHandler<ProjectorStatusEventArgs> GetStatusHandler()
        {
            return statusHandler;
        }

        public void SetStatusHandler(EventHandler<ProjectorStatusEventArgs> handler)
        {
            statusHandler = handler;
        }

        public EventHandler GetUpdatedHandler()
        {
            return updatedHandler;
        }

        public void SetUpdatedHandler(EventHandler handler)
        {
            updatedHandler = handler;
        }

        /// <summary>
        /// True once an offline key that the check accepted is applied.
        /// </summary>
        public bool IsActivated()
        {
            return activated;
        }

        public LicenceStatus Status()
        {
            return status;
        }

        public bool IsTrialMode()
        {
            return trialMode;
        }

        /// <summary>
        /// True once the dev-mode trial has run out.
        /// </summary>
        public bool IsDevComplete()
        {
            return devComplete;
        }

        /// <summary>
        /// A finished dev-mode trial does not run on.
        /// </summary>
        public bool DontAllowDevComplete()
        {
            return true;
        }

        public int AllowedMinutesTrialTime()
        {
            return trialMinutes;
        }

        /// <summary>
        /// Refreshes the state from the clock: a trial whose time is up ends.
        /// </summary>
        public void TimeRemainingTimer(object state)
        {
            if(trialMode && DateTime.UtcNow >= trialEnds)
            {
                TrialExpired(state);
            }
        }

        /// <summary>
        /// The trial timer's callback: the trial is over.
        /// </summary>
        internal void TrialExpired(object state)
        {
            if(!trialMode)
            {
                return;
            }

            trialMode = false;
            devComplete = true;
            DriverLog.Notice(LogSource(), "TrialState", "Trial mode has expired", new object[0]);

            EventHandler<ProjectorStatusEventArgs> handler = statusHandler;
            if(handler != null)
            {
                ProjectorStatusEventArgs args = new ProjectorStatusEventArgs();
                args.IsPending(false);
                args.Status(status);
                handler(this, args);
            }
        }

        public string MacAddress()
        {
            return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
        }

        public void ExitTrialMode()
        {
            StopTrialTimer();
            trialMode = false;
        }

        /// <summary>
        /// Keeps the offline key that the check accepted.
        /// </summary>
        public void OfflineKey(string key)
        {
            storage.Set(StoreKey(), key);
            activated = true;
            status = LicenceStatus.Valid;
            RaiseUpdated();
        }

        public void ClearOfflineKey()
        {
            storage.Clear(StoreKey());
            activated = false;
            status = LicenceStatus.LicenceInvalid;
            RaiseUpdated();
        }

        /// <summary>
        /// Stops the trial timer and lets the next Instance() start anew.
        /// </summary>
        public void Release()
        {
            StopTrialTimer();
            statusHandler = null;
            updatedHandler = null;

            lock(padlock)
            {
                if(instance == this)
                {
                    instance = null;
                }
            }
        }

        private static string StoreKey()
        {
            return productName + ".OfflineKey";
        }

        private void StopTrialTimer()
        {
            if(trialTimer != null)
            {
                trialTimer.Dispose();
                trialTimer = null;
            }
        }

        private void RaiseUpdated()
        {
            EventHandler handler = updatedHandler;
            if(handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
