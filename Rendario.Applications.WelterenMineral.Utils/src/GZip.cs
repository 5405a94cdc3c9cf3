/*
 * Turns any object into a gzip-compressed byte array through BinaryFormatter, and back again.
 * Unzip only reverses Zip when it is given Zip's output and the same T; any other type makes the
 * final cast throw.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    ///     Serialization and deserialization of objects form/to byte arrays using formatters
    /// </summary>
    public static class GZip
    {
        public static byte[] Zip<T>(this T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionLevel.Optimal))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(gzip, obj);
                }

                // The gzip stream is disposed before ToArray so its compressed tail reaches ms.
                // ToArray still works even though disposing gzip also closed ms.
                return ms.ToArray();
            }
        }

        public static T Unzip<T>(this byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    return (T)bf.Deserialize(gzip);
                }
            }
        }
    }
}
