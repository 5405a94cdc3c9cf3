/*
 * Holds an integer range and compares ranges by value. The bounds are fixed after construction,
 * and membership includes the low bound but not the high one. Equals, both operators and
 * GetHashCode all read the same two bounds, so ranges can serve as dictionary keys.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{
    public class BseRange
    {
        public BseRange(int lowBound, int highBound)
        {
            LowBound = lowBound;
            HighBound = highBound;
        }

        public int LowBound { get; private set; }

        public int HighBound { get; private set; }

        public bool ValueIsWithinRange(int value)
        {
            // With bounds 10 and 20, ValueIsWithinRange(10) is true and ValueIsWithinRange(20) is
            // false, so ranges 10-20 and 20-30 never both claim 20.
            return (LowBound <= value) && (value < HighBound);
        }

        public override bool Equals(object obj)
        {
            // The types must match exactly, so an instance of a derived class never equals a
            // BseRange with the same bounds.
            if ((obj == null) || (this.GetType() != obj.GetType()))
            {
                return false;
            }
            var other = (BseRange) obj;
            return LowBound == other.LowBound && HighBound == other.HighBound;
        }

        public static bool operator ==(BseRange lhs, BseRange rhs)
        {
            // Null-safe value comparison.
            return object.Equals(lhs, rhs);
        }

        public static bool operator !=(BseRange lhs, BseRange rhs)
        {
            return !object.Equals(lhs, rhs);
        }
        public override int GetHashCode()
        {
            // Value hash, so equal ranges hash alike and hashed collections match them by value.
            return unchecked((LowBound * 397) ^ HighBound);
        }
    }
}
