/*
 * Holds the standby, platform and hardware fields of the device's system information reply, which
 * SkyApiClient fills with JsonConvert. Each property starts with a default, so a key absent from
 * the JSON leaves an empty string, false, zero or an empty list rather than null. Of these fields,
 * SkyQProtocol reads only activeStandby.
 */
namespace Zenvatix.Oblavo.SkyQ.Http
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    public sealed partial class SkyApiResponse
    {
        /// <summary>
        /// True means the box is in standby; UpdateDeviceStatus sets PowerIsOn to the inverse, so
        /// true reports power off and false reports power on.
        /// </summary>
        [JsonProperty("activeStandby")]
        public bool activeStandby { get; set; } = false;

        [JsonProperty("countryCode")]
        public string countryCode { get; set; } = "";

        /// <summary>
        /// Entries are typed as object, so each one keeps whatever shape Json.NET builds for it
        /// rather than a fixed class.
        /// </summary>
        [JsonProperty("errorCodeList")]
        public List<object> errorCodeList { get; set; } = new List<object>();

        [JsonProperty("hardwareModelVersionNo")]
        public string hardwareModelVersionNo { get; set; } = "";

        [JsonProperty("platformBuildDate")]
        public string platformBuildDate { get; set; } = "";

        [JsonProperty("platformVersionNo")]
        public string platformVersionNo { get; set; } = "";

        /// <summary>
        /// Kept as a raw number and not checked anywhere here.
        /// </summary>
        [JsonProperty("rcuType")]
        public long rcuType { get; set; } = 0;

        [JsonProperty("receiverType")]
        public string receiverType { get; set; } = "";

        [JsonProperty("recoveryMode")]
        public bool recoveryMode { get; set; } = false;

        [JsonProperty("softwareVersion")]
        public string softwareVersion { get; set; } = "";

        [JsonProperty("stbPkgVersionNo")]
        public string stbPkgVersionNo { get; set; } = "";

        /// <summary>
        /// Stays 0 when the key is missing, which cannot be told apart from a real value of 0.
        /// </summary>
        [JsonProperty("systemTimeInUTC")]
        public long systemTimeInUTC { get; set; } = 0;

        [JsonProperty("upgradedProductModel")]
        public string upgradedProductModel { get; set; } = "";

        [JsonProperty("visionHardwareModelVersionNo")]
        public string visionHardwareModelVersionNo { get; set; } = "";

        [JsonProperty("visionModelManufacturer")]
        public string visionModelManufacturer { get; set; } = "";

        [JsonProperty("visionModelName")]
        public string visionModelName { get; set; } = "";

        [JsonProperty("visionPlatformBuildDate")]
        public string visionPlatformBuildDate { get; set; } = "";

        [JsonProperty("visionPlatformVersionNo")]
        public string visionPlatformVersionNo { get; set; } = "";

        [JsonProperty("visionSoftwareVersion")]
        public string visionSoftwareVersion { get; set; } = "";

        [JsonProperty("visionUpdateImageVersion")]
        public string visionUpdateImageVersion { get; set; } = "";

        [JsonProperty("waipSupport")]
        public bool waipSupport { get; set; } = false;
    }
}
