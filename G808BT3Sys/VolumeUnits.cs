/*
 * Volume unit codes numbered 0 through 7, with custom last.
 */
namespace G808BT3Sys
{
    public enum VolumeUnits
    {
        bbls = 0,
        us_gal = 1,
        m3 = 2,
        liters = 3,
        us_pints = 4,
        gal = 5,
        pints = 6,
        custom = 7
    }

}
