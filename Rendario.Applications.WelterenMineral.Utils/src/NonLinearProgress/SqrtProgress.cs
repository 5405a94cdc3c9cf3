using System;

namespace Rendario.Applications.WelterenMineral.Utils.NonLinearProgress
{
    /// <summary>
    /// Progress that moves quickly at first and slows towards the end: Value follows the square
    /// root of the raw fraction done, between Minimum and Maximum.
    /// </summary>
    public class SqrtProgress : INonLinearProgress
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public double RawValue { get; set; }

        public double Value
        {
            get
            {
                var range = Maximum - Minimum;
                if (range <= 0)
                {
                    return Minimum;
                }
                var fraction = Math.Max(0.0, Math.Min(1.0, (RawValue - Minimum) / range));
                return Minimum + range * Math.Sqrt(fraction);
            }
        }
    }
}
