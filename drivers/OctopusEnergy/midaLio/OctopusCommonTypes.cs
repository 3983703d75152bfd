/*
 * Defines the Newtonsoft.Json shapes for the account response: an account holds properties, each
 * property holds electricity and gas meter points, and each point holds its meters and tariff
 * agreements. JSON fields without a mapped property are ignored under Newtonsoft's default
 * settings.
 */
using Newtonsoft.Json;

namespace midaLio
{
    /// <summary>
    /// ValidFrom and ValidTo stay as strings; CreateMeters turns them into dates with
    /// OctoCommon.ApiStringToDateTime.
    /// </summary>
    sealed class Agreement
    {
        [JsonProperty("tariff_code")]
        public string TariffCode { get; set; }
        [JsonProperty("valid_from")]
        public string ValidFrom { get; set; }
        [JsonProperty("valid_to")]
        public string ValidTo { get; set; }
    }

    /// <summary>
    /// The shared base type lets CreateMeters hold both kinds of point in one array and tell them
    /// apart with an is test.
    /// </summary>
    class MeterPoint
    {
        [JsonProperty("meters")]
        public Meter[] Meters { get; set; }
        [JsonProperty("agreements")]
        public Agreement[] Agreements { get; set; }
    }

    sealed class ElectricityMeterPoint : MeterPoint
    {
        [JsonProperty("mpan")]
        public string Mpan { get; set; }
        [JsonProperty("consumption_standard")]
        public int ConsumptionStandard { get; set; }

    }
    sealed class GasMeterPoint : MeterPoint
    {
        [JsonProperty("mprn")]
        public string Mprn { get; set; }
    }

    sealed class Meter
    {
        [JsonProperty("serial_number")]
        public string SerialNumber { get; set; }
    }

    sealed class Property
    {
        [JsonProperty("electricity_meter_points")]
        public ElectricityMeterPoint[] ElectricityMeterPoints { get; set; }

        [JsonProperty("gas_meter_points")]
        public GasMeterPoint[] GasMeterPoints { get; set; }
    }

    /// <summary>
    /// Root object of the /v1/accounts response; CreateMeters reads only the first entry of
    /// Properties.
    /// </summary>
    sealed class AccountResponse
    {
        [JsonProperty("number")]
        public string Number { get; set; }
        [JsonProperty("properties")]
        public Property[] Properties { get; set; }
       
    }


}
