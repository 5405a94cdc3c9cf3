/*
 * Holds the display data for one tile layer: thumbnails, classification and start dates, recipe
 * name, dimensions, and the stitch and X-ray flags. Browsable(false) hides most properties from
 * views that honour BrowsableAttribute, leaving the thumbnail and the multi-line
 * FriendlyDisplayName, shown as "TileSet", which ToString also returns. The instance owns its two
 * thumbnail images and disposes them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace WelterenAppLib
{
    public class TileLayerInfo : IDisposable
    {
        [Browsable(false)]
        public TileLayer MapsTileLayer { get; set; }

        public Image ThumbnailImage { get; set; }

        [Browsable(false)]
        public Image ThumbnailImageLarge { get; set; }

        /// <summary>
        /// Joins four lines with \n, and MapsTileLayer must be set before this is read. For
        /// example, an unclassified, unstitched layer with recipe R gives its friendly name, then
        /// Unclassified, then Recipe:R, then Not Stitched.
        /// </summary>
        [DisplayName("TileSet")]
        public string FriendlyDisplayName
        {
            get
            {
                var isStitchedString = IsStitched ? "Stitched" : "Not Stitched";
                var classifiedDateString = ClassificationDate.HasValue ? string.Format("Classified: {0}", ClassificationDate) : "Unclassified";
                var recipeName = string.Format("Recipe:{0}", RecipeName);
                return string.Format("{0}\n{1}\n{2}\n{3}", MapsTileLayer.FriendlyName, classifiedDateString, recipeName, isStitchedString);
            }
        }

        /// <summary>
        /// Also reads MapsTileLayer, so reading it with no layer set throws NullReferenceException.
        /// </summary>
        [Browsable(false)]
        public Guid Guid => MapsTileLayer.Guid;

        [Browsable(false)]
        public DateTime? ClassificationDate { get; set; }

        [Browsable(false)]
        public DateTime? StartDate { get; set; }

        [Browsable(false)]
        public string RecipeName { get; set; }

        [Browsable(false)]
        public double? Width { get; set; }

        [Browsable(false)]
        public double? Height { get; set; }

        [Browsable(false)]
        public string ClassificationStatus
        {
            get
            {
                // The date text uses DateTime's default formatting for the current culture, as
                // FriendlyDisplayName does.
                if (!ClassificationDate.HasValue)
                    return "Unclassified";
                return "Classified " + ClassificationDate;
            }
        }

        [Browsable(false)]
        public bool IsStitched { get; set; }

        [Browsable(false)]
        public string StitchInfo => (IsStitched == false ? "(No stitch information available)" : string.Empty);

        [Browsable(false)]
        public bool XraysAvailable { get; set; }

        [Browsable(false)]
        public string XrayInfo => (XraysAvailable == false ? "(No xray data recorded)" : string.Empty);

        /// <summary>
        /// Dispose the images we will likely create runtime
        /// </summary>
        public void Dispose()
        {
            // Setting both properties to null after disposal makes a second Dispose call do
            // nothing.
            ThumbnailImage?.Dispose();
            ThumbnailImageLarge?.Dispose();
            ThumbnailImage = null;
            ThumbnailImageLarge = null;
        }

        public override string ToString()
        {
            return $"{FriendlyDisplayName}";
        }
    }
}
