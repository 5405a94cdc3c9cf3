/*
 * Bit flags for dongle-protected features, one bit per option so they combine with bitwise OR;
 * None is zero and All sets every non-sign bit.
 */
using System;

namespace Maps.Licensing.Providers
{
    public enum BProtectedOptions
    {
        None = 0,

        BigSnapshot = 1,
        XtOnline = 1 << 1,

        ExternalImageImport = 1 << 2,
        StageCorrelation = 1 << 4,
        ColorCorrelation = 1 << 5,
        Stitching = 1 << 6,
        LaOnline = 1 << 7,
        Mineralogy = 1 << 10,
        Annotations = 1 << 11,
        TemOnline = 1 << 12,
        ArrayTomography = 1 << 13,
        Analytics = 1 << 14,
        All = Int32.MaxValue,
    }
}
