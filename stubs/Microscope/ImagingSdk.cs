// Stands in for the imaging SDK's raw image type (Rendario.Imaging.RawImage): an image held in memory with its
// descriptor and pixel buffer, as the simulated cameras deliver it.
using System;
using System.Drawing;

namespace Rendario.Imaging
{
    public sealed class RawImage : IDisposable
    {
        public enum Encoding { UNSIGNED, SIGNED, FLOAT }

        public enum Access { READ, WRITE, ReleasableRead }

        public sealed class DescriptorData
        {
            public DescriptorData(int width, int height, int bits, Encoding encoding)
            {
                Width = width; Height = height; Bits = bits; Encoding = encoding;
            }

            public int Width { get; }
            public int Height { get; }
            public int Bits { get; }
            public Encoding Encoding { get; }
            public Size Size => new Size(Width, Height);
            public int StrideY => Width * ((Bits + 7) / 8);
        }

        public sealed class ImageUpdateEventArgs : EventArgs
        {
            public ImageUpdateEventArgs(RawImage image) { Image = image; }
            public RawImage Image { get; }
        }

        public RawImage(DescriptorData descriptor, Access access)
        {
            Descriptor = descriptor;
            Data = new byte[descriptor.StrideY * descriptor.Height];
        }

        public RawImage(Size size, Encoding encoding, int bits, Access access)
            : this(new DescriptorData(size.Width, size.Height, bits, encoding), access)
        {
        }

        public DescriptorData Descriptor { get; }

        /// <summary>The pixel rows, StrideY bytes each.</summary>
        public byte[] Data { get; }

        public ushort GetPixel16(int x, int y) => BitConverter.ToUInt16(Data, y * Descriptor.StrideY + 2 * x);

        public void SetPixel16(int x, int y, ushort value)
        {
            var bytes = BitConverter.GetBytes(value);
            Data[y * Descriptor.StrideY + 2 * x] = bytes[0];
            Data[y * Descriptor.StrideY + 2 * x + 1] = bytes[1];
        }

        /// <summary>The pixel value at (x, y): 8 and 16 bit unsigned, 32 bit float.</summary>
        public double GetValue(int x, int y)
        {
            switch (Descriptor.Bits)
            {
                case 8: return Data[y * Descriptor.StrideY + x];
                case 32: return BitConverter.ToSingle(Data, y * Descriptor.StrideY + 4 * x);
                default: return GetPixel16(x, y);
            }
        }

        public void SetValue(int x, int y, double value)
        {
            switch (Descriptor.Bits)
            {
                case 8: Data[y * Descriptor.StrideY + x] = (byte)Math.Max(0, Math.Min(255, Math.Round(value))); break;
                case 32: Buffer.BlockCopy(BitConverter.GetBytes((float)value), 0, Data, y * Descriptor.StrideY + 4 * x, 4); break;
                default: SetPixel16(x, y, (ushort)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(value)))); break;
            }
        }

        public RawImage Clone(Access access) => Clone();

        public RawImage Clone()
        {
            var copy = new RawImage(Descriptor, Access.WRITE);
            Buffer.BlockCopy(Data, 0, copy.Data, 0, Data.Length);
            return copy;
        }

        /// <summary>Takes over an image the server delivered; the simulated server delivers RawImage itself.</summary>
        public static RawImage FromIRawImage2(object serverImage, bool release = true) => (RawImage)serverImage;

        public void Dispose() { }
    }
}
