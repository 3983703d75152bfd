/*
 * Holds the device and network fields of a box status response as plain settable properties, in
 * one part of a partial class that Newtonsoft.Json fills in. No attributes rename them, so each
 * JSON key binds to the property of the same name, and Newtonsoft's default matching also accepts
 * keys that differ only in case.
 */
using Newtonsoft.Json;

namespace Zenvatix.Oblavo.SkyQ.Http
{
    /// <summary>
    /// Class for deserialising SkyQ device API responses
    /// </summary>
    public partial class SkyApiResponse
    {
        #region Properties

        public string ASVersion { get; set; }
        public bool DRMActivationStatus { get; set; }
        public string IPAddress { get; set; }
        public string MACAddress { get; set; }
        public string airplayID { get; set; }
        public string BtId { get; set; }
        public string deviceID { get; set; }
        public string estVersion { get; set; }
        public bool gateway { get; set; }
        public string gatewayIPAddress { get; set; }
        public string hardwareName { get; set; }
        public string householdToken { get; set; }
        public string manufacturer { get; set; }
        public bool meshEnabled { get; set; }
        public string modelNumber { get; set; }
        /// <summary>
        /// Typed as a number, so a value such as 1.5 binds, but a dotted version string cannot be
        /// converted.
        /// </summary>
        public double networkVersion { get; set; }
        /// <summary>
        /// Kept as text along with the limit, so no numeric parsing is applied.
        /// </summary>
        public string purchasebalance { get; set; }
        public string purchaselimit { get; set; }
        public string receiverID { get; set; }
        public string serialNumber { get; set; }
        public int systemUptime { get; set; }
        public bool uhdCapable { get; set; }
        public string versionNumber { get; set; }
        public string viewingCardNumber { get; set; }
        public string wakeReason { get; set; }

        #endregion // Properties
    }
}
