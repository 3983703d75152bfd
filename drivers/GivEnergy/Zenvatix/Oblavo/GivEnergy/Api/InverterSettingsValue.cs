namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// Reply to inverter/{serial}/settings/{id}/read; the code reads none of it.
    /// </summary>
    public class InverterSettingsValue
    {
    }
}
