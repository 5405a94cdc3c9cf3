// Stands in for the imaging SDK's raw image type (Rendario.Imaging.RawImage): an image held in memory with its
// descriptor and pixel buffer, as the simulated cameras deliver it.
using System;
using System.Drawing;

namespace Rendario.Imaging
{
    public sealed class RawImage : IDisposable
    {
        public enum Encoding { UNSIGNED, SIGNED, FLOAT, Unsigned = UNSIGNED, Signed = SIGNED, Float = FLOAT }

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

        /// <summary>Raised when the pixels of a live image were updated.</summary>
        public event EventHandler<ImageUpdateEventArgs> ImageUpdate;

        public void RaiseImageUpdate() => ImageUpdate?.Invoke(this, new ImageUpdateEventArgs(this));

        /// <summary>Pinned access to the pixel memory.</summary>
        public sealed class Accessor<T> : IDisposable where T : struct
        {
            private readonly RawImage image;
            private System.Runtime.InteropServices.GCHandle handle;

            internal Accessor(RawImage image)
            {
                this.image = image;
                handle = System.Runtime.InteropServices.GCHandle.Alloc(image.Data, System.Runtime.InteropServices.GCHandleType.Pinned);
            }

            /// <summary>Address of the pixel row y.</summary>
            public IntPtr Ptr(int y) => handle.AddrOfPinnedObject() + y * image.Descriptor.StrideY;

            /// <summary>Tells listeners that the pixels changed.</summary>
            public void Invalidate() => image.RaiseImageUpdate();

            public void Dispose()
            {
                if (handle.IsAllocated) handle.Free();
            }
        }

        public Accessor<T> GetReadAccess<T>() where T : struct => new Accessor<T>(this);

        public Accessor<T> GetWriteAccess<T>() where T : struct => new Accessor<T>(this);

        /// <summary>A 16-bit copy of a 32-bit unsigned image; values above 65535 saturate.</summary>
        public RawImage ConvertUnsignedIntToUnsignedShort()
        {
            var result = new RawImage(new DescriptorData(Descriptor.Width, Descriptor.Height, 16, Encoding.UNSIGNED), Access.WRITE);
            for (var y = 0; y < Descriptor.Height; y++)
                for (var x = 0; x < Descriptor.Width; x++)
                {
                    var value = Descriptor.Bits == 32 ? BitConverter.ToUInt32(Data, y * Descriptor.StrideY + 4 * x) : GetValue(x, y);
                    result.SetPixel16(x, y, (ushort)Math.Min(ushort.MaxValue, value));
                }
            return result;
        }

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
        public static RawImage FromIRawImage2(RawImage serverImage, bool release = true) => serverImage;

        public void Dispose() { }
    }
}

namespace Rendario.Imaging.IO
{
    using System.IO;

    /// <summary>Writes raw images to files: a small header (width, height, bits, encoding) and the pixel rows.</summary>
    public static class ImageFileWriter
    {
        public static void Save(string fileName, RawImage image)
        {
            using (var stream = File.Create(fileName))
                Write(stream, image);
        }

        /// <summary>Writes one image to the stream (several make a stack).</summary>
        public static void Write(Stream stream, RawImage image)
        {
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(image.Descriptor.Width);
                writer.Write(image.Descriptor.Height);
                writer.Write(image.Descriptor.Bits);
                writer.Write((int)image.Descriptor.Encoding);
                writer.Write(image.Data);
            }
        }
    }

    public static class ImageFileReader
    {
        public static RawImage Load(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                var width = reader.ReadInt32();
                var height = reader.ReadInt32();
                var bits = reader.ReadInt32();
                var encoding = (RawImage.Encoding)reader.ReadInt32();
                var image = new RawImage(new RawImage.DescriptorData(width, height, bits, encoding), RawImage.Access.WRITE);
                var data = reader.ReadBytes(image.Data.Length);
                Buffer.BlockCopy(data, 0, image.Data, 0, data.Length);
                return image;
            }
        }
    }
}
