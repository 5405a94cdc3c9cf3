namespace MLWS.Models
{
    /// <summary>
    /// Body of every inference request.
    /// </summary>
    public class Lamella
    {
        public string FileName { get; set; }

        public float PixelSize { get; set; }

        public string Image { get; set; }

        public uint AnchorThreshold { get; set; }

        public string Direction { get; set; }

        public float? Rotation { get; set; }

        public FeatureThresholds FeatureThresholds { get; set; }

        public float? RefineRange { get; set; }
    }

    /// <summary>
    /// Region in which the device line is searched, in pixels.
    /// </summary>
    public class DeviceLineROI
    {
        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }

    /// <summary>
    /// Body of the deviceline-roi request: the region plus the image.
    /// </summary>
    public class DeviceLineROIRequest : DeviceLineROI
    {
        public DeviceLineROIRequest(DeviceLineROI deviceLineROI)
        {
            if (deviceLineROI != null)
            {
                X = deviceLineROI.X;
                Y = deviceLineROI.Y;
                Width = deviceLineROI.Width;
                Height = deviceLineROI.Height;
            }
        }

        public string FileName { get; set; }

        public float PixelSize { get; set; }

        public string Image { get; set; }
    }
}
