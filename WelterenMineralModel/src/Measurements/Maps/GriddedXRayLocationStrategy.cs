using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelterenMineralModel.Measurements.Maps
{
    public class GriddedXRayLocationStrategy : IXRayLocationStrategy
    {
        /// <summary>
        /// Calculates the location and portion of a view represented by each xray in a map, based on pixels.
        /// 
        /// Algorithm proceeds across each raster line, starting top-left to bottom-right.
        /// For each scanned point, it creates a rectangle encompassing that point, bounded by the right edge of the previous
        /// point in the raster line and the bottom edge of the raster line above.  Even partial rectangles are included.
        /// These rectanlges are clipped to be completely within the field-of-view.
        /// Points rejected by excludeCoordinate are not returned.
        /// </summary>
        /// <param name="fieldSizePixels"></param>
        /// <param name="xRaySpacingPixels"></param>
        /// <param name="excludeCoordinate"></param>
        /// <returns></returns>
        public IEnumerable<XRayLocationStrategyResult> CalculateXRayCoordinates(Size fieldSizePixels, double xRaySpacingPixels, Func<Point,bool> excludeCoordinate = null)
        {
            var fieldBounds = new Rectangle(new Point(0,0), fieldSizePixels);

            // Centres the grid by splitting the leftover width and height evenly. Example: width
            // 100, spacing 30 gives a remainder of 10, so x starts at 5.
            var start = new PointF((float) (fieldBounds.Width % xRaySpacingPixels) / 2, (float) (fieldBounds.Height % xRaySpacingPixels) / 2);
            // A remainder under 2 pixels would put the first point on or next to the edge, so the
            // start moves to half a spacing instead.
            if (start.X < 1) start.X = (float) xRaySpacingPixels / 2;
            if (start.Y < 1) start.Y = (float) xRaySpacingPixels / 2;

            // Each row's rectangles begin at the previous row's bottom edge, so rows tile without
            // gaps; the first row begins at 0.
            var prevBottom = 0;

            // The test uses the rounded value, so a point that would round onto the edge is not
            // produced.
            for (double y = start.Y; Math.Round(y) < fieldBounds.Height; y += xRaySpacingPixels )
            {
                var yInt = (int)Math.Round(y);

                var prevRight = 0;
                // The cell reaches half a spacing past the point, with the half truncated to an
                // integer. Example: spacing 30 and y 5 give a bottom of 20.
                var newBottom = yInt + (int) xRaySpacingPixels / 2;

                for (double x = start.X; Math.Round(x) < fieldBounds.Width; x += xRaySpacingPixels )
                {
                    var xInt = (int)Math.Round(x);
                    var newRight = xInt + (int) xRaySpacingPixels / 2;
                    var spiral = new Point(xInt, yInt);
                    // An excluded point still advances prevRight below, so its neighbour's
                    // rectangle does not grow into the gap.
                    if (excludeCoordinate == null || !excludeCoordinate(spiral))
                    {
                        var rect = new Rectangle(prevRight, prevBottom, newRight - prevRight, newBottom - prevBottom);
                        // The last row and column can reach past the field, so each rectangle is
                        // clipped to it.
                        rect.Intersect(fieldBounds);
                        yield return new XRayLocationStrategyResult(spiral, rect);
                    }
                    prevRight = newRight;
                }
                prevBottom = newBottom;
            }
        }



    }
}
