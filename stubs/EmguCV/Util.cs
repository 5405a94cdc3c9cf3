// Stand-in for Emgu.CV.Util's point vectors (Emgu.CV is not served): managed lists of System.Drawing points.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Emgu.CV.Util
{
    public class VectorOfPoint : IDisposable
    {
        private readonly List<Point> _points = new List<Point>();

        public VectorOfPoint()
        {
        }

        public VectorOfPoint(Point[] values)
        {
            _points.AddRange(values);
        }

        public int Size => _points.Count;

        public Point this[int index] => _points[index];

        public Point[] ToArray() => _points.ToArray();

        internal IEnumerable<OpenCvSharp.Point> ToCv() => _points.Select(p => new OpenCvSharp.Point(p.X, p.Y));

        public void Dispose()
        {
        }
    }

    public class VectorOfVectorOfPoint : IDisposable
    {
        private readonly List<VectorOfPoint> _vectors = new List<VectorOfPoint>();

        public VectorOfVectorOfPoint()
        {
        }

        public VectorOfVectorOfPoint(params VectorOfPoint[] values)
        {
            _vectors.AddRange(values);
        }

        public int Size => _vectors.Count;

        public VectorOfPoint this[int index] => _vectors[index];

        public Point[][] ToArrayOfArray() => _vectors.Select(v => v.ToArray()).ToArray();

        internal void Set(OpenCvSharp.Point[][] contours)
        {
            _vectors.Clear();
            _vectors.AddRange(contours.Select(c => new VectorOfPoint(c.Select(p => new Point(p.X, p.Y)).ToArray())));
        }

        internal IEnumerable<IEnumerable<OpenCvSharp.Point>> ToCv() => _vectors.Select(v => v.ToCv());

        public void Dispose()
        {
        }
    }
}
