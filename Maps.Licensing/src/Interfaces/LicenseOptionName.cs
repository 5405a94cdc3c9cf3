/*
 * Names each licensable feature, with a Description attribute holding its display text.
 */
using System.ComponentModel;

namespace Maps.Licensing.Interfaces
{
    /// <summary>
    /// Values are numbered from zero in declaration order, unrelated to the BProtectedOptions bit
    /// values; Editing and XpsViewer have no BProtectedOptions member, and
    /// ILicenseService.GetLicense takes one of these names to select an option.
    /// </summary>
    public enum LicenseOptionName
    {
        [Description(@"Analytics")]
        Analytics,
        [Description(@"Array Tomography")]
        ArrayTomography,
        [Description(@"Annotations")]
        Annotations,
        [Description(@"Project Editing")]
        Editing,
        [Description(@"Stitching")]
        Stitching,
        [Description(@"Color Correlation")]
        ColorCorrelation,
        [Description(@"Stage Correlation")]
        StageCorrelation,
        [Description(@"External Image Import")]
        ExternalImageImport,
        [Description(@"LA Online")]
        LaOnline,
        [Description(@"XT Online")]
        XtOnline,
        [Description(@"TEM Online")]
        TemOnline,
        [Description(@"Big Snapshot")]
        BigSnapshot,
        [Description(@"Mineralogy")]
        Mineralogy,
        [Description(@"XPS Viewer")]
        XpsViewer
    }
}
