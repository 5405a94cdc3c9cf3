using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Welteren.Report.Query.Common.Calculations
{
	/// <summary>
	/// Used to calculate liberation of particles.
	/// </summary>
	public class LiberationFactory : LiberationBaseFactory
	{
		private const double minHistogramValue = 0.0;

		private const double maxHistogramValue = 1.0;

		private int _numHistogramBins;

		/// <summary>
		/// property for holding the number of histogram bins used to create the histograms.
		/// </summary>
		/// <remarks>
		/// Don't set this directly. Instead use the property. This is used to keep the histogram bins in sync.
		/// </remarks>
		public int NumHistogramBins
		{
			get
			{
				return _numHistogramBins;
			}
			set
			{
				// Zero or negative bin counts are rejected before any bins are built, so
				// HistogramBins always matches a valid count.
				if (value <= 0)
				{
					throw new ArgumentOutOfRangeException("Must be greater than 0");
				}
				_numHistogramBins = value;
				// The bins span the full 0.0 to 1.0 liberation range; with the default of 20 bins
				// each bin is 0.05 wide.
				HistogramBins = ArrayFactory.CreateBins(0.0, 1.0, _numHistogramBins, ArrayFactory.HistogramBinSpacing.Linear);
			}
		}

		/// <summary>
		/// Property for holding the histogram bins used to generate the histograms.
		/// </summary>
		public IList<double> HistogramBins
		{
			get;
			private set;
		}

		/// <summary>
		/// Property to describe the number of threads used for computation.
		/// </summary>
		public int Threads
        {
			get;
			set;
        } = Environment.ProcessorCount;

		/// <summary>
		/// Initializes a new instance of the <see cref="LiberationFactory"/> class.
		/// </summary>
		/// <param name="particles"></param>
		public LiberationFactory(ISecondaryParticles particles):
			base(particles)
		{
			// Going through the property rather than the field makes sure HistogramBins is created
			// at construction time.
			NumHistogramBins = 20;
		}

		/// <summary>
		/// Calculates liberation of the particles in the based-in particles list
		/// </summary>
		/// <remarks>
		/// This is an intensive method and may require extensive runtimes if there are many particles.
		/// </remarks>
		public SecondaryLiberationReport CalculateLiberation(int particlesToSkip = 0, int maxParticles = int.MaxValue)
		{
			var secondaryListEntryIds = _allParticles.SecondaryList.ReportingGroups.Keys;
			var liberation = new Dictionary<LiberationReportType, Dictionary<SecondaryListEntryId, HistogramNonLinear>>
			{
				{ LiberationReportType.Area, CreateLiberationHistograms(secondaryListEntryIds, HistogramBins)},
				{ LiberationReportType.Perimeter, CreateLiberationHistograms(secondaryListEntryIds, HistogramBins) },
			};
			// This takes the first histogram of the first report type, so it depends on the
			// dictionary enumerating in insertion order and on at least one reporting group
			// existing; an empty group list makes First throw.
			var lockingResults = liberation.First().Value.First().Value;

			var processedParticles = new ConcurrentDictionary<ParticleId, bool>();
			// The counter is reset before the loop so repeated calls on the same factory start
			// again from zero.
			_particlesProcessedForReport = 0;
			// Histograms are shared across threads, so AddValue on HistogramNonLinear must be able
			// to handle concurrent calls.
			Parallel.ForEach(_allParticles.Particles.Skip(particlesToSkip).Take(maxParticles), new ParallelOptions { MaxDegreeOfParallelism = Threads }, (reportingParticle, loopState) =>
			{
				// Particles are recorded as they are visited, so the report lists every particle
				// the loop reached, including those with no minerals.
				processedParticles.AddOrUpdate(reportingParticle.Id, true, (_, __) => true);
				var particleComposition = ComputeMineralProportionsInParticleRelativeToPopulation(reportingParticle, reportingParticle.MineralsWithinParticleIds);
				// Each particle adds one weighted sample per mineral to both the area and the
				// perimeter histograms.
				foreach (var reportingType in EnumExtensions.GetValues<LiberationReportType>())
				{
					var lockingFunctor = ParticleLiberationFunctorLookup[reportingType];
					var histogramResults = liberation[reportingType];
					foreach (var keyValuePair in particleComposition)
					{
						var mineralId = keyValuePair.Key;
						var mineralPercent = keyValuePair.Value;
						var lockingPercent = lockingFunctor(reportingParticle, mineralId);
						// This indexer throws if a mineral in the particle is not a reporting
						// group key, since histograms are created only for those ids.
						histogramResults[mineralId].AddValue(lockingPercent.Value, mineralPercent.Value);
					}
				}
			});

			
			//Strip the empty values out of the result collections. 
			foreach (var type in EnumExtensions.GetValues<LiberationReportType>())
			{
				var liberationResult = liberation[type];
				// Minerals that never appeared in any particle leave all-zero histograms and are
				// dropped here.
				RemoveEmptyResults(liberationResult);
			}
			var liberationResults = liberation.ToDictionary(o => o.Key,
															o => (IReadOnlyDictionary<SecondaryListEntryId, HistogramNonLinear>)o.Value);
			return new SecondaryLiberationReport(_allParticles, liberationResults, lockingResults, processedParticles.Keys);
		}

		/// <summary>
		/// Removes the empty results from the passed dictionary
		/// </summary>
		/// <param name="lockingResult"></param>
		/// <returns></returns>
		private Dictionary<SecondaryListEntryId, Dictionary<LockingLiberationCategory, Percentage>> RemoveEmptyResults(Dictionary<SecondaryListEntryId, ConcurrentDictionary<LockingLiberationCategory, Percentage>> lockingResult)
		{
			var filtered = lockingResult
				.Where(o => o.Value.Values.Sum() > Percentage.Zero())
				.ToDictionary(o => o.Key,
					o => o.Value.ToDictionary(x => x.Key, x => x.Value));
			return filtered;
		}

		/// <summary>
		/// Removes all histograms that only carry zeroes in their Y bins.
		/// </summary>
		/// <param name="liberationResult"></param>
		private static void RemoveEmptyResults(Dictionary<SecondaryListEntryId, HistogramNonLinear> liberationResult)
		{
			var idsToRemove = new HashSet<SecondaryListEntryId>();
			foreach (var keyValuePair in liberationResult)
			{
				// An exact zero test is enough because weights are only ever added; any real
				// sample makes the sum positive.
				if (keyValuePair.Value.Y.Sum() == 0.0)
				{
					idsToRemove.Add(keyValuePair.Key);
				}
			}

			// Removal happens after the loop, because changing a dictionary while enumerating it
			// throws.
			idsToRemove.ForEach(id => liberationResult.Remove(id));
		}

		/// <summary>
		/// Creates liberation histograms
		/// </summary>
		/// <param name="secondaryListEntryIds"></param>
		/// <param name="histogramBins"></param>
		/// <returns></returns>
		private static Dictionary<SecondaryListEntryId , HistogramNonLinear > CreateLiberationHistograms(IEnumerable<SecondaryListEntryId> secondaryListEntryIds, IList<double> histogramBins)
		{
			// All histograms share one array copy of the bins, taken once per report type.
			var bins = histogramBins.ToArray();
			return
				secondaryListEntryIds.ToDictionary(id => id, id => new HistogramNonLinear(bins));
		}
	}
}
