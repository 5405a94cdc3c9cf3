/*
 * Declares a loaded recipe's mineral reference data: its validation outcome, its SEM
 * configuration, mineral database variations, element and mineral spectra, solid solution and
 * compositional range definitions, element colours, and the settings for unclassified pixels. Its
 * four methods push this data into the analysers, calibrations and mineral or element databases
 * that are passed to them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using Color = System.Drawing.Color;

namespace Rendario.Applications.WelterenMineral.Database.MineralReferenceData
{
	public interface IMineralReferenceData
	{
		/// <summary>
		/// A single error string; warnings are kept separately as a list.
		/// </summary>
		string ValidationError { get; }
		IList<string> ValidationWarnings { get; }

		ISemConfiguration SemConfiguration { get; }

		IReadOnlyList<MineralDatabaseVariation> MineralDatabaseVariations { get; }
		bool GlobalMineralListReduction { get; }
		double GlobalMinBulkConcentration { get; }
		/// <summary>
		/// Keyed by int, in the same shape that IMineralCalculationService takes for its reference
		/// elements.
		/// </summary>
		IDictionary<int, ISpectrumForClassification<long>> ElementSpectra { get; }
		/// <summary>
		/// A read-only view holding plain ISpectrum values rather than spectra for classification.
		/// </summary>
		IReadOnlyDictionary<int, ISpectrum> ReferenceElementsFromDatabase { get; }
		/// <summary>
		/// Keyed by MineralVariationIdStandard rather than by Mineral.
		/// </summary>
		IDictionary<MineralVariationIdStandard, ISpectrumForClassification<long>> MineralSpectra { get; }
		IEnumerable<SolidSolutionSpecification> SolidSolutionsForAnalyser { get; }
		IReadOnlyList<ISolidSolution> SolidSolutions { get; }
		IReadOnlyList<SolidSolutionCompositionalRangeDefinition> SolidSolutionCompositionalRanges { get; }
		IReadOnlyList<CompositionalRangeAssay> CompositionalRangeAssays { get; }
		IReadOnlyList<SumSpectrumMetadata> SumSpectraMetadata { get; }
		IEnumerable<ElementExchangeGroupVariation> ElementExchangeGroups { get; }
		IReadOnlyDictionary<int, ElementColour> ElementalColours { get; }
		IEnumerable<int> DefaultDisplayElementalColours { get; }
		string RecipeName { get; }

		/// <summary>
		/// Resolves to System.Drawing.Color through the alias in the using directives.
		/// </summary>
		Color UnclassifiedColour { get; }
		double UnclassifiedDensity { get; }
		SolidSolutionCompositionalRangeDefinition BackgroundMineralDefinition { get; }
		double UnclassifiedSpectralMatchThreshold { get; }
		double LowCountPhotonThreshold { get; }
		bool RemoveLowCountXrays { get; }
		double ReferenceElementZeroPeakCountsPerSecond { get; }

		/// <summary>
		/// Takes both analysers and both calibrations in one call.
		/// </summary>
		void ApplyToAnalyzers(IWelterenMineralAnalyser mineralAnalyser, IElementalAnalyser elementalAnalyser, IEdsSystemCalibration calibrationData, IEdsDetectorCalibration edsDetectorCalibration);

		void UpdateMineralDatabase(IMineralDatabase mineralDatabase);

		void UpdateMineralDatabaseColoursAndProperties(IMineralDatabase mineralDatabase);

		void UpdateElementDatabase(IElementDatabase elementDatabase);
	}
}
