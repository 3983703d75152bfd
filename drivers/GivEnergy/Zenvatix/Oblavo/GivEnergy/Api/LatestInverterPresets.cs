namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// Reply to inverter/{serial}/presets; the code reads none of it.
    /// </summary>
    public class LatestInverterPresets
    {
    }
}
