namespace Rendario.Applications.WelterenMineral.Utilities
{
    public static class MathHelpers
    {
        public static class DivisionHelper
        {
            /// <summary>
            /// The quotient, or 0 when the divisor is 0.
            /// </summary>
            public static double DivideSafely(double dividend, double divisor)
            {
                return divisor == 0.0 ? 0.0 : dividend / divisor;
            }
        }
    }
}
