// Stand-in for the host library Rendario.Applications.SAL (the stage abstraction layer's types) and the
// Maps.Common.Extensions conversions between its Position and the base-types Position.
using System.Runtime.Serialization;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.SAL
{
    /// <summary>A stage position in metres and radians, as the stage abstraction layer passes it (serializable for WCF).</summary>
    [DataContract]
    public class Position
    {
        public Position(double? x, double? y, double? z, double? r, double? alphaTilt, double? betaTilt)
        {
            X = x; Y = y; Z = z; R = r; AlphaTilt = alphaTilt; BetaTilt = betaTilt;
        }

        [DataMember] public double? X { get; private set; }
        [DataMember] public double? Y { get; private set; }
        [DataMember] public double? Z { get; private set; }
        [DataMember] public double? R { get; private set; }
        [DataMember] public double? AlphaTilt { get; private set; }
        [DataMember] public double? BetaTilt { get; private set; }

        public override bool Equals(object obj) => obj is Position p && X == p.X && Y == p.Y && Z == p.Z && R == p.R
                                                   && AlphaTilt == p.AlphaTilt && BetaTilt == p.BetaTilt;
        public override int GetHashCode() => (X, Y, Z, R, AlphaTilt, BetaTilt).GetHashCode();
        public override string ToString() => $"X={X} Y={Y} Z={Z} R={R} A={AlphaTilt} B={BetaTilt}";
    }

    /// <summary>The coordinate system a stage position is given in.</summary>
    public enum CoordinateSystem
    {
        Raw,
        Specimen
    }
}

namespace Maps.Common.Extensions
{
    using Rendario.Applications.SAL;

    public static class PositionExtensions
    {
        public static BaseTypes.Position ToBaseType(this Position position)
        {
            return new BaseTypes.Position(position.X, position.Y, position.Z, position.R, position.AlphaTilt, position.BetaTilt);
        }

        public static Position ToSal(this BaseTypes.Position position)
        {
            return new Position(position.X?.Meters, position.Y?.Meters, position.Z?.Meters, position.R?.Radians,
                position.AT?.Radians, position.BT?.Radians);
        }
    }
}
