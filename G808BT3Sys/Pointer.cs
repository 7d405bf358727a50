/*
 * Wraps a value type in a mutable reference object, readable implicitly as the wrapped value.
 */
namespace G808BT3Sys
{
    public class Pointer<T> where T : struct
    {
        public T Value { get; set; }

        public Pointer() { }

        public Pointer(T value)
        {
            Value = value;
        }

        public static implicit operator T(Pointer<T> obj)
        {
            return obj.Value;
        }
    }
}
