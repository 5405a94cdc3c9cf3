// Part of the stand-in for Rendario.Common.Pyramid: tiles are stored as baseline TIFF files (uncompressed, one
// strip) - 8-bit grey (BlackIsZero) for grey tiles, 8-bit RGBA for colour tiles - since Mono's GDI+ cannot
// encode TIFF. Reads the files it writes; any other image file is handed to GDI+.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Rendario.Common.Pyramid
{
    internal static class TiffFile
    {
        private const ushort ImageWidth = 256, ImageLength = 257, BitsPerSample = 258, Compression = 259,
            Photometric = 262, StripOffsets = 273, SamplesPerPixel = 277, RowsPerStrip = 278, StripByteCounts = 279,
            PlanarConfiguration = 284, ExtraSamples = 338;

        public static void Write(string file, Bitmap bitmap)
        {
            var grey = bitmap.PixelFormat == PixelFormat.Format8bppIndexed;
            var source = grey || bitmap.PixelFormat == PixelFormat.Format32bppArgb ? bitmap : TileBitmaps.Convert(bitmap, PixelFormat.Format32bppArgb);
            var samples = grey ? 1 : 4;
            var width = source.Width;
            var height = source.Height;
            var pixels = new byte[width * height * samples];
            var data = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, source.PixelFormat);
            try
            {
                var row = new byte[width * samples];
                for (var y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    if (!grey)
                        for (var x = 0; x < width; x++)
                        {
                            // GDI+ holds BGRA; TIFF holds RGBA.
                            var b = row[x * 4];
                            row[x * 4] = row[x * 4 + 2];
                            row[x * 4 + 2] = b;
                        }
                    Buffer.BlockCopy(row, 0, pixels, y * row.Length, row.Length);
                }
            }
            finally
            {
                source.UnlockBits(data);
                if (!ReferenceEquals(source, bitmap))
                    source.Dispose();
            }

            var entries = new List<uint[]>
            {
                new uint[] { ImageWidth, 4, 1, (uint)width },
                new uint[] { ImageLength, 4, 1, (uint)height },
                new uint[] { BitsPerSample, 3, (uint)samples, 0 },
                new uint[] { Compression, 3, 1, 1 },
                new uint[] { Photometric, 3, 1, grey ? 1u : 2u },
                new uint[] { StripOffsets, 4, 1, 0 },
                new uint[] { SamplesPerPixel, 3, 1, (uint)samples },
                new uint[] { RowsPerStrip, 4, 1, (uint)height },
                new uint[] { StripByteCounts, 4, 1, (uint)pixels.Length },
                new uint[] { PlanarConfiguration, 3, 1, 1 }
            };
            if (!grey)
                entries.Add(new uint[] { ExtraSamples, 3, 1, 2 });

            // Layout: header, directory, the bits-per-sample array (colour only), pixels.
            var directorySize = 2 + entries.Count * 12 + 4;
            var bitsArrayOffset = 8 + directorySize;
            var pixelOffset = bitsArrayOffset + (grey ? 0 : 8);
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)'I');
                writer.Write((byte)'I');
                writer.Write((ushort)42);
                writer.Write(8u);
                writer.Write((ushort)entries.Count);
                foreach (var e in entries)
                {
                    writer.Write((ushort)e[0]);
                    writer.Write((ushort)e[1]);
                    writer.Write(e[2]);
                    uint value = e[3];
                    if (e[0] == StripOffsets) value = (uint)pixelOffset;
                    if (e[0] == BitsPerSample) value = grey ? 8u : (uint)bitsArrayOffset;
                    if (e[1] == 3 && !(e[0] == BitsPerSample && !grey))
                    {
                        writer.Write((ushort)value);
                        writer.Write((ushort)0);
                    }
                    else
                    {
                        writer.Write(value);
                    }
                }
                writer.Write(0u);
                if (!grey)
                    for (var i = 0; i < 4; i++)
                        writer.Write((ushort)8);
                writer.Write(pixels);
            }
        }

        public static Bitmap Read(string file)
        {
            var bytes = File.ReadAllBytes(file);
            if (bytes.Length < 8 || bytes[0] != 'I' || bytes[1] != 'I' || BitConverter.ToUInt16(bytes, 2) != 42)
            {
                using (var stream = new MemoryStream(bytes))
                using (var image = new Bitmap(stream))
                    return TileBitmaps.Convert(image, PixelFormat.Format32bppArgb);
            }
            var tags = new Dictionary<ushort, uint>();
            var directory = (int)BitConverter.ToUInt32(bytes, 4);
            var count = BitConverter.ToUInt16(bytes, directory);
            for (var i = 0; i < count; i++)
            {
                var at = directory + 2 + i * 12;
                var tag = BitConverter.ToUInt16(bytes, at);
                var type = BitConverter.ToUInt16(bytes, at + 2);
                tags[tag] = type == 3 ? BitConverter.ToUInt16(bytes, at + 8) : BitConverter.ToUInt32(bytes, at + 8);
            }
            if (tags.TryGetValue(Compression, out var compression) && compression != 1)
                throw new NotSupportedException("Compressed TIFF tiles are not supported: " + file);
            var width = (int)tags[ImageWidth];
            var height = (int)tags[ImageLength];
            var samples = tags.TryGetValue(SamplesPerPixel, out var spp) ? (int)spp : 1;
            var offset = (int)tags[StripOffsets];
            var grey = samples == 1;
            var bitmap = TileBitmaps.Create(width, height, grey ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            try
            {
                var row = new byte[width * (grey ? 1 : 4)];
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var p = offset + (y * width + x) * samples;
                        if (grey)
                        {
                            row[x] = bytes[p];
                        }
                        else
                        {
                            row[x * 4] = bytes[p + 2];
                            row[x * 4 + 1] = bytes[p + 1];
                            row[x * 4 + 2] = bytes[p];
                            row[x * 4 + 3] = samples > 3 ? bytes[p + 3] : (byte)255;
                        }
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}
