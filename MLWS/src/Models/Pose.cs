/*
 * Describes one detected pose. Pose gives centre coordinates, rotation, an ID, a confidence score
 * and optional window coordinates. PoseWithAza adds optional size, AZA and COM coordinates plus
 * device-line values, and is the element type of Data.Poses.
 */
namespace MLWS.Models
{
    public class Pose
    {
        public float X { get; set; }

        public float Y { get; set; }

        /// <summary>
        /// Nullable, so a reply without a window position leaves these null instead of zero.
        /// </summary>
        public float? Window_X { get; set; }

        public float? Window_Y { get; set; }

        public float Rotation { get; set; }

        public int ID { get; set; }

        public float ConfidenceScore { get; set; }
    }

    public class PoseWithAza : Pose
    {

        #region Deviceline & AZA related items

        public float? W { get; set; }

        public float? H { get; set; }

        public float? AZA_X { get; set; }

        public float? AZA_Y { get; set; }

        public float DeviceLineY { get; set; }

        public float MaxFrequency { get; set; }

        public float? COM_X { get; set; }

        public float? COM_Y { get; set; }

        #endregion

    }
}
