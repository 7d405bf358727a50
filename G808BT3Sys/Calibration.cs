/*
 * Holds a calibration table: a header with units, decimal point, offsets, length, level mode,
 * maximum volume and label, plus a list of points that pair display text with a float value.
 */
using System.Collections.Generic;

namespace G808BT3Sys
{
    public class Calibration
    {
        public CHeader Header { get; set; }
        public List<Point> Points { get; set; }

        /// <summary>
        /// Starts with an empty point list and a default header, so neither property is null after
        /// construction.
        /// </summary>
        public Calibration()
        {
            Points = [];
            Header = new CHeader();
        }

        public class CHeader
        {
            public VolumeUnits units { get; set; }
            public ushort decPoint { get; set; }
            public ushort length { get; set; }
            public ushort barOffset { get; set; }
            public ushort tableOffset { get; set; }
            public LevelMode levelMode { get; set; }
            public float maxVolume { get; set; }
            public string label { get; set; } = "";

            public CHeader()
            {
            }
        }

        public struct Point
        {
            public string Display { get; set; }
            public float Value { get; set; }
        }
    }
}
