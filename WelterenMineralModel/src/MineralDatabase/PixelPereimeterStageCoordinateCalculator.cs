/*
 * Maps pixel coordinates in a stitched tileset image to stage coordinates with a quad-to-quad
 * transform. The transform pairs the four corners of the stitched image bounds with the four
 * corner stage positions stored for the tileset. When the tileset is missing, is unstitched or
 * lacks any corner, a fallback is used that has the same unit-square instance as both source and
 * target, and IsNullTransform detects it by reference. Perimeter centroids are computed in pixel
 * space and then converted. The static loaders can also build the stage-to-pixel direction.
 */
using JetBrains.Annotations;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Welteren.Math;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using System.Drawing;
using System.Linq;

 namespace WelterenMineralModel.MineralDatabase
{
    public class PixelPereimeterStageCoordinateCalculator : IPixelPereimeterStageCoordinateCalculator
    {
        /// <summary>
        /// Assigned once, in a constructor. It is never null, because every load path returns
        /// either a real transform or the fallback.
        /// </summary>
        [NotNull]

        private readonly QuadToQuadTransformHelper _pixelToStageConverter;

        public PixelPereimeterStageCoordinateCalculator([NotNull] IXRayDbContext context, System.Guid tilesetId)
        {            
            _pixelToStageConverter = LoadPixelToStageConverter(context, tilesetId);
        }

        /// <summary>
        /// Used only by CreateAnonymous, for a calculator built without database data.
        /// </summary>
        private PixelPereimeterStageCoordinateCalculator()
        {
            _pixelToStageConverter = CreateEmpty();
        }

        [NotNull]
        public static PixelPereimeterStageCoordinateCalculator CreateAnonymous()
        {
            return new PixelPereimeterStageCoordinateCalculator();
        }

        /// <summary>
        /// Compares by reference against the shared unit square. A real transform whose corner
        /// values happen to equal that square still counts as real.
        /// </summary>
        public bool IsNullTransform => ReferenceEquals(_pixelToStageConverter.from, NullTransform)
                                       && ReferenceEquals(_pixelToStageConverter.to, NullTransform);
        
        [NotNull]
        public PointDouble GetRectStageCoordinateFromPixelCoordinate(PointDouble pixelCoordinate)
        {
            return _pixelToStageConverter.GetRectStageCoordinateFromPixelCoordinate(pixelCoordinate);
        }

        [NotNull]
        public StageCentroidCoordinates GetStageCentroidFromPixelPerimeter([CanBeNull] Point[] pixelPerimeter)
        {
            // A null or empty perimeter yields a default StageCentroidCoordinates rather than an
            // exception.
            if (pixelPerimeter != null && pixelPerimeter.Any())
            {
                var centroidPixels = MomentsPerimeterFactory.ComputeCentroid(pixelPerimeter);
                var centroidStage = _pixelToStageConverter.GetRectStageCoordinateFromPixelCoordinate(centroidPixels);
                // The size is measured from the pixel-space centroid to the perimeter points, not
                // from stage coordinates.
                var sizeUm = centroidPixels.ComputeDistanceFromPoints(pixelPerimeter);

                return new StageCentroidCoordinates(centroidStage, sizeUm);
            }

            return new StageCentroidCoordinates();
        }

        [NotNull]
        private static QuadToQuadTransformHelper CreateEmpty()
        {
            return new QuadToQuadTransformHelper(NullTransform, NullTransform);
        }

		[NotNull]
		public static QuadToQuadTransformHelper LoadStageToPixelConverter([NotNull] IXRayDbContext context, System.Guid tilesetId)
		{
			// Passing inverse as true swaps the two quads, so the helper maps stage to pixel.
			return LoadPixelToStageConverter(context, tilesetId, true);
		}

		[NotNull]
        public static QuadToQuadTransformHelper LoadPixelToStageConverter([NotNull] IXRayDbContext context, System.Guid tilesetId, bool inverse=false)
        {
            var tileSet = context.TileSets.FirstOrDefault(ts => ts.Id == tilesetId);
            if (tileSet == null)
            {
                return CreateEmpty();
            }

            // Unstitched tilesets get the fallback before any stitch information is requested.
            if (tileSet.IsUnStitched)
            {
                return CreateEmpty();
            }

            var stitchInformation = context.GetStitchInformation(tileSet);
            var pixelRect = stitchInformation.StitchedImageBounds;

            // Positions are read into a list once and then searched four times in memory. If a
            // corner occurs more than once, the first match is used.
            var positions = context.StagePositions.Where(s => s.TileSetId == tilesetId).ToList();
            var stagePositionTopLeft = positions.FirstOrDefault(s => s.CornerStagePosition == StagePosition.CornerPosition.Left_top);
            var stagePositionTopRight = positions.FirstOrDefault(s => s.CornerStagePosition == StagePosition.CornerPosition.Right_top);
            var stagePositionBottomRight = positions.FirstOrDefault(s => s.CornerStagePosition == StagePosition.CornerPosition.Right_bottom);
            var stagePositionBottomLeft = positions.FirstOrDefault(s => s.CornerStagePosition == StagePosition.CornerPosition.Left_bottom);

            if (stagePositionTopLeft == null
                || stagePositionTopRight == null
                || stagePositionBottomRight == null
                || stagePositionBottomLeft == null)
            {
                return CreateEmpty();
            }
            
            // For example, bounds of Left 0, Top 0, Right 2000 and Bottom 1500 give pixel corners
            // (0,0), (2000,0), (2000,1500) and (0,1500). Each is paired with the stage corner of
            // the same name.
            var pixelQuad = new QuadDouble
            {
                TopLeft = new PointDouble { X = pixelRect.Left, Y = pixelRect.Top },
                TopRight = new PointDouble { X = pixelRect.Right, Y = pixelRect.Top },
                BottomRight = new PointDouble { X = pixelRect.Right, Y = pixelRect.Bottom },
                BottomLeft = new PointDouble { X = pixelRect.Left, Y = pixelRect.Bottom },
            };

			// X and Y are nullable, so Value throws InvalidOperationException if a stored corner
			// lacks either coordinate.
			var stageQuad = new QuadDouble
			{
				TopLeft = new PointDouble { X = stagePositionTopLeft.X.Value, Y = stagePositionTopLeft.Y.Value },
				TopRight = new PointDouble { X = stagePositionTopRight.X.Value, Y = stagePositionTopRight.Y.Value },
				BottomRight = new PointDouble { X = stagePositionBottomRight.X.Value, Y = stagePositionBottomRight.Y.Value },
				BottomLeft = new PointDouble { X = stagePositionBottomLeft.X.Value, Y = stagePositionBottomLeft.Y.Value }
			};

            // inverse only changes which quad is the source and which is the target.
            if (inverse)
			{
				return new QuadToQuadTransformHelper(stageQuad, pixelQuad);
			}
			return new QuadToQuadTransformHelper(pixelQuad, stageQuad);
        }

        [NotNull]
        private static QuadDouble GetArbitraryQuads()
        {
            return new QuadDouble
            {
                TopLeft = new PointDouble { X = 0, Y = 0 },
                TopRight = new PointDouble { X = 1, Y = 0 },
                BottomRight = new PointDouble { X = 1, Y = 1 },
                BottomLeft = new PointDouble { X = 0, Y = 1 },
            };
        }

        /// <summary>
        /// The single shared unit square, used as both source and target of the fallback.
        /// IsNullTransform tests its identity, not its values.
        /// </summary>
        [NotNull]
        private static readonly QuadDouble NullTransform = GetArbitraryQuads();
    }
}
