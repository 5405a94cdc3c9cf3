/*
 * Builds a perspective transform that maps the four corners of one quad onto the four corners of
 * another. It solves an 8x8 linear system for the eight unknown matrix entries and fixes the ninth
 * entry at 1. Corners are paired by name, so from.TopLeft maps to to.TopLeft, and so on. The
 * matrix is computed once in the constructor, and every point conversion reuses it.
 */
using System;

using MathNet.Numerics.LinearAlgebra;

namespace Welteren.Math
{
    // Well documented in other places - https://docs.opencv.org/2.4/modules/imgproc/doc/geometric_transformations.html
    // MathNet - https://github.com/mathnet/mathnet-numerics/blob/master/src/Numerics/LinearAlgebra/Matrix.cs
    public class QuadToQuadTransformHelper
    {
        /// <summary>
        /// Both quads are held by reference. Changing their points later does not recompute the
        /// transformation matrix.
        /// </summary>
        internal readonly QuadDouble from;
        internal readonly QuadDouble to;
        private readonly Matrix<double> transformationMatrix;

        public QuadToQuadTransformHelper(QuadDouble from, QuadDouble to)
        {
            this.from = from;
            this.to = to;
            this.transformationMatrix = CalculateTransformationMatrix();
        }

        private Matrix<double> CalculateTransformationMatrix()
        {
            var equationMatrices = SetupQuadToQuadLinearEquationMatrices();

            // Item1 is the 8x8 coefficient matrix and Item2 is the 8x1 target column, so the
            // result holds the unknowns a to h in order.
            var result = equationMatrices.Item1.Solve(equationMatrices.Item2);

            // The solution fills the 3x3 matrix row by row, and the bottom-right entry is fixed at
            // 1. Example: mapping the unit square onto a square twice its size gives a=e=2 with
            // all other unknowns 0.
            return Matrix<double>.Build.DenseOfArray(new double[,]
            {
                { result.At(0,0), result.At(1,0), result.At(2,0) },
                { result.At(3,0), result.At(4,0), result.At(5,0) },
                { result.At(6,0), result.At(7,0), 1                },
            });
        }

        /// <summary>
        /// Given a point in the "From Quad" (eg. Pixel Coordinates), will interpolate the equivalent value 
        /// </summary>
        /// <param name="pixelCoordinate"></param>
        /// <returns></returns>
        public PointDouble GetRectStageCoordinateFromPixelCoordinate(PointDouble pixelCoordinate)
        {
            // The point gets a homogeneous coordinate of 1 so the translation terms c and f apply.
            var columnVec = Matrix<double>.Build.DenseOfArray(new double[,]
            {
                    { pixelCoordinate.X },
                    { pixelCoordinate.Y },
                    { 1 },
            });
            
            // With the doubled-square example, (0.5, 0.5) gives (1, 1, 1), so it maps to (1, 1).
            var multiplyResult = transformationMatrix.Multiply(columnVec);

            // The first two rows divided by the third: x' = (a x + b y + c) / (g x + h y + 1).
            return new PointDouble
            {
                X = multiplyResult.At(0, 0) / multiplyResult.At(2, 0),
                Y = multiplyResult.At(1, 0) / multiplyResult.At(2, 0)
            };
        }

        private Tuple<Matrix<double>, Matrix<double>> SetupQuadToQuadLinearEquationMatrices()
        {
            var outputQuadMapMatrix = GenerateOutputQuadMap();

            var inputQuadMapMatrix = GenerateInputQuadMap();

            return Tuple.Create(inputQuadMapMatrix, outputQuadMapMatrix);
        }

        /// <summary>
        /// Each corner gives two rows, one for the target X and one for the target Y. These come
        /// from rearranging X' = (a x + b y + c) / (g x + h y + 1) into a linear form.
        /// </summary>
        private Matrix<double> GenerateInputQuadMap()
        {
            var tl = from.TopLeft;
            var tr = from.TopRight;
            var br = from.BottomRight;
            var bl = from.BottomLeft;

            var toTl = to.TopLeft;
            var toTr = to.TopRight;
            var toBr = to.BottomRight;
            var toBl = to.BottomLeft;

            return Matrix<double>.Build.DenseOfArray(new double[,]
            {
                    { tl.X, tl.Y, 1, 0, 0, 0, -tl.X*toTl.X, -tl.Y*toTl.X },
                    { 0, 0, 0, tl.X, tl.Y, 1, -tl.X*toTl.Y, -tl.Y*toTl.Y },
                    { tr.X, tr.Y, 1, 0, 0, 0, -tr.X*toTr.X, -tr.Y*toTr.X },
                    { 0, 0, 0, tr.X, tr.Y, 1, -tr.X*toTr.Y, -tr.Y*toTr.Y },
                    { br.X, br.Y, 1, 0, 0, 0, -br.X*toBr.X, -br.Y*toBr.X },
                    { 0, 0, 0, br.X, br.Y, 1, -br.X*toBr.Y, -br.Y*toBr.Y },
                    { bl.X, bl.Y, 1, 0, 0, 0, -bl.X*toBl.X, -bl.Y*toBl.X },
                    { 0, 0, 0, bl.X, bl.Y, 1, -bl.X*toBl.Y, -bl.Y*toBl.Y },
            });
        }

        private Matrix<double> GenerateOutputQuadMap()
        {
            return Matrix<double>.Build.DenseOfArray(new double[,]
            {
                    { to.TopLeft.X },
                    { to.TopLeft.Y },
                    { to.TopRight.X },
                    { to.TopRight.Y },
                    { to.BottomRight.X },
                    { to.BottomRight.Y },
                    { to.BottomLeft.X },
                    { to.BottomLeft.Y },
            });
        }
    }

    /// <summary>
    /// This is a reference type with mutable fields. A null corner in either quad throws when the
    /// matrices are built.
    /// </summary>
    public class PointDouble
    {
        public double X;
        public double Y;
    }

    /// <summary>
    /// Represents a shape with 4 points, with the coords in clockwise order 
    /// </summary>
    public class QuadDouble
    {
        public PointDouble TopLeft;
        public PointDouble TopRight;
        public PointDouble BottomRight;
        public PointDouble BottomLeft;
    }
}
