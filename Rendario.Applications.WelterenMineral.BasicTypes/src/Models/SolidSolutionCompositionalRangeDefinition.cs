/*
 * Defines how a solid solution is divided into compositional ranges, and holds the mineral
 * vertices that anchor those ranges as a JSON list of Guids in VertexStore. Vertex ids are decoded
 * lazily into a cache and can be resolved into MineralId values against a mineral database.
 * Identity rests on Id alone. The constructors that take a SolidSolution derive Id from its name
 * and Series flag, and equality and hashing compare only that Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
	[Table("SolidSolutionCompositionalRangeDefinition")]
	public class SolidSolutionCompositionalRangeDefinition : IEquatable<SolidSolutionCompositionalRangeDefinition>
	{
		[NotMapped]
		private List<Guid> _vertexDefinitionCache;

		[Obsolete]
		public SolidSolutionCompositionalRangeDefinition()
		{
			ReducedSolidSolutionSeries = false;
		}

		public SolidSolutionCompositionalRangeDefinition(SolidSolution solidSolution)
		{
			// Series solutions get their id from a separate GuidUtility derivation from non-series
			// ones; both are keyed by the solution name.
			Id = solidSolution.Series
				? GuidUtility.CreateSolidSolutionSeriesCompositionalRangeDefinitionGuid(solidSolution.Name)
				: GuidUtility.CreateSolidSolutionCompositionalRangeDefinitionGuid(solidSolution.Name);
			SolidSolution = solidSolution;
			CompositionalRanges = new List<CompositionalRange>();
			SolidSolutionId = solidSolution.Guid;
			ReducedSolidSolutionSeries = false;
		}

		public SolidSolutionCompositionalRangeDefinition(SolidSolution solidSolution, List<CompositionalRange> compositionalRanges)
		{
			// The Id follows the Series flag, as in the constructor above.
			Id = solidSolution.Series
				? GuidUtility.CreateSolidSolutionSeriesCompositionalRangeDefinitionGuid(solidSolution.Name)
				: GuidUtility.CreateSolidSolutionCompositionalRangeDefinitionGuid(solidSolution.Name);
			SolidSolution = solidSolution;
			CompositionalRanges = compositionalRanges;
			SolidSolutionId = solidSolution.Guid;
			ReducedSolidSolutionSeries = false;
		}

		[Obsolete]
		public SolidSolutionCompositionalRangeDefinition(Guid id, SolidSolution solidSolution, List<CompositionalRange> compositionalRanges)
		{
			// The supplied id is used as given, and RecipeId and VertexStore are cleared
			// explicitly.
			Id = id;
			SolidSolution = solidSolution;
			SolidSolutionId = solidSolution.Guid;
			CompositionalRanges = compositionalRanges;
			RecipeId = null;
			VertexStore = null;
			ReducedSolidSolutionSeries = false;
		}

		[Key]
		public virtual Guid Id { get; protected set; }

		public virtual Guid SolidSolutionId { get; protected set; }

		[ForeignKey("SolidSolutionId")]
		public virtual SolidSolution SolidSolution { get; protected set; }

		public virtual Guid? RecipeId { get; protected set; }

		public virtual string VertexStore { get; set; }

		public override string ToString()
		{
			// SolidSolution must be loaded, and reading the vertex count may trigger decoding of
			// VertexStore.
			return RecipeId.HasValue
				? $"SSCR: {SolidSolution.Name} - [{MineralVertices.Count}] verticies, {RecipeId.Value} recipe"
				: $"SSCR: {SolidSolution.Name} - [{MineralVertices.Count}] verticies (no recipe)";
		}


        #region mineral access

        static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented
        };

        // access to the underlying storage for 'normal uses'
        public IReadOnlyCollection<Guid> MineralVertices
        {
            get
            {
                if (_vertexDefinitionCache == null)
                {
                    _vertexDefinitionCache = VertexStore != null
                    ? JsonConvert.DeserializeObject<List<Guid>>(VertexStore, SerializerSettings)
                    : null;
                    // A list of exactly two vertices is reversed once, when the cache is filled,
                    // so a stored [A, B] reads back as [B, A]; lists of any other length keep
                    // their stored order.
                    if (_vertexDefinitionCache != null && _vertexDefinitionCache.Count == 2)
                        _vertexDefinitionCache.Reverse();
                }
                // With no VertexStore a fresh empty list is returned and nothing is cached, so a
                // VertexStore assigned later is still picked up.
                return _vertexDefinitionCache ?? new List<Guid>();
            }
        }

		/// <summary>
		/// Can be used in automated tests only
		/// </summary>
		[Obsolete]
		[NotMapped]
		public List<Guid> MineralVerticesForTesting
		{
			// Reads and writes the cache directly, bypassing VertexStore and the two-vertex
			// reversal.
			get => _vertexDefinitionCache;
			set => _vertexDefinitionCache = value;
		}

        /// <summary>
        /// Wraps a bare Guid so it can stand in where a MineralId.IIdSource is required.
        /// </summary>
        private class MineralIdAdapter : MineralId.IIdSource
        {
            internal MineralIdAdapter(Guid g)
            {
                Guid = g;
            }
            public Guid Guid { get; }
        }

        /// <summary>
        /// Guids the database cannot resolve are skipped, so the result can be shorter than
        /// MineralVertices; the remaining ids keep their order.
        /// </summary>
        public IList<MineralId> Vertices(IMineralDatabase mineralDatabase)
        {
            var list = new List<MineralId>();
            foreach (var mineralGuid in MineralVertices)
            {
                MineralId mid;
                if (mineralDatabase.TryGetMineralId(mineralGuid, out mid))
                    list.Add(mid);
            }
            return list;
        }

        #endregion


		/// <summary>
		/// Not mapped, and set false by every constructor. SetToReducedSolidSolutionSeries is the
		/// only way to set it, and nothing sets it back.
		/// </summary>
		[NotMapped]
		public bool ReducedSolidSolutionSeries { get; private set; }

		public void SetToReducedSolidSolutionSeries()
		{
			ReducedSolidSolutionSeries = true;
		}

		public virtual List<CompositionalRange> CompositionalRanges { get; protected set; }

		[NotMapped]
		public CompositionalRange EntireRange
		{
			// Single throws InvalidOperationException unless exactly one range has EntireRangeFlag
			// set; CompositionalRanges must not be null.
			get { return CompositionalRanges.Single(r => r.EntireRangeFlag); }
		}

		public bool HasTemplateDefinition
		{
			get { return MineralVertices != null && MineralVertices.Any(); }
		}

		/// <summary>
		/// Casting to object avoids recursing into this operator. Two nulls are equal, a null left
		/// side is unequal, and otherwise Equals decides by Id.
		/// </summary>
		public static bool operator ==(SolidSolutionCompositionalRangeDefinition obj1, SolidSolutionCompositionalRangeDefinition obj2)
		{
			if ((object)obj1 == null && (object)obj2 == null)
				return true;
			if ((object)obj1 == null)
				return false;
			return obj1.Equals(obj2);
		}

		public static bool operator !=(SolidSolutionCompositionalRangeDefinition obj1, SolidSolutionCompositionalRangeDefinition obj2)
		{
			return !(obj1 == obj2);
		}

		public bool Equals(SolidSolutionCompositionalRangeDefinition other)
		{
			if (other == null)
				return false;
			return (Id.Equals(other.Id));
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (ReferenceEquals(this, obj))
				return true;
			// Runtime types must match exactly here, whereas the typed Equals compares Id only.
			if (obj.GetType() != GetType())
				return false;
			return Equals(obj as SolidSolutionCompositionalRangeDefinition);
		}

		public override int GetHashCode()
		{
			// The hash comes from Id, matching Equals.
			return Id.GetHashCode();
		}
	}
}
