/*
 * Holds one channel's four alarm thresholds, which G800Gauge fills from and sends to the gauge.
 */
namespace G808BT3Sys
{
    public class AlarmsStruct
    {
        public int Reset { get; set; }
        public int Warning { get; set; }
        public int Overflow { get; set; }
        public int Temperature { get; set; }

        
        public AlarmsStruct()
        {

        }
    }
}
