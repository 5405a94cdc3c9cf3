using Rendario.Applications.WelterenMineral.Report.Query.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query.Common.Calculations
{
	/// <summary>
	/// Simple class for categorizing the constituents of a particle into their respective <see cref="LockingLiberationCategory"/> types.
	/// </summary>
	internal class ParticleConstituents
	{
		public enum ConstituentType
		{
			Major,
			Minor
		}

		/// <summary>
		/// Gets the set of major constituents within the particle.
		/// </summary>
		private HashSet<SecondaryListEntryId> MajorParticleConstituents { get; } = new HashSet<SecondaryListEntryId>();

		/// <summary>
		/// Gets the set of minor constituents within the particle.
		/// </summary>
		private HashSet<SecondaryListEntryId> MinorParticleConstituents { get; } = new HashSet<SecondaryListEntryId>();

		/// <summary>
		/// Gets a lookup of all the constituents in the particle by their categories.
		/// </summary>
		public Dictionary<ConstituentType, HashSet<SecondaryListEntryId>> ConstituentsByCategory { get; }

		/// <summary>
		/// Gets all the minerals that are contained within the particle.
		/// </summary>
		public IEnumerable<SecondaryListEntryId> AllMineralsInParticle => MajorParticleConstituents.Concat(MinorParticleConstituents);

		/// <summary>
		/// Gets the particle that this was sourced from.
		/// </summary>
		public IReportingParticle Source { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ParticleConstituents"/> class.
		/// </summary>
		/// <param name="lockingThreshold">
		/// The percentage threshold for what determines the major and minor categorizations.
		/// </param>
		/// <param name="particle">The particle for which the constituents will be categorized.</param>
		/// <param name="lockingFunc">A function which takes in a reporting particle and an ID to calculate the liberation between the two.</param>
		public ParticleConstituents(Percentage lockingThreshold,
							 		IReportingParticle particle,
							 		Func<IReportingParticle, SecondaryListEntryId, Percentage> lockingFunc)
		{
			ConstituentsByCategory = new Dictionary<ConstituentType, HashSet<SecondaryListEntryId>>
			{
				{ConstituentType.Major, MajorParticleConstituents},
				{ConstituentType.Minor, MinorParticleConstituents},
			};
			Source = particle;
			var allMineralIds = particle?.MineralsWithinParticleIds;
			// The first mineral is always placed in the major group, so this check guarantees that
			// group is never empty.
			if (allMineralIds == null || !allMineralIds.Any())
			{
				throw new ArgumentException("Expected to have >=1 grains in particle");
			}

			// Minerals are ordered largest share first, so the major group always holds the
			// dominant minerals.
			var sortedByInParticleComposition = allMineralIds
				.Select(id => new
				{
					Id = id,
					ParticlePercent = lockingFunc(particle, id)
				})
				.OrderByDescending(o => o.ParticlePercent.Value)
				.ToList();

			// Minerals go into the major group until their running total reaches the threshold.
			// The mineral that crosses the threshold is still counted as major.
			var constituentCategory = MajorParticleConstituents;
			var soFarInParticle = Percentage.Zero();

			foreach (var constituentInParticle in sortedByInParticleComposition)
			{
				constituentCategory.Add(constituentInParticle.Id);
				// The running total is updated in place with Add, so Percentage has to be mutable
				// for the threshold test to move on.
				soFarInParticle.Add(constituentInParticle.ParticlePercent);
				// Example: with a threshold of 80% and shares of 60, 25 and 15, the totals are 60
				// and then 85, so the first two minerals are major and the third is minor.
				if (soFarInParticle >= lockingThreshold)
				{
					//  More than the locking threshold has been collected, put everything in the minor category
					constituentCategory = MinorParticleConstituents;
				}
			}
		}

		/// <summary>
		/// Gets the locking status of a mineral in this particle, expressed as a <see cref="LockingLiberationCategory"/> based on which grouping
		/// the mineral with the passed id resides in.
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public LockingLiberationCategory GetLockingStatusBySecondaryListId(SecondaryListEntryId id)
		{
			if (MajorParticleConstituents.Contains(id))
			{
				return MajorConstituentLockingStatus;
			}

			if (MinorParticleConstituents.Contains(id))
			{
				return MinorConstituentLockingStatus;
			}

			// Asking about a mineral that is not in the particle throws instead of returning a
			// default category.
			throw new KeyNotFoundException($"Could not find mineral {id} in particle");
		}

		public LockingLiberationCategory GetLockingStatusByConstituentType(ConstituentType type)
		{
			switch (type)
			{
				case ConstituentType.Major:
					return MajorConstituentLockingStatus;
				case ConstituentType.Minor:
					return MinorConstituentLockingStatus;
			}

			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns what the liberation should be for any mineral in <see cref="MajorParticleConstituents"/>
		/// </summary>
		private LockingLiberationCategory MajorConstituentLockingStatus
		{
			get
			{
				switch (MajorParticleConstituents.Count)
				{
					case 1:
						return LockingLiberationCategory.Liberated;
					case 2:
						return LockingLiberationCategory.BinaryLocked;

					case 3:
						return LockingLiberationCategory.TernaryLocked;

					// Four or more major minerals count as complex locked.
					default:
						return LockingLiberationCategory.ComplexLocked;
				}
			}
		}

		/// <summary>
		/// Returns what the liberation should be for any mineral in <see cref="MinorParticleConstituents"/>
		/// </summary>
		[SuppressMessage("ReSharper", "CSharpWarnings::CS1717")]
		private LockingLiberationCategory MinorConstituentLockingStatus
		{
			get
			{
				// A minor mineral is counted as locked together with all the major minerals. For
				// example, two majors give a count of 3, which is TernaryLocked.
				switch (MajorParticleConstituents.Count + 1)
				{
					case 1:
						// This case cannot be reached, because the major group always holds at
						// least one mineral.
						throw new InvalidOperationException("The major constituents is always expected to contain 1 grain");
					case 2:
						return LockingLiberationCategory.BinaryLocked;

					case 3:
						return LockingLiberationCategory.TernaryLocked;

					default:
						return LockingLiberationCategory.ComplexLocked;
				}
			}
		}
	}
}
