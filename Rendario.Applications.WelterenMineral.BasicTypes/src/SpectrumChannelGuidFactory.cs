/*
 * Builds identifiers from content. An MD5 hash of a spectrum's channel counts becomes a Guid, and
 * a mineral's components become a comma-joined chemistry string.
 */
using System;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using Rendario.Mre.Utils;
using JetBrains.Annotations;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    [UsedImplicitly]
    public class SpectrumChannelGuidFactory
    {
        public static Guid CreateGuidFromContents(ISpectrum o)
        {
            // Null, missing or empty channel counts all map to Guid.Empty.
            if ((o == null) || o.ChannelCounts == null || o.ChannelCounts.Count == 0)
            {
                return Guid.Empty;
            }

            using (var md5Hash = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5Hash.ComputeHash(ConvertHelper.GetByteArrayFromIntArray(o.ChannelCounts));
                System.Diagnostics.Trace.Assert(hash.Length == 16);
                // MD5 yields 16 bytes, exactly what the Guid constructor takes, so equal channel
                // counts always give the same Guid.
                return new Guid(hash);
            }
        }

        public static string CreateGuidChemistry(Mineral mineral)
        {
            // Components are sorted by atomic number, so O 80 and Si 20 give "O80,Si20".
            return string.Join(",", mineral.ListComponents.OrderBy(c => QSPeriodicTable.GetElement(c.ElementSymbol).AtomicNumber).Select(c => string.Format("{0}{1}", c.ElementSymbol, c.Percentage.Value)));
        }
    }
}
