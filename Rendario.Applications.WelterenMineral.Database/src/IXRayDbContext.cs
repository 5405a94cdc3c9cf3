/*
 * Declares the two context contracts of the database layer. IMreDbContext gives the mineral
 * reference sets and saving; IXRayDbContext extends it with the sets of one measurement, the bulk
 * writer, connection access and maintenance calls. Both are disposable, so whoever holds a context
 * must dispose it. Bulk writing relies on more than this contract: the bulk writers cast the
 * context to an Entity Framework DbContext, read its connection and ConnectionMode to open a
 * second context on the same connection, and enlist in the transaction that
 * OpenConnectionAndBeginTransaction returns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Collections;
using System.Threading;
using System.Linq.Expressions;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.ParticlesSeparation;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Spectrum;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using System.Data.Entity.ModelConfiguration.Conventions;


namespace Rendario.Applications.WelterenMineral.Database
{
	/// <summary>
	/// The mineral reference data of a database: minerals, their spectra, recipes and palettes.
	/// </summary>
	public interface IMreDbContext : IDisposable
	{
		/// <summary>
		/// Some sets are typed IDbSet and others DbSet. Only the DbSet ones offer members such as
		/// AddRange and RemoveRange, so changing a declared type changes what callers can use.
		/// </summary>
		IDbSet<MineralProperty> MineralPropertyList { get; }

		IDbSet<ElementColour> ElementColourList { get; }

		DbSet<Mineral> MineralsList { get; }

		DbSet<MineralGrouping> MineralGroupingsList { get; }

		IDbSet<GroupingLevel> GroupingLevelList { get; }

		DbSet<MineralReferenceSpectrum> MineralReferenceSpectra { get; }

		DbSet<ElementReferenceSpectrum> ElementReferenceSpectra { get; }

		DbSet<ColorPaletteCategoryAssociation> ColorPaletteCategoryAssociationList { get; }

		DbSet<ElementPalette> ElementPalettes { get; }

		DbSet<ElementalVariation> ElementVariationsList { get; }

		DbSet<MineralComponent> MineralComponentsList { get; }

		DbSet<Recipe> RecipesList { get; }

		DbSet<RuleSet> RuleSetsList { get; }

		DbSet<SolidSolution> SolidSolutionsList { get; }

		DbSet<SolidSolutionCompositionalRangeDefinition> SolidSolutionCompositionalRangeList { get; }

		DbSet<PropertyDescriptor> PropertyDescriptorsList { get; }

		DbSet<Palette> PalettesList { get; }

		DbSet<MreSpectrumProperty> SpectrumPropertyList { get; }

		DbSet<Category> CategoriesList { get; }

		System.Data.Entity.IDbSet<CompositionalRange> CompositionalRanges { get; }

		DbSet<SumSpectrumMetadata> SumSpectrumMetadata { get; }

		DbSet<CompositionalRangeAssay> CompositionalRangeAssays { get; }

		int SaveChanges();

		bool HasChanges();
	}

	/// <summary>
	/// A context on one measurement (or reference) database, as XRayDbContext offers it.
	/// </summary>
	public interface IXRayDbContext : IMreDbContext
	{
		IDbSet<TileSetIdLookup> TileSetIdLookup { get; }

		IDbSet<TileSet> TileSets { get; }

		IDbSet<Fiducial> Fiducials { get; }

		IDbSet<StagePosition> StagePositions { get; }

		IDbSet<TileSetResults> TileSetsResults { get; }

		/// <summary>
		/// Each row holds the settings as an XML string and the splitter name, tied to a tile set
		/// through TileSet_Id.
		/// </summary>
		IDbSet<BasicTypes.Models.SegmentationSettings.SegmentationSettings> AcquisitionSegmentationSettings { get; }

		/// <summary>
		/// AcquisitionDurationSeconds is nullable, so a row may exist without a duration.
		/// </summary>
		IDbSet<MeasurementDuration> MeasurementDurationData { get; }

		IDbSet<MeasuredPoint> MeasuredPoints { get; }

		/// <summary>
		/// Each tile row gets a new Guid Id when built in code; its visible parts point back at it
		/// through AcquisitionTileId.
		/// </summary>
		IDbSet<AcquisitionTile> AcquisitionTiles { get; }

		IDbSet<AcquisitionTilePartVisible> AcquisitionTilePartsVisible { get; }

		/// <summary>
		/// Bounds here are exclusive at MaxX and MaxY: a region with MinX 10 and MaxX 20 covers
		/// pixel columns 10 to 19.
		/// </summary>
		IDbSet<MeasurementPointGlobalPosition> MeasurementPointGlobalPosition { get; }

		IDbSet<MeasuredPointSpatialLookup> MeasuredPointsLookup { get; }

		/// <summary>
		/// ParticleId is null for a measured point outside every particle; the key is the measured
		/// point, so each point has at most one row.
		/// </summary>
		IDbSet<MeasuredPointParticleLookup> MeasuredPointParticleLookup { get; }

		/// <summary>
		/// Keyed by tile set and action together, so a tile set holds each action at most once,
		/// with a single Parameter string.
		/// </summary>
		DbSet<ReclassifyActions> RequestedReclassifyActions { get; }

		/// <summary>
		/// The entity has only a protected constructor and protected setters, so rows are read
		/// through this set, not created.
		/// </summary>
		IDbSet<MeasurementSizeView> MeasurementSizeView { get; }

		/// <summary>
		/// Keyed by grain and atomic number, so a second weight percent for the same element of the
		/// same grain collides on the key.
		/// </summary>
		DbSet<GrainElementQuant> GrainElementQuants { get; }

		IDbSet<QuantifiedElement> QuantifiedElements { get; }

		IDbSet<ParticleCompositionProperty> ParticleCompositionProperties { get; }

		System.Data.Entity.IDbSet<ModalMinRecord> ModalMinRecords { get; }

		DbSet<ModalMinRoiRecord> RoiModalMinRecords { get; }

		DbSet<MineralAssociationRecord> MineralAssociationRecords { get; }

		DbSet<SecondaryList> SecondaryLists { get; }

		DbSet<ReportingGroup> ReportingGroups { get; }

		DbSet<ReportingGroupEntry> ReportingGroupEntries { get; }

		DbSet<CompositionalRangeDeportment> CompositionalRangeDeportment { get; }

		System.Data.Entity.IDbSet<RegionOfInterest> RegionsOfInterest { get; }

		System.Data.Entity.IDbSet<PixelClassification> PixelClassifications { get; }

		System.Data.Entity.IDbSet<PixelClassificationSpatialLookup> PixelClassificationLookup { get; }

		System.Data.Entity.IDbSet<ParticleProperties> ParticleProperties { get; }

		System.Data.Entity.IDbSet<GrainAssociation> GrainAssociations { get; }

		DbSet<Particle> ParticlesWithBackground { get; }

		System.Data.Entity.IDbSet<Grain> GrainsWithBackground { get; }

		System.Data.Entity.IDbSet<GrainProperties> GrainProperties { get; }

		System.Data.Entity.IDbSet<ParticleMineralProperty> ParticleMineralProperties { get; }

		System.Data.Entity.IDbSet<ParticleFragment> ParticleFragments { get; }

		DbSet<BseCalibrationReference> BseCalibrationList { get; }

		DbSet<BseCalibrationEntry> BseCalibrationMeasurementList { get; }

		System.Data.Entity.IDbSet<ParticlesSeparationParametersEntry> ParticlesSeparationParams { get; }

		System.Data.Entity.IDbSet<ColorMinRecords> ColorMinRecordsList { get; }

		System.Data.Entity.IDbSet<ColorModalParticleMass> ColorModalParticleMassList { get; }

		System.Data.Entity.IDbSet<ElementalAssay> ElementalAssayList { get; }

		System.Data.Entity.IDbSet<ElementalParticleAssay> ElementalParticleAssayList { get; }

		System.Data.Entity.IDbSet<ElementalParticleDeportment> ElementalParticleDeportmentList { get; }

		System.Data.Entity.IDbSet<MineralParticleLiberation> MineralParticleLiberationList { get; }

		System.Data.Entity.IDbSet<ParticleFilter> ParticleFilterList { get; }

		System.Data.Entity.IDbSet<ParticleLiberation> ParticleLiberationList { get; }

		System.Data.Entity.IDbSet<ParticleSize> ParticleSizeList { get; }

		System.Data.Entity.IDbSet<GrainSize> GrainSizeList { get; }

		/// <summary>
		/// When this is the BatchAcquisitionWriter class, queued points and quantified elements
		/// reach the database only at its Dispose, in one transaction of their own.
		/// </summary>
		IBatchAcquisitionWriter BatchAcquisitionWriter { get; }

		IDbConnection DbConnection { get; }

		/// <summary>
		/// The bulk writers pass this mode on when they open their own context on the same
		/// connection, so that context opens in the same mode.
		/// </summary>
		DbConnectMode ConnectionMode { get; }

		System.Data.Entity.Database Database { get; }

		DbContextConfiguration Configuration { get; }

		void ExecuteSql(string sql);

		void LogSQLStatements();

		void SetModelUnchanged(object model);

		void ClearParticleResults(IProgressDisplay progressDisplay);

		void ClearCalculatedResults(Guid measurementId, IProgressDisplay progressDisplay);

		bool CheckDatabaseContentsForInvalidParticleAssociationData();

		void SetupDatabaseTransactions(string progressStatusMessage = "", IProgressDisplay progressDisplay = null);

		void SetupLargePageSize();

		void UpdateTileSetId(Guid oldId, Guid newId);

		/// <summary>
		/// The caller owns the returned transaction. BatchAcquisitionWriter commits it after both
		/// writes and disposes it in a using block, and the bulk writers enlist their own contexts
		/// in it.
		/// </summary>
		IDbTransaction OpenConnectionAndBeginTransaction();

		Int64 GetRowCount<T>(string filter = null);
	}
}
