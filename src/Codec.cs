namespace Brivaza
{
    /// <summary>A monitor: its id, bounds, whether it is the primary one, and its name.</summary>
    sealed class ScreenInfo
    {
        /// <summary>
        /// Bounds in pixels: X and Y give the top-left corner, W and H the width and height.
        /// </summary>
        public int Id, X, Y, W, H;
        public bool Primary;
        public string Name;
    }

    /// <summary>An encoded rectangle of the screen: its bounds, the encoded bytes and the codec used.</summary>
    sealed class EncodedRect
    {
        public int X, Y, W, H;
        public byte[] Data;
        /// <summary>
        /// Tells which codec produced Data, so the receiver can decode it.
        /// </summary>
        public byte Codec;
    }
}
