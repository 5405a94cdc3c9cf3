namespace Rendario.Applications.WelterenMineral.BasicTypes.Hardware
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Converts names reported by the hardware into the names shown to users.
    /// </summary>
    public class DeviceNameMangler
    {
        // We display all names as on product data sheet marketing, but
        // often the metadata for the electron gun driver (or the SEM API) identifies them
        // differently
        private static readonly Dictionary<string, string> SemNameChanges =
            new Dictionary<string, string>
                                         {
                                             { "Quanta", "Quanta FEG" },
                                             { "Quattro", "Quattro" },
                                             { "Mobile", "Mobile" },
                                             { "Prisma", "Prisma E" },
                                             { "Apreo 2", "Apreo 2" }
                                         };

        /// <summary>
        /// Returns the first entry whose key starts the given name, ignoring case; names that match
        /// none, and null or empty names, come back unchanged.
        /// </summary>
        public static string GetSemName(string originalSemName)
        {
            if (string.IsNullOrEmpty(originalSemName))
            {
                return originalSemName;
            }

            // Dictionary enumeration order decides which key wins if more than one prefix matches.
            foreach (var rename in SemNameChanges)
            {                
                if (originalSemName.StartsWith(rename.Key, StringComparison.InvariantCultureIgnoreCase))
                {
                    return rename.Value;
                }                
            }

            return originalSemName;
        }

        // We display all names as on product data sheet for marketing,
        // but older software revs (and certification I think) still expect the "X-Flash XXXX" name
        // format.
        private static readonly Dictionary<string, string> EdsDetectorMapping = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "XFlash 5005", "XFlash 5030" },
            { "XFlash 5010", "XFlash 5030" },
            { "XFlash 5030", "XFlash 5030" },
            { "XFlash 5040", "XFlash 5030" },
            { "XFlash 5060", "XFlash 5030" },
            { "XFlash 5100", "XFlash 5030" },
            { "XFlash 6|10", "XFlash 6 Series" },
            { "XFlash 6|30", "XFlash 6 Series" },
            { "XFlash 6|60", "XFlash 6 Series" },
            { "XFlash 6|100", "XFlash 6 Series" },
        };

        /// <summary>
        /// Needs an exact match, ignoring case; for example "xflash 5010" becomes "XFlash 5030" and
        /// unknown names come back unchanged.
        /// </summary>
        public static string GetXrayDetectorName(string originalXrayDetectorName)
        {
            if (string.IsNullOrEmpty(originalXrayDetectorName))
            {
                return originalXrayDetectorName;
            }

            if (EdsDetectorMapping.TryGetValue(originalXrayDetectorName, out string xrayDetectorName))
            {
                return xrayDetectorName;
            }

            return originalXrayDetectorName;
        }
    }
}
