/*
 * Declares a gauge contract: its serial port, a connection-closed event and a settable save key.
 */
using ISerialMP;
using G808BT3Sys;

namespace G808BT3
{
    public interface IGauge
    {
        public event EventHandler ConnectionClosed;
        public ISerial Port { get; }

        public Pointer<int> SaveKey { get; set; }

    }
}
