using System;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public static class GuidExtensions
    {
        /// <summary>
        /// The GUID's bytes as 32 lowercase hex digits, in the byte order AsHexSqlReady uses
        /// (without its X'' quoting), e.g. for file names.
        /// </summary>
        public static string AsHexString(this Guid guid)
        {
            return string.Concat(guid.ToByteArray().Select(b => b.ToString("x2")));
        }
    }
}
