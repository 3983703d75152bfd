namespace Zenvatix.Oblavo.GivEnergy.Api
{
    /// <summary>
    /// One preset parameter (see ParametersClass); the code reads none of it.
    /// </summary>
    public class ChargePower
    {
    }
}
