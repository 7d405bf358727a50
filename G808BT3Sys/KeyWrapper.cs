/*
 * Wraps a 16-bit key and shows it as four uppercase hex digits.
 */
namespace G808BT3Sys
{
    public class KeyWrapper
    {
        public ushort Key { get; set; }
        public string KeyString => Key.ToString("X4");

        public KeyWrapper()
        {
            
        }
    }
}
