// Stand-in for ISerialMP's ByteBuffer: a little-endian byte list with a read cursor and base64 in place.
using System.Text;

namespace ISerialMP;

public class ByteBuffer : List<byte>
{
    private int cursor;

    public ByteBuffer() { }
    public ByteBuffer(byte[] data) : base(data) { }
    public ByteBuffer(string text) : base(Encoding.ASCII.GetBytes(text)) { }

    private byte[] take(int n)
    {
        byte[] bytes = GetRange(cursor, n).ToArray();
        cursor += n;
        return bytes;
    }

    public float GetFloat(int index) => BitConverter.ToSingle(GetRange(index, 4).ToArray());
    public int GetInt32(int index) => BitConverter.ToInt32(GetRange(index, 4).ToArray());

    public byte GetUInt8() => take(1)[0];
    public ushort GetUInt16() => BitConverter.ToUInt16(take(2));
    public short GetInt16() => BitConverter.ToInt16(take(2));
    public int GetInt32() => BitConverter.ToInt32(take(4));
    public uint GetUInt32() => BitConverter.ToUInt32(take(4));
    public float GetFloat() => BitConverter.ToSingle(take(4));
    public string GetString(int n) => Encoding.ASCII.GetString(take(n));

    public void AddUInt16(ushort value) => AddRange(BitConverter.GetBytes(value));
    public void AddInt16(short value) => AddRange(BitConverter.GetBytes(value));
    public void AddUInt32(uint value) => AddRange(BitConverter.GetBytes(value));
    public void AddInt32(int value) => AddRange(BitConverter.GetBytes(value));
    public void AddFloat(float value) => AddRange(BitConverter.GetBytes(value));
    public void AddString(string text) => AddRange(Encoding.ASCII.GetBytes(text));
    public void AddByteBuffer(ByteBuffer buffer) => AddRange(buffer);

    /// <summary>
    /// Replaces the content with its base64 text.
    /// </summary>
    public void ToBase64()
    {
        string text = Convert.ToBase64String(ToArray());
        Clear();
        AddString(text);
        cursor = 0;
    }

    /// <summary>
    /// Replaces base64 text with the bytes it encodes; bad text leaves the content as it was.
    /// </summary>
    public bool FromB64()
    {
        try
        {
            byte[] bytes = Convert.FromBase64String(ToString());
            Clear();
            AddRange(bytes);
            cursor = 0;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public override string ToString() => Encoding.ASCII.GetString(ToArray());
}
