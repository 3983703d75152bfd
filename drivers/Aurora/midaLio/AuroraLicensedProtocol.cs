/*
 * Puts an audio-video switcher protocol behind a licence check. Setting the "LicKey" user
 * attribute decides _isLicensed, and PrepareStringThenSend appends CR LF and sends only while that
 * flag is true. A key that fails verification still sets the flag but starts a one-hour CTimer.
 * When it fires, OnTrialTimerElapsed calls DisableTrialMode, which clears the flag and stops and
 * disposes the timer.
 */
namespace midaLio {
  using Crestron.RAD.Common.BasicDriver;
  using Crestron.RAD.Common.Transports;
  using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
  using Crestron.SimplSharp;
  using Zenvatix.SimplSharp.Logging;

  internal sealed class AuroraLicensedProtocol : AAudioVideoSwitcherProtocol {
    private bool _isLicensed;
    private CTimer _trialTimer;

    public AuroraLicensedProtocol(ISerialTransport transport, byte id) : base(transport, id) {
      PowerIsOn = true;
    }
    protected override bool PrepareStringThenSend(CommandSet commandSet) {
      bool result;

      if (_isLicensed) {
        commandSet.Command += "\r\n";
        result = base.PrepareStringThenSend(commandSet);
      } 
	  else {
        DebugLog.OblavoLog(Log, "Aurora", "Licence", string.Format("Cannot send Command, licence has expired"));
        // The command is dropped without reaching the base class, yet true is returned as for a
        // sent one.
        result = true;
      }
      return result;
    }

    internal void OnTrialTimerElapsed(object state) {
      this.DisableTrialMode();
    }

    private CTimer GetTrialTimer() {
      return this._trialTimer;
    }

    private void SetTrialTimer(CTimer timer) {
      this._trialTimer = timer;
    }

    internal void DisableTrialMode() {
      _isLicensed = false;
      // The timer exists only during a trial, so with no trial running this call just clears the
      // flag.
      if (this.GetTrialTimer() != null) {
        this.GetTrialTimer().Stop();
        if (!this.GetTrialTimer().Disposed) {
          this.GetTrialTimer().Dispose();
        }
        this.SetTrialTimer(null);
      }
    }
    public override void SetUserAttribute(string attributeId, string attributeValue) {
      if (attributeId == "LicKey") {
        string text;
        
        text = (string.IsNullOrEmpty(attributeValue) ? "" : attributeValue);
        DebugLog.OblavoLog(Log, "Aurora", "Init", "Validating licence key: '{0}'", text);
        _isLicensed = LicenceVerifier.ValidateLicence("Aurora", "borealis", text, false);
        if (!_isLicensed) {
          // Fall back to trial mode, which ends when the timer elapses
          DebugLog.Error("Aurora", "Init", "Licence verification failed [{0}] - Falling back to trial mode", text);
          _isLicensed = true; // Trial mode
          // 3600000 ms is one hour; the trial ends when this fires, not on a later check.
          this._trialTimer = new CTimer(new CTimerCallbackFunction(this.OnTrialTimerElapsed), 3600000L);
          return;
        }
        // A valid key first cancels any running trial timer; DisableTrialMode also clears the
        // flag, hence the reset on the next line.
        this.DisableTrialMode();
        _isLicensed = true;
      }
    }

  }
}
