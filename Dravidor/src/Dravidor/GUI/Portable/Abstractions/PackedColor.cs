namespace Dravidor.GUI.Portable.Abstractions
{
    /// <summary>A colour as one number: alpha in the top byte, then red, green and blue.</summary>
    public readonly struct PackedColor
    {
        readonly uint _value;

        public PackedColor(byte a, byte r, byte g, byte b)
        {
            _value = (uint)a << 24 | (uint)r << 16 | (uint)g << 8 | b;
        }

        public uint ToUInt32() => _value;
    }
}
