/*
 * Lists the inference endpoints of the web service. Each member carries its relative route in a
 * Description attribute, so the route text lives in the attribute and not in the member name.
 */
using System.ComponentModel;

namespace MLWS.Models
{
    public enum ApiEnum
    {
        [Description("api/v1/lamella-pose")] LamellaPose,
        [Description("api/v1/lamella-pose/HalfMoon")] HalfMoonLamellaPose,
        [Description("api/v1/lamella-devicelineline")] ThinWindowLine,
        [Description("api/v1/lamella-devicelineline/HalfMoon")] HalfMoonThinWindowLine,
        [Description("api/v1/lamella-deviceline-roi")] DeviceLineRoi,
        [Description("api/v1/device/Metrocal")] Metrocal,
        /// <summary>
        /// These two routes end with a slash, unlike the fixed routes around them; Metrocal uses
        /// the same device/ prefix with a fixed name after it.
        /// </summary>
        [Description("api/v1/device/")] GenericDevice,
        [Description("api/v1/device-anchors/")] GenericDeviceAnchors,
        [Description("api/v1/available-devices")] AvailableDevices,
        [Description("api/v1/available-promoted-devices")] AvailablePromotedDevices,
        [Description("api/v1/logs")] Logs,
        [Description("api/v1/aza")] AZA,
        [Description("api/v1/lamella-devicelineline/3DNAND")] Planar3DNandThinWindow
    }
}
