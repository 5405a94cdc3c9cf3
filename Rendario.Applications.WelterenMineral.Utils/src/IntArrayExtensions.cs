/*
 * Widens int sequences to long arrays, then sums or adds long arrays through pointer loops.
 * FastSum and ElementWiseAdd first take the length remainder one element at a time, then the rest
 * in unrolled blocks of fixed size. Because of that order, what is left for the block loop is
 * always a whole number of blocks. AsLongArray can turn int data into the long arrays the other
 * two take.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class IntArrayExtensions
    {
        /// <summary>
        /// Copies the sequence into a new array, casting each int to long. An empty sequence gives
        /// an empty array, and the input is enumerated once.
        /// </summary>
        public static long[] AsLongArray(this IEnumerable<int> data)
        {
            if (data == null)
            {
                // Null passes through as null rather than as an empty array, so a caller that goes
                // on to FastSum gets 0 from its own null check.
                return null;
            }

            return data.Select(i => (long)i).ToArray();
        }

        /// <summary>
        /// Adds every element and returns the total as a long. A null array gives 0, and so does an
        /// empty one, since both loops then run zero times.
        /// </summary>
        public static unsafe long FastSum(this Int64[] data)
        {
            if (data == null)
            {
                return 0;
            }

            long totalSum = 0;

            int length = data.Length;
            // Pinning gives a raw pointer, so element reads skip the array bounds checks. The
            // indices used stay below length only because of how n is chosen below.
            fixed (Int64* dat = data)
            {
                int i;
                // n is length modulo 32, taken with a mask because 31 is one less than a power of
                // two. For example, length 70 gives n = 6, so indices 0 to 5 are summed one at a
                // time.
                int n = length & 31;
                for (i = 0; i < n; i++)
                {
                    totalSum += dat[i];
                }

                // Continuing the example, i is 6 and the remaining 64 elements are exactly two
                // blocks, 6 to 37 and 38 to 69. After those, i reaches 70 and the loop ends, so i
                // + 31 never passes the last index.
                for (; i < length; i += 32)
                {
                    // The 32 elements are added in one expression and folded into totalSum once
                    // per block, so the loop's increment and test run once per 32 elements.
                    totalSum += dat[i] +
                                dat[i + 1] +
                                dat[i + 2] +
                                dat[i + 3] +
                                dat[i + 4] +
                                dat[i + 5] +
                                dat[i + 6] +
                                dat[i + 7] +
                                dat[i + 8] +
                                dat[i + 9] +
                                dat[i + 10] +
                                dat[i + 11] +
                                dat[i + 12] +
                                dat[i + 13] +
                                dat[i + 14] +
                                dat[i + 15] +
                                dat[i + 16] +
                                dat[i + 17] +
                                dat[i + 18] +
                                dat[i + 19] +
                                dat[i + 20] +
                                dat[i + 21] +
                                dat[i + 22] +
                                dat[i + 23] +
                                dat[i + 24] +
                                dat[i + 25] +
                                dat[i + 26] +
                                dat[i + 27] +
                                dat[i + 28] +
                                dat[i + 29] +
                                dat[i + 30] +
                                dat[i + 31];
                }
            }

            return totalSum;
        }

        /// <summary>
        /// Adds arrayToAdd into accumulator index by index, changing accumulator in place and
        /// leaving arrayToAdd as it is. Passing the same array as both arguments doubles each
        /// element.
        /// </summary>
        public static unsafe void ElementWiseAdd(this long[] accumulator, Int64[] arrayToAdd)
        {
            // Both arrays must be non-null and of equal length. Either failure throws
            // NotSupportedException before any element changes, so accumulator is never left
            // partly updated.
            if (accumulator == null || arrayToAdd == null)
            {
                throw new NotSupportedException("Only arrays that aren't nullmay be added together");
            }

            // length comes from accumulator; the equal-length check that follows makes it valid
            // for arrayToAdd too.
            int length = accumulator.Length;
            if (length != arrayToAdd.Length)
            {
                throw new NotSupportedException("Only arrays with the same properties may be added together");
            }

            // Both arrays are pinned together so the loops can index them through pointers. On
            // zero-length arrays neither loop dereferences anything.
            fixed (Int64* accumDat = accumulator, addDat = arrayToAdd)
            {
                int i;
                // Same scheme as FastSum but with blocks of 128. Length 300 gives n = 44, so
                // indices 0 to 43 go one at a time, then the blocks 44 to 171 and 172 to 299 end
                // exactly at the last index.
                int n = length % 128;
                for (i = 0; i < n; i++)
                {
                    accumDat[i] += addDat[i];
                }

                // i starts at n, and length minus n is a multiple of 128, so i + 127 stays inside
                // both arrays on every pass.
                for (; i < length; i += 128)
                {
                    accumDat[i] += addDat[i];
                    accumDat[i + 1] += addDat[i + 1];
                    accumDat[i + 2] += addDat[i + 2];
                    accumDat[i + 3] += addDat[i + 3];
                    accumDat[i + 4] += addDat[i + 4];
                    accumDat[i + 5] += addDat[i + 5];
                    accumDat[i + 6] += addDat[i + 6];
                    accumDat[i + 7] += addDat[i + 7];
                    accumDat[i + 8] += addDat[i + 8];
                    accumDat[i + 9] += addDat[i + 9];
                    accumDat[i + 10] += addDat[i + 10];
                    accumDat[i + 11] += addDat[i + 11];
                    accumDat[i + 12] += addDat[i + 12];
                    accumDat[i + 13] += addDat[i + 13];
                    accumDat[i + 14] += addDat[i + 14];
                    accumDat[i + 15] += addDat[i + 15];
                    accumDat[i + 16] += addDat[i + 16];
                    accumDat[i + 17] += addDat[i + 17];
                    accumDat[i + 18] += addDat[i + 18];
                    accumDat[i + 19] += addDat[i + 19];
                    accumDat[i + 20] += addDat[i + 20];
                    accumDat[i + 21] += addDat[i + 21];
                    accumDat[i + 22] += addDat[i + 22];
                    accumDat[i + 23] += addDat[i + 23];
                    accumDat[i + 24] += addDat[i + 24];
                    accumDat[i + 25] += addDat[i + 25];
                    accumDat[i + 26] += addDat[i + 26];
                    accumDat[i + 27] += addDat[i + 27];
                    accumDat[i + 28] += addDat[i + 28];
                    accumDat[i + 29] += addDat[i + 29];
                    accumDat[i + 30] += addDat[i + 30];
                    accumDat[i + 31] += addDat[i + 31];
                    accumDat[i + 32] += addDat[i + 32];
                    accumDat[i + 33] += addDat[i + 33];
                    accumDat[i + 34] += addDat[i + 34];
                    accumDat[i + 35] += addDat[i + 35];
                    accumDat[i + 36] += addDat[i + 36];
                    accumDat[i + 37] += addDat[i + 37];
                    accumDat[i + 38] += addDat[i + 38];
                    accumDat[i + 39] += addDat[i + 39];
                    accumDat[i + 40] += addDat[i + 40];
                    accumDat[i + 41] += addDat[i + 41];
                    accumDat[i + 42] += addDat[i + 42];
                    accumDat[i + 43] += addDat[i + 43];
                    accumDat[i + 44] += addDat[i + 44];
                    accumDat[i + 45] += addDat[i + 45];
                    accumDat[i + 46] += addDat[i + 46];
                    accumDat[i + 47] += addDat[i + 47];
                    accumDat[i + 48] += addDat[i + 48];
                    accumDat[i + 49] += addDat[i + 49];
                    accumDat[i + 50] += addDat[i + 50];
                    accumDat[i + 51] += addDat[i + 51];
                    accumDat[i + 52] += addDat[i + 52];
                    accumDat[i + 53] += addDat[i + 53];
                    accumDat[i + 54] += addDat[i + 54];
                    accumDat[i + 55] += addDat[i + 55];
                    accumDat[i + 56] += addDat[i + 56];
                    accumDat[i + 57] += addDat[i + 57];
                    accumDat[i + 58] += addDat[i + 58];
                    accumDat[i + 59] += addDat[i + 59];
                    accumDat[i + 60] += addDat[i + 60];
                    accumDat[i + 61] += addDat[i + 61];
                    accumDat[i + 62] += addDat[i + 62];
                    accumDat[i + 63] += addDat[i + 63];
                    accumDat[i + 64] += addDat[i + 64];
                    accumDat[i + 65] += addDat[i + 65];
                    accumDat[i + 66] += addDat[i + 66];
                    accumDat[i + 67] += addDat[i + 67];
                    accumDat[i + 68] += addDat[i + 68];
                    accumDat[i + 69] += addDat[i + 69];
                    accumDat[i + 70] += addDat[i + 70];
                    accumDat[i + 71] += addDat[i + 71];
                    accumDat[i + 72] += addDat[i + 72];
                    accumDat[i + 73] += addDat[i + 73];
                    accumDat[i + 74] += addDat[i + 74];
                    accumDat[i + 75] += addDat[i + 75];
                    accumDat[i + 76] += addDat[i + 76];
                    accumDat[i + 77] += addDat[i + 77];
                    accumDat[i + 78] += addDat[i + 78];
                    accumDat[i + 79] += addDat[i + 79];
                    accumDat[i + 80] += addDat[i + 80];
                    accumDat[i + 81] += addDat[i + 81];
                    accumDat[i + 82] += addDat[i + 82];
                    accumDat[i + 83] += addDat[i + 83];
                    accumDat[i + 84] += addDat[i + 84];
                    accumDat[i + 85] += addDat[i + 85];
                    accumDat[i + 86] += addDat[i + 86];
                    accumDat[i + 87] += addDat[i + 87];
                    accumDat[i + 88] += addDat[i + 88];
                    accumDat[i + 89] += addDat[i + 89];
                    accumDat[i + 90] += addDat[i + 90];
                    accumDat[i + 91] += addDat[i + 91];
                    accumDat[i + 92] += addDat[i + 92];
                    accumDat[i + 93] += addDat[i + 93];
                    accumDat[i + 94] += addDat[i + 94];
                    accumDat[i + 95] += addDat[i + 95];
                    accumDat[i + 96] += addDat[i + 96];
                    accumDat[i + 97] += addDat[i + 97];
                    accumDat[i + 98] += addDat[i + 98];
                    accumDat[i + 99] += addDat[i + 99];
                    accumDat[i + 100] += addDat[i + 100];
                    accumDat[i + 101] += addDat[i + 101];
                    accumDat[i + 102] += addDat[i + 102];
                    accumDat[i + 103] += addDat[i + 103];
                    accumDat[i + 104] += addDat[i + 104];
                    accumDat[i + 105] += addDat[i + 105];
                    accumDat[i + 106] += addDat[i + 106];
                    accumDat[i + 107] += addDat[i + 107];
                    accumDat[i + 108] += addDat[i + 108];
                    accumDat[i + 109] += addDat[i + 109];
                    accumDat[i + 110] += addDat[i + 110];
                    accumDat[i + 111] += addDat[i + 111];
                    accumDat[i + 112] += addDat[i + 112];
                    accumDat[i + 113] += addDat[i + 113];
                    accumDat[i + 114] += addDat[i + 114];
                    accumDat[i + 115] += addDat[i + 115];
                    accumDat[i + 116] += addDat[i + 116];
                    accumDat[i + 117] += addDat[i + 117];
                    accumDat[i + 118] += addDat[i + 118];
                    accumDat[i + 119] += addDat[i + 119];
                    accumDat[i + 120] += addDat[i + 120];
                    accumDat[i + 121] += addDat[i + 121];
                    accumDat[i + 122] += addDat[i + 122];
                    accumDat[i + 123] += addDat[i + 123];
                    accumDat[i + 124] += addDat[i + 124];
                    accumDat[i + 125] += addDat[i + 125];
                    accumDat[i + 126] += addDat[i + 126];
                    accumDat[i + 127] += addDat[i + 127];
                }
            }
        }
    }
}
