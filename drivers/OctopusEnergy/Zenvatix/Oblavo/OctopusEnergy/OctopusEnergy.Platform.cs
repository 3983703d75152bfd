using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Zenvatix.Oblavo.OctopusMeter;
using midaLio;

namespace Zenvatix.Oblavo.OctopusEnergy
{
    public partial class OctopusEnergy
    {
        /// <summary>
        /// The configuration pages come with the resources; each page is handed to ApplyConfiguration.
        /// </summary>
        public OctopusEnergy(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(resources.ControllerId)
        {
            logger = resources.Logger;
            componentLogger = logger;
            uiDirectory = resources.UiDirectory;
            ManagedDevices = new Dictionary<string, PlatformManagedDevice>();
            SetMeters(new Dictionary<string, MeterSubDevice>());
            SetConfigController(new DataDrivenConfigurationController(resources.Configuration, ApplyConfiguration));
        }

        internal void OnDebugLog(string logKey, string function, string format, params object[] args)
        {
            LogHelper.LogDebug(logger.Log, ControllerId, logKey, function, format, args);
        }

        internal void OnErrorLog(string logKey, string function, string format, params object[] args)
        {
            LogHelper.LogError(logger.Log, ControllerId, logKey, function, format, args);
        }

        internal void OnWarningLog(string logKey, string function, string format, params object[] args)
        {
            LogHelper.LogWarning(logger.Log, ControllerId, logKey, function, format, args);
        }

        /// <summary>
        /// There is no trial: until a key verifies, every request is skipped.
        /// </summary>
        private void ValidateLicense(string key)
        {
            _licensed = LicenceVerifier.VerifyLicence("OctopusEnergy", "LICENCE_SALT_PLACEHOLDER", key);
        }

        /// <summary>
        /// Every field of the page needs a value; ConfigurationApply checks what the values mean.
        /// </summary>
        private ConfigurationItemErrors ConfigurationValidation(IDictionary<string, DriverEntityValue?> values)
        {
            Dictionary<string, string> errors = new Dictionary<string, string>();
            foreach (var key in values.Keys)
            {
                DriverEntityValue? value;
                if (!TryGetConfigurationValue(values, key, out value))
                {
                    errors[key] = "A value is required.";
                }
            }
            return errors.Count == 0 ? null : new ConfigurationItemErrors(errors, null);
        }

        /// <summary>
        /// The mirror of RemoveDevice: the meter is keyed by its serial in Meters and ManagedDevices.
        /// </summary>
        private void CreateNewDevice(MeterSubDevice sub)
        {
            Meters[sub.ControllerId] = sub;

            Dictionary<string, PlatformManagedDevice> values = new Dictionary<string, PlatformManagedDevice>(ManagedDevices);
            values[sub.ControllerId] = new PlatformManagedDevice(sub.ControllerId);
            ManagedDevices = values;

            NotifyPropertyChanged("platform:managedDevices", DriverEntityValueUpdate.CreateAddition(sub.ControllerId, values[sub.ControllerId]));
            UpdateSubControllers(new[] { sub }, null);

            // The object initializer has set Mpan by now, so the meter's details go out complete.
            sub.NotifyMeterProperties();
        }
    }
}
