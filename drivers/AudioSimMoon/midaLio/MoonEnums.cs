/*
 * Identifiers for the fields and codes in device status replies.
 */
namespace midaLio
{
    enum StatusField
    {
        Power = 0,
        Mute = 1,
        Volume = 2,
        Input = 3
    }

    enum MoonResponseCode
    {
        Response = 0xA3
    }
}
