/*
 * Three value-type ids, each wrapping a uint and compared by that value alone, so they work as
 * dictionary keys and in == tests. ToString prefixes the value with the kind of id, and a default
 * instance holds 0.
 */
using System;

namespace ClassifiedResult.Id
{
    /// <summary>
    /// Identifies a tile of a data set.
    /// </summary>
    public struct TileId : IEquatable<TileId>
    {
        public TileId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public bool Equals(TileId other) => Value == other.Value;

        /// <summary>
        /// A boxed id of another kind never equals this one, even with the same Value: ParticleId 3
        /// is not equal to TileId 3.
        /// </summary>
        public override bool Equals(object obj) => obj is TileId other && Equals(other);

        /// <summary>
        /// Hashing the wrapped value puts equal ids in the same hash bucket, as Equals requires.
        /// </summary>
        public override int GetHashCode() => Value.GetHashCode();

        public static bool operator ==(TileId a, TileId b) => a.Equals(b);

        public static bool operator !=(TileId a, TileId b) => !a.Equals(b);

        public override string ToString() => $"Tile {Value}";
    }

    /// <summary>
    /// Identifies a particle of a data set; particles are numbered from 0 as they are found.
    /// </summary>
    public struct ParticleId : IEquatable<ParticleId>
    {
        public ParticleId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public bool Equals(ParticleId other) => Value == other.Value;

        /// <summary>
        /// As with TileId, only a boxed ParticleId can compare equal.
        /// </summary>
        public override bool Equals(object obj) => obj is ParticleId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public static bool operator ==(ParticleId a, ParticleId b) => a.Equals(b);

        public static bool operator !=(ParticleId a, ParticleId b) => !a.Equals(b);

        public override string ToString() => $"Particle {Value}";
    }

    /// <summary>
    /// Identifies a particle fragment within its tile.
    /// </summary>
    public struct ParticleFragmentId : IEquatable<ParticleFragmentId>
    {
        public ParticleFragmentId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public bool Equals(ParticleFragmentId other) => Value == other.Value;

        /// <summary>
        /// The same rule holds here: only a boxed ParticleFragmentId can compare equal.
        /// </summary>
        public override bool Equals(object obj) => obj is ParticleFragmentId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public static bool operator ==(ParticleFragmentId a, ParticleFragmentId b) => a.Equals(b);

        public static bool operator !=(ParticleFragmentId a, ParticleFragmentId b) => !a.Equals(b);

        public override string ToString() => $"Fragment {Value}";
    }
}
