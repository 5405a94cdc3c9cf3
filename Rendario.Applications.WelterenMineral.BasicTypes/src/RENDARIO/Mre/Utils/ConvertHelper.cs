/*
 * Packs a sequence of longs into a byte array, eight bytes per value in BitConverter's native byte
 * order, one after another; three values give 24 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Mre.Utils
{
    public static class ConvertHelper
    {
        public static byte[] GetByteArrayFromIntArray(IEnumerable<long> intArray)
        {
            var data = new byte[intArray.Count() * 8];

            intArray.ForEachWithIndex((n, index) => Array.Copy(BitConverter.GetBytes(n), 0, data, index * 8, 8));
            return data;
        }
    }
}
