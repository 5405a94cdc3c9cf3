// Stand-in for the host library Rendario.Applications.Perseus.Base.Types (Maps): the length, angle, position and
// field-of-view value types and the generic event args the plug-in interfaces and plug-ins use.
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    [DataContract]
    public struct Length : IEquatable<Length>
    {
        public static readonly Length Empty = new Length();

        [DataMember]
        public double Meters { get; private set; }

        public static Length FromMeters(double meters)
        {
            return new Length { Meters = meters };
        }

        public bool Equals(Length other) => Meters.Equals(other.Meters);
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => Meters.GetHashCode();
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => Meters + " m";
    }

    [DataContract]
    public struct Angle : IEquatable<Angle>
    {
        public static readonly Angle Empty = new Angle();

        [DataMember]
        public double Radians { get; private set; }

        public static Angle FromRadians(double radians)
        {
            return new Angle { Radians = radians };
        }

        public bool Equals(Angle other) => Radians.Equals(other.Radians);
        public override bool Equals(object obj) => obj is Angle other && Equals(other);
        public override int GetHashCode() => Radians.GetHashCode();
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public override string ToString() => Radians + " rad";
    }

    /// <summary>A stage position: X, Y, Z as lengths, rotation R and the alpha/beta tilts AT, BT as angles; any may be unset.</summary>
    [DataContract]
    public class Position : IEquatable<Position>
    {
        public Position(Length x, Length y) : this(x, y, null, null, null, null)
        {
        }

        public Position(Length? x, Length? y, Length? z, Angle? r, Angle? at, Angle? bt)
        {
            X = x; Y = y; Z = z; R = r; AT = at; BT = bt;
        }

        /// <summary>Metres and radians.</summary>
        public Position(double? x, double? y, double? z, double? r, double? at, double? bt)
            : this(M(x), M(y), M(z), A(r), A(at), A(bt))
        {
        }

        private static Length? M(double? v) => v.HasValue ? Length.FromMeters(v.Value) : (Length?)null;
        private static Angle? A(double? v) => v.HasValue ? Angle.FromRadians(v.Value) : (Angle?)null;

        [DataMember] public Length? X { get; private set; }
        [DataMember] public Length? Y { get; private set; }
        [DataMember] public Length? Z { get; private set; }
        [DataMember] public Angle? R { get; private set; }
        [DataMember] public Angle? AT { get; private set; }
        [DataMember] public Angle? BT { get; private set; }

        public bool Equals(Position other) => !ReferenceEquals(other, null) && X == other.X && Y == other.Y && Z == other.Z
                                              && R == other.R && AT == other.AT && BT == other.BT;
        public override bool Equals(object obj) => Equals(obj as Position);
        public override int GetHashCode() => (X, Y, Z, R, AT, BT).GetHashCode();
        public static bool operator ==(Position a, Position b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        public static bool operator !=(Position a, Position b) => !(a == b);
        public override string ToString() => $"({X}, {Y}, {Z}, {R}, {AT}, {BT})";
    }

    /// <summary>A field of view on the stage.</summary>
    public class FovRectangle
    {
    }

    public class EventArgs : System.EventArgs
    {
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

namespace Maps.Common.Definitions.DataStructures
{
    /// <summary>A size of data in bytes.</summary>
    public struct DataSize
    {
        public long Bytes { get; set; }
    }
}

namespace Maps.Common.Pyramid
{
    /// <summary>The image pyramid of a layer (no member is called by the plug-ins).</summary>
    public class ImagePyramid
    {
    }
}

namespace Maps.Common.Various
{
    /// <summary>A bitmap cache of the viewer (no member is called by the plug-ins).</summary>
    public class PerseusBitmapCache
    {
    }
}
