using System;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common
{
    /// Breaking these into their own file so I can start adding them to the database
    /// as nicely typed objects and them I can add calc checks depending on the 'type' of object this is 
    /// for that i can simplify a lot of the 'how do I label this?' issues
    /// e.g. the number of particles should be size_t - and I wanted a strongly typed name for that

    public class LengthMicrons : StronglyTypedDouble<LengthMicrons>
    {
        public override string ToString()
        {
            return $"{Math.Round(Value,1)} um";
        }
    }

    public class AreaMicronsSquared : StronglyTypedDouble<AreaMicronsSquared>
    {
        public override string ToString()
        {
            return $"{Math.Round(Value,2)} um^2";
        }
    }

    public class WeightGrams : StronglyTypedDouble<WeightGrams>
    {
        public override string ToString()
        {
            return $"{Math.Round(Value,1)} g";
        }
    }

    // between 0 and 1.
    public class Percentage : StronglyTypedDouble<Percentage>
    {
        /// <summary>
        /// Allows rounding error just outside 0..1; for example 1.00000005 is accepted and stored
        /// as is.
        /// </summary>
        private const double delta = 0.0000001;

        /// <summary>
        /// Hides the base Create, but the base arithmetic operators still call the unchecked base
        /// Create, so sums can exceed 1.
        /// </summary>
        public static Percentage Create(double value)
        {
            if (value < 0 - delta || value > 1 + delta )
            {
                throw new ArgumentOutOfRangeException();
            }

            return StronglyTypedDouble<Percentage>.Create(value);
        }

        public static Percentage OneHundredPercent()
        {
            return Create(1);
        }

        public override string ToString()
        {
            // Stored as a fraction, so 0.1234 prints as 12.34%.
            return $"{Math.Round(Value * 100, 2)}%";
        }
    }

    // grams per centimeter cubed
    public class Densitygcm3 : StronglyTypedDouble<Densitygcm3>
    {
        private const double MaxTheoreticalDensity = 23.0;
        public static Densitygcm3 Create(double value)
        {
            // Only this Create checks the range; values built by the base operators are not
            // checked.
            if (value < 0 || value > MaxTheoreticalDensity)
            {
                throw new ArgumentOutOfRangeException(nameof(value), $"Density must range from 0-{MaxTheoreticalDensity} - you tried to create at {value}");
            }

            return StronglyTypedDouble<Densitygcm3>.Create(value);
        }

        public static new Densitygcm3 CreateAnonymous()
        {
            // Stays below 22, inside the allowed range.
            return Create(22 * r.NextDouble());
        }

        public static WeightGrams operator *(Densitygcm3 a, AreaMicronsSquared b)
        {
            // Multiplies the raw numbers with no unit conversion between g/cm3 and um^2.
            return WeightGrams.Create(a.Value * b.Value);
        }

        public static WeightGrams operator *(AreaMicronsSquared a, Densitygcm3 b)
        {
            return WeightGrams.Create(a.Value * b.Value);
        }

        public override string ToString()
        {
            return $"{Math.Round(Value, 1)}g/cm3";
        }
    }
}
