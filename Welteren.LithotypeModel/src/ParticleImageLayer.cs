/*
 * Stores one image per particle and layer key in the ParticleImageLayer table, keyed on
 * (ParticleId, LayerKey). The grid is kept as bytes: a protobuf message holding width, height and
 * a flattened float array, gzip-compressed. Intensities decodes those bytes on first read and
 * caches the result, and setting it re-encodes at once so the bytes and the cache stay in step.
 * The mineral, element and textural subclasses share the table and differ only in what LayerKey
 * means to them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralId;
using ProtoBuf;
using Rendario.Applications.WelterenMineral.Utils;

namespace Welteren.LithotypeModel
{
    [Table("ParticleImageLayer")]
    public class ParticleImageLayer
    {

        [Key, Column(Order = 1)]
        public virtual Guid ParticleId { get; protected set; }
        [Key, Column(Order = 2)]
        public virtual string LayerKey { get; protected set; }

        [NotMapped]
        private float[,] _intensities;
        [NotMapped]
        public virtual float[,] Intensities
        {
            // Decodes on first access only; later reads return the cached array, even if
            // CompressedImageData was replaced afterwards.
            get { return _intensities ?? (_intensities = DecodeImage(this.CompressedImageData)); }
            // Caches the new array and stores its encoded bytes in one step.
            private set { CompressedImageData = EncodeImage(_intensities = value); }
        }

        [Required]
        public virtual byte[] CompressedImageData { get; protected set; }

        //EF
        protected ParticleImageLayer()
        {
            
        }

        public ParticleImageLayer(Guid particleId, string layerKey, float[,] intensities)
        {
            ParticleId = particleId;
            LayerKey = layerKey;
            Intensities = intensities;
        }


        [ProtoContract]
        private class CompressedImageDataContract
        {
            [ProtoMember(1)]
            public int Width { get; set; }

            [ProtoMember(2)]
            public int Height { get; set; }

            [ProtoMember(3)]
            public float[] Intensities { get; set; }
        }

        public static byte[] EncodeImage(float[,] intensities)
        {
            // Width is dimension 0 and Height is dimension 1, so the array is indexed [x, y].
            var model = new CompressedImageDataContract
            {
                Width = intensities.GetLength(0),
                Height = intensities.GetLength(1),
                Intensities = new float[intensities.LongLength]
            };

            for (var y = 0; y < model.Height; y++)
            {
                for (var x = 0; x < model.Width; x++)
                {
                    // Row-major flattening: in a 3-wide, 2-high grid, [2,1] lands at 2 + 3 × 1 =
                    // 5.
                    model.Intensities[x + model.Width * y] = intensities[x, y];
                }
            }

            using (var outMemoryStream = new MemoryStream())
            {
                // The gzip stream is closed at the end of this using statement, which writes its
                // final block before ToArray reads the buffer; reading inside the block would
                // return incomplete data.
                using (var gzipStream = new GZipStream(outMemoryStream, CompressionLevel.Fastest))
                    Serializer.Serialize(gzipStream, model);

                return outMemoryStream.ToArray();
            }
        }

        public static float[,] DecodeImage(byte[] compressedData)
        {
            using (var memoryStream = new MemoryStream(compressedData))
            {
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    var model = Serializer.Deserialize<CompressedImageDataContract>(gzipStream);
                    // Rebuilds the grid with the same [x, y] layout and indexing as EncodeImage,
                    // so a round trip restores the original array.
                    var intensities = new float[model.Width, model.Height];

                    for (var y = 0; y < model.Height; y++)
                    {
                        for (var x = 0; x < model.Width; x++)
                        {
                            intensities[x, y] = model.Intensities[x + model.Width * y];
                        }
                    }
                    return intensities;
                }
            }
        }
  
    }

    [Table("ParticleImageLayer")]
    public class ParticleMineralImageLayer : ParticleImageLayer
    {
        [Required]
        public virtual Guid MineralId { get; protected set; }

        public virtual Mineral Mineral { get; protected set; }

        public virtual double SumOfIntensities { get; protected set; }

        //EF
        protected ParticleMineralImageLayer()
        {
            
        }
        public ParticleMineralImageLayer(Guid particleId, Mineral mineral, float[,] intensities)
            : base(particleId, mineral.Id.ToString(), intensities)
        {
            MineralId = mineral.Id;
            Mineral = mineral;
            // Computed once from the raw intensities and stored, so Particle can total mineral
            // layers without decoding images.
            SumOfIntensities = intensities.AsEnumerable().Sum();
        }
    }

    [Table("ParticleImageLayer")]
    public class ParticlElementImageLayer : ParticleImageLayer
    {
        [NotMapped]
        public virtual string Element { get { return LayerKey; } }

        //EF
        protected ParticlElementImageLayer()
        { }
        public ParticlElementImageLayer(Guid particleId, string element, float[,] intensities)
            : base(particleId, element, intensities)
        {
        }
    }

    [Table("ParticleImageLayer")]
    public class ParticlTexturalImageLayer : ParticleImageLayer
    {
        [NotMapped]
        public virtual string TexturalProperty { get { return LayerKey; } }

        //EF
        protected ParticlTexturalImageLayer()
        { }
        public ParticlTexturalImageLayer(Guid particleId, string texturalProperty, float[,] intensities)
            : base(particleId, texturalProperty, intensities)
        {
        }
    }
}
