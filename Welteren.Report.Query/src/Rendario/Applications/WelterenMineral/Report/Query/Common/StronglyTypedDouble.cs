/*
 * Base for unit-typed double wrappers. Each subclass T gets factory methods, value equality and
 * hashing, and arithmetic and comparison operators that return new T instances. Values enter only
 * through Create, which writes the private field on a fresh new T(). The internal Add and Multiply
 * change an instance in place, so every holder of a shared instance, such as a running total, sees
 * the change.
 */
using System;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common
{

    // I could have used a struct for these - but then people initialize them with Forty Two() and then everything sucks
    // So its better to use them as are.
    public abstract class StronglyTypedDouble<T> : IEquatable<StronglyTypedDouble<T>>
        where T : StronglyTypedDouble<T>, new()
    {

        // I've tried to be very restrictive about the pathways to converting doubles into these.

        protected static readonly Random r = new Random();

        /// <summary>
        /// Only Add and Multiply change this after Create. GetHashCode depends on it, so changing
        /// an instance used as a dictionary or set key breaks lookups for that key.
        /// </summary>
        private double _value;
        public double Value { get {return _value; } }

        public static T CreateAnonymous()
        {
            // The result lies in [0, double.MaxValue) because Random.NextDouble returns a value
            // from 0 up to but not including 1.
            return Create(double.MaxValue*r.NextDouble());
        }

        public static T Create(double d)
        {
            // This needs T's parameterless constructor through the new() constraint. The field is
            // set after construction, so a subclass constructor always sees 0.
            var created = new T();
            created._value = d;
            return created;
        }
        public static T Zero()
        {
            return Create(0);
        }

        protected StronglyTypedDouble()
        {
        }

        public bool Equals(StronglyTypedDouble<T> other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (ReferenceEquals(this, null))
                return false;

            if (ReferenceEquals(other, null))
                return false;

            // Under == a NaN never equals itself, so this case makes two NaN wrappers equal and
            // keeps Equals reflexive.
            if (double.IsNaN(other.Value) && double.IsNaN(Value))
                return true;

            // The comparison is exact: wrappers made from 0.1 + 0.2 and from 0.3 are not equal.
            return other.Value == Value;
        }
        /// <summary>
        /// Null-aware: two nulls are equal, and a null never equals a non-null instance.
        /// </summary>
        public static bool operator ==(StronglyTypedDouble<T> obj1, StronglyTypedDouble<T> obj2)
        {
            if (ReferenceEquals(obj1, obj2))
                return true;

            if (ReferenceEquals(obj1, null))
                return false;

            if (ReferenceEquals(obj2, null))
                return false;

            return obj1.Equals(obj2);
        }

        public static bool operator !=(StronglyTypedDouble<T> obj1, StronglyTypedDouble<T> obj2)
        {
            return !(obj1 == obj2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so a wrapper never equals an object of a
            // different class.
            if (obj.GetType() != GetType()) return false;
            return Equals(obj as StronglyTypedDouble<T>);
        }

        public override int GetHashCode()
        {
            // Adding the type's hash makes equal values of different unit types likely to hash
            // differently.
            return typeof(T).GetHashCode() + Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        /// <summary>
        /// Only a.Value is read, and a is left unchanged.
        /// </summary>
        internal void Add(T a)
        {
            // we have some dictionaries that we want to sum
            _value += a.Value;
        }

        /// <summary>
        /// Scales this instance in place, like Add.
        /// </summary>
        internal void Multiply(double factor)
        {
            _value *= factor;
        }

        // I have to forget 'addition doesn't need to be in generics because it just makes 
        // code donw below so much easier' because reasons.
        public static T operator +(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            // Null counts as a missing term: null + 2 gives a new T holding 2, not the same
            // instance, and null + null gives null.
            if (a == null && b == null)
                return null;

            if (b == null)
                return Create(a.Value);
            
            if (a == null)
                return Create(b.Value);

            return Create(a.Value + b.Value);
        }

        public static T operator -(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            // Unlike +, this and the operators below read Value from both operands, so a null
            // operand throws NullReferenceException.
            return Create(a.Value - b.Value);
        }

        public static T operator *(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            // The result is a T, so multiplying two values of one unit type gives that same type
            // holding the raw product.
            return Create(a.Value * b.Value);
        }

        public static T operator /(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            return Create(a.Value / b.Value);
        }
        /// <summary>
        /// Division follows double rules: 5 / 0 gives positive infinity and 0 / 0 gives NaN, with
        /// no exception.
        /// </summary>
        public static T operator /(StronglyTypedDouble<T> a, double b)
        {
            return Create(a.Value / b);
        }
        public static T operator /(double a, StronglyTypedDouble<T> b)
        {
            return Create(a / b.Value);
        }
        public static T operator %(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            return Create(a.Value % b.Value);
        }

        public static bool operator <(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            // Any comparison involving NaN returns false, for both < and >.
            return a.Value < b.Value;
        }

        public static bool operator <=(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            return a.Value <= b.Value;
        }

        public static bool operator >(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            return a.Value > b.Value;
        }

        public static bool operator >=(StronglyTypedDouble<T> a, StronglyTypedDouble<T> b)
        {
            return a.Value >= b.Value;
        }
    }
}
