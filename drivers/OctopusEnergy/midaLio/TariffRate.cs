namespace midaLio
{
    /// <summary>
    /// One unit rate in pence; a null valid_to means the rate is still current.
    /// </summary>
    internal sealed class TariffRate
    {
        public string valid_from { get; set; }
        public string valid_to { get; set; }
        public double value_inc_vat { get; set; }
    }
}
