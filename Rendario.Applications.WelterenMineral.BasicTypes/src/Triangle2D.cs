/*
 * Tests points against a 2D triangle and finds the nearest point on it. The constructor
 * precomputes the dot products that Contains uses for a barycentric test with a small tolerance.
 * It also precomputes the edge directions and lengths that FindClosestPoint uses to project a
 * point onto each edge. Collinear input either throws or yields a degenerate triangle, for which
 * both queries return false or null. ImageExtensions fills a bitmap with one color through a
 * write-only LockedBitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using Rendario.Applications.WelterenMineral.Utils;
using MoreLinq;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class Triangle2D
    {
        public bool IsDegenerate { get; }

        public Triangle2D(IEnumerable<PointF> points, bool throwExceptionUponDegenerateTriangle=true)
            : this(points.Select(p => new PointD(p.X, p.Y)).ToArray(), throwExceptionUponDegenerateTriangle)
        {
        }

        /// <summary>
        /// Exactly three points are required; null throws ArgumentNullException and any other count
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public Triangle2D(ICollection<PointD> points, bool throwExceptionUponDegenerateTriangle=true)
        {

            if (points == null)
            {
                throw new ArgumentNullException("Cannot be null");
            }

            if (points.Count != 3)
            {
                throw new ArgumentOutOfRangeException(nameof(points), $"There msut be exactly 3 points in the constructor but you supplied ${points.Count}");
            }

            _vertices =
                points.Select(p => new Vector(p.X, p.Y)).ToArray();


            _v0 = _vertices[2] - _vertices[0];
            _v1 = _vertices[1] - _vertices[0];

            _dot00 = Vector.Multiply(_v0, _v0);
            _dot01 = Vector.Multiply(_v0, _v1);
            _dot11 = Vector.Multiply(_v1, _v1);

            // Gram determinant of v0 and v1, which is zero exactly when they are parallel.
            // Double.Epsilon is the smallest positive subnormal, so only a zero or subnormal value
            // counts as degenerate.
            var denom = _dot00 * _dot11 - _dot01 * _dot01;

            if (Math.Abs(denom) <= 1000 * Double.Epsilon)
            {
                if (throwExceptionUponDegenerateTriangle)
                {
                    throw new DivideByZeroException("Cannot create the triangle as the 3 points are colinear");
                }
                IsDegenerate = true;
                _invDenom = double.NaN;
                _edges = null;
                _edgeLength = null;
                _edgeUnitLength = null;
            }
            else
            {
                IsDegenerate = false;
                _invDenom = 1d / denom;

                // Edge i runs from vertex i to vertex i+1, wrapping, so edge 2 closes the triangle
                // back to vertex 0.
                _edges = _vertices.SelectWithIndex((v, i) => _vertices[(i + 1) % _vertices.Length] - v).ToArray();
                _edgeLength = _edges.Select(e => e.Length).ToArray();
                _edgeUnitLength = _edges.SelectWithIndex((e, i) => e / _edgeLength[i]).ToArray();
            }

        }

        // Code from: https://www.gamedev.net/forums/topic/295943-is-this-a-better-point-in-triangle-test2d/#entry2850690

        private readonly Vector[] _vertices;
        private readonly Vector[] _edges;
        private readonly Vector[] _edgeUnitLength;
        private readonly double[] _edgeLength;
        private readonly Vector _v0;
        private readonly Vector _v1;
        private readonly double _dot00;
        private readonly double _dot01;
        private readonly double _dot11;
        private readonly double _invDenom;

        public bool Contains(double x, double y)
        {
            if (IsDegenerate)
            {
                return false;
            }

            if (double.IsNaN(x) || double.IsNaN(y))
            {
                return false;
            }
            var p = new Vector(x, y);
            var p2 = p - _vertices[0];
            double dot02 = Vector.Multiply(_v0, p2);
            double dot12 = Vector.Multiply(_v1, p2);
            // u weights v0 (towards vertex 2) and v weights v1 (towards vertex 1). For vertices
            // (0,0), (1,0), (0,1), the point (0.5, 0.51) gives u=0.51 and v=0.5, sum 1.01, which
            // is still within 1.02, so points slightly outside count as inside.
            double u = (_dot11 * dot02 - _dot01 * dot12) * _invDenom;
            double v = (_dot00 * dot12 - _dot01 * dot02) * _invDenom;
            var closenessThreshold = 0.02;
            return (u >= -closenessThreshold && v >= -closenessThreshold && ((u + v) <= (1 + closenessThreshold)));
        }

        public class PointD
        {
            public PointD(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double X;
            public double Y;
        }

        /// <summary>
        /// Returns p itself when Contains accepts it, so a point just outside but within the
        /// tolerance comes back unchanged. Returns null for a degenerate triangle or NaN
        /// coordinates.
        /// </summary>
        public PointD FindClosestPoint(PointD p)
        {
            if (IsDegenerate)
            {
                return null;
            }

            if (double.IsNaN(p.X) || double.IsNaN(p.Y))
            {
                return null;
            }

            if (Contains(p.X, p.Y))
            {
                return p;
            }

            var ab = new Vector(p.X, p.Y);

            var closestPoints = new Vector[3];

            for (var i = 0; i < 3; i++)
            {
                // d is the distance along edge i from vertex i to p's projection, clamped to the
                // edge's ends below.
                var d = Vector.Multiply(ab - _vertices[i], _edgeUnitLength[i]);
                if (d < 0)
                {
                    closestPoints[i] = _vertices[i];
                    continue;
                }

                if (d > _edgeLength[i])
                {
                    closestPoints[i] = _vertices[(i + 1) % 3];
                    continue;
                }

                closestPoints[i] = _vertices[i] + (d * _edgeUnitLength[i]);
            }

            // MinBy yields all points tied at the smallest distance, and First takes the earliest
            // edge. For the triangle above and p=(2,-1), the candidates are (1,0), (1,0) and
            // (0,0), and (1,0) wins at distance sqrt(2).
            var minDist = closestPoints.MinBy(cp => (ab - cp).Length).First();

            return new PointD(minDist.X, minDist.Y);
        }
    }

    public static class ImageExtensions
    {
        /// <summary>
        /// Writes the same R, G, B, A bytes to every pixel row by row, inside a LockedBitmap that
        /// is disposed when the loop ends.
        /// </summary>
        public static void SetAllPixels(this Bitmap image, Color fillColor)
        {
            var r = fillColor.R;
            var g = fillColor.G;
            var b = fillColor.B;
            var a = fillColor.A;

            using (var lockBmp = LockedBitmap.CreateWriteOnly(image))
            {
                for (var y = 0; y < lockBmp.Height; y++)
                {
                    for (var x = 0; x < lockBmp.Width; x++)
                    {
                        lockBmp.SetPixel(x, y, r, g, b, a);
                    }
                }
            }
        }

        public static double DefaultStretchFactor => 5;
    }
}
