/*
 * Holds one tank's reset, warning, overflow and temperature values, each paired with a boolean
 * mode flag.
 */
namespace G808BT3Sys
{
    public class TankStruct
    {
        public int Reset { get; set; }
        public bool ResetMode { get; set; }
        public int Warning { get; set; }
        public bool WarningMode { get; set; }
        public int Overflow { get; set; }
        public bool OverflowMode { get; set; }
        public int Temperature { get; set; }

        public bool TemperatureMode { get; set; }
        public TankStruct()
        {

        }
    }
}
