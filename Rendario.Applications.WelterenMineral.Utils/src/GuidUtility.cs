using System;
using System.Security.Cryptography;
using System.Text;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Name-based (RFC 4122 version 5, SHA-1) Guids: the same name of the same kind always gives
    /// the same Guid, so rows seeded from names get the same Id in every database.
    /// </summary>
    public static class GuidUtility
    {
        /// <summary>
        /// The RFC 4122 URL namespace; each kind of Id gets its own namespace derived from it.
        /// </summary>
        private static readonly Guid RootNamespace = new Guid("6ba7b811-9dad-11d1-80b4-00c04fd430c8");

        public static Guid CreateSolidSolutionGuid(string name) => Create("SolidSolution", name);

        public static Guid CreateSolidSolutionCompositionalRangeGuid(string name) => Create("SolidSolutionCompositionalRange", name);

        public static Guid CreateSolidSolutionCompositionalRangeDefinitionGuid(string name) => Create("SolidSolutionCompositionalRangeDefinition", name);

        public static Guid CreateSolidSolutionSeriesCompositionalRangeDefinitionGuid(string name) => Create("SolidSolutionSeriesCompositionalRangeDefinition", name);

        public static Guid CreateSecondaryListGuid(string name) => Create("SecondaryList", name);

        public static Guid CreateSecondaryListEntryGuid(string name) => Create("SecondaryListEntry", name);

        public static Guid CreateReportGroupingGuid(string name) => Create("ReportGrouping", name);

        public static Guid CreateBseCalibrationGuid(string name) => Create("BseCalibration", name);

        private static Guid Create(string kind, string name)
        {
            return Create(Create(RootNamespace, kind), name);
        }

        /// <summary>
        /// Version 5 Guid of a name within a namespace.
        /// </summary>
        public static Guid Create(Guid namespaceId, string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            var namespaceBytes = namespaceId.ToByteArray();
            SwapByteOrder(namespaceBytes);
            var nameBytes = Encoding.UTF8.GetBytes(name);

            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                sha1.TransformBlock(namespaceBytes, 0, namespaceBytes.Length, null, 0);
                sha1.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = sha1.Hash;
            }

            var newGuid = new byte[16];
            Array.Copy(hash, 0, newGuid, 0, 16);
            newGuid[6] = (byte)((newGuid[6] & 0x0F) | (5 << 4));
            newGuid[8] = (byte)((newGuid[8] & 0x3F) | 0x80);
            SwapByteOrder(newGuid);
            return new Guid(newGuid);
        }

        /// <summary>
        /// Converts between the network byte order of RFC 4122 and the order of Guid.ToByteArray.
        /// </summary>
        private static void SwapByteOrder(byte[] guid)
        {
            Swap(guid, 0, 3);
            Swap(guid, 1, 2);
            Swap(guid, 4, 5);
            Swap(guid, 6, 7);
        }

        private static void Swap(byte[] guid, int left, int right)
        {
            var temp = guid[left];
            guid[left] = guid[right];
            guid[right] = temp;
        }
    }
}
