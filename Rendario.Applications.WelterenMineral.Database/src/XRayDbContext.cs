/*
 * Exposes an Entity Framework 6 context over a SQLite connection, with entity sets for tile sets,
 * measured points, particles, grains, mineral definitions and report caches. Factory takes a read
 * lock for read-only contexts and a write lock for any other mode, and the context holds that lock
 * until Dispose releases it. SaveChanges writes only in Write mode. ClearParticleResults and
 * ClearCalculatedResults pass ordered raw SQL deletes to ClearBulkTablesImpl, which applies
 * connection settings through SetupDatabaseTransactions, runs every delete in one transaction and
 * then cycles the connection. Other helpers count rows, remap tile set ids, compact page size and
 * append EF's SQL to a log file.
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
	/// Implements both IXRayDbContext and IMreDbContext on one context, so acquisition data and
	/// mineral definition data share one connection, one change tracker and one lock.
	/// </summary>
	public class XRayDbContext: DbContext, IXRayDbContext, IMreDbContext
	{
		/// <summary>
		/// Lock handed in by Factory or the caller; the context takes ownership and disposes it as
		/// the last step of Dispose.
		/// </summary>
		private readonly IDisposable _dbLock;
		/// <summary>
		/// Target of LogSQL; each logged statement is appended to this file.
		/// </summary>
		private string _sqlLogFile;
		private List<DbEntityEntry> relationshipEntryToValidate;

		/// <summary>
		/// Does not take a lock itself; callers that bypass Factory must pass an already acquired
		/// lock, because Dispose will release it.
		/// </summary>
		public XRayDbContext(DbConnection connection, bool contextOwnsConnection, DbConnectMode connectMode, IDisposable dbLock):
			base(connection, contextOwnsConnection)
		{
			ConnectionMode = connectMode;
			_dbLock = dbLock;
			// Resolves to a file named sql.log in the current user's application data folder, so
			// every context in the process logs to the same file.
			_sqlLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "sql.log");
		}

		public IDbSet<TileSetIdLookup> TileSetIdLookup => Set<TileSetIdLookup>();

		public IDbSet<TileSet> TileSets => Set<TileSet>();

		public IDbSet<Fiducial> Fiducials => Set<Fiducial>();

		public IDbSet<StagePosition> StagePositions => Set<StagePosition>();

		public IDbSet<TileSetResults> TileSetsResults => Set<TileSetResults>();
		public IDbSet<BasicTypes.Models.SegmentationSettings.SegmentationSettings> AcquisitionSegmentationSettings => Set<BasicTypes.Models.SegmentationSettings.SegmentationSettings>();

		public IDbSet<MeasurementDuration> MeasurementDurationData => Set<MeasurementDuration>();

		public IDbSet<MeasuredPoint> MeasuredPoints => Set<MeasuredPoint>();

		public IDbSet<MeasuredPointParticleLookup> MeasuredPointParticleLookup => Set<MeasuredPointParticleLookup>();

		public DbSet<ReclassifyActions> RequestedReclassifyActions => Set<ReclassifyActions>();

		public IDbSet<MeasurementSizeView> MeasurementSizeView => Set<MeasurementSizeView>();

		public DbSet<GrainElementQuant> GrainElementQuants => Set<GrainElementQuant>();

		public IDbSet<AcquisitionTile> AcquisitionTiles => Set<AcquisitionTile>();

		public IDbSet<AcquisitionTilePartVisible> AcquisitionTilePartsVisible => Set<AcquisitionTilePartVisible>();

		public IDbSet<MeasurementPointGlobalPosition> MeasurementPointGlobalPosition => Set<MeasurementPointGlobalPosition>();

		public IDbSet<MineralProperty> MineralPropertyList => Set<MineralProperty>();

		public IDbSet<ElementColour> ElementColourList => Set<ElementColour>();

		public IDbSet<MeasuredPointSpatialLookup> MeasuredPointsLookup => Set<MeasuredPointSpatialLookup>();

		public IDbSet<QuantifiedElement> QuantifiedElements => Set<QuantifiedElement>();

		public IDbSet<ParticleCompositionProperty> ParticleCompositionProperties => Set<ParticleCompositionProperty>();

		/// <summary>
		/// Created on first access and reused for the lifetime of this context; Dispose disposes it
		/// before the base context.
		/// </summary>
		public IBatchAcquisitionWriter BatchAcquisitionWriter
		{
			get
			{
				if (batchAcquisitionWriter == null)
				{
					batchAcquisitionWriter = new BatchAcquisitionWriter(this);
				}

				return batchAcquisitionWriter;
			}
		}

		/// <summary>
		/// DoNotEnsureTransaction stops EF from wrapping the statement in a transaction of its own,
		/// so the SQL runs exactly as given on the current connection.
		/// </summary>
		public void ExecuteSql(string sql)
		{
			Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, sql);
		}

		public IDbConnection DbConnection => Database.Connection;

		public DbSet<Mineral> MineralsList => Set<Mineral>();

		public DbSet<MineralGrouping> MineralGroupingsList => Set<MineralGrouping>();

		public IDbSet<GroupingLevel> GroupingLevelList => Set<GroupingLevel>();

		public DbSet<MineralReferenceSpectrum> MineralReferenceSpectra => Set<MineralReferenceSpectrum>();

		public DbSet<ElementReferenceSpectrum> ElementReferenceSpectra => Set<ElementReferenceSpectrum>();

		public DbSet<ColorPaletteCategoryAssociation> ColorPaletteCategoryAssociationList => Set<ColorPaletteCategoryAssociation>();

		public DbSet<ElementPalette> ElementPalettes => Set<ElementPalette>();

		public DbSet<ElementalVariation> ElementVariationsList => Set<ElementalVariation>();

		public DbSet<MineralComponent> MineralComponentsList => Set<MineralComponent>();

		public DbSet<Recipe> RecipesList => Set<Recipe>();

		public DbSet<RuleSet> RuleSetsList => Set<RuleSet>();

		public DbSet<SolidSolution> SolidSolutionsList => Set<SolidSolution>();

		public DbSet<SolidSolutionCompositionalRangeDefinition> SolidSolutionCompositionalRangeList => Set<SolidSolutionCompositionalRangeDefinition>();

		public DbSet<PropertyDescriptor> PropertyDescriptorsList => Set<PropertyDescriptor>();

		public DbSet<Palette> PalettesList => Set<Palette>();

		public DbSet<MreSpectrumProperty> SpectrumPropertyList => Set<MreSpectrumProperty>();

		public DbSet<Category> CategoriesList => Set<Category>();

		public System.Data.Entity.IDbSet<ModalMinRecord> ModalMinRecords => Set<ModalMinRecord>();

		public DbSet<ModalMinRoiRecord> RoiModalMinRecords => Set<ModalMinRoiRecord>();

		public DbSet<MineralAssociationRecord> MineralAssociationRecords => Set<MineralAssociationRecord>();

		public DbSet<SecondaryList> SecondaryLists => Set<SecondaryList>();

		public DbSet<ReportingGroup> ReportingGroups => Set<ReportingGroup>();

		public DbSet<ReportingGroupEntry> ReportingGroupEntries => Set<ReportingGroupEntry>();

		public DbSet<SumSpectrumMetadata> SumSpectrumMetadata => Set<SumSpectrumMetadata>();

		public DbSet<CompositionalRangeAssay> CompositionalRangeAssays => Set<CompositionalRangeAssay>();

		public DbSet<CompositionalRangeDeportment> CompositionalRangeDeportment => Set<CompositionalRangeDeportment>();

		public System.Data.Entity.IDbSet<RegionOfInterest> RegionsOfInterest => Set<RegionOfInterest>();

		public System.Data.Entity.IDbSet<PixelClassification> PixelClassifications=> Set<PixelClassification>();

		public System.Data.Entity.IDbSet<PixelClassificationSpatialLookup> PixelClassificationLookup => Set<PixelClassificationSpatialLookup>();

		public System.Data.Entity.IDbSet<ParticleProperties> ParticleProperties => Set<ParticleProperties>();

		public System.Data.Entity.IDbSet<GrainAssociation> GrainAssociations => Set<GrainAssociation>();

		public DbSet<Particle> ParticlesWithBackground => Set<Particle>();

		public System.Data.Entity.IDbSet<Grain> GrainsWithBackground => Set<Grain>();

		public System.Data.Entity.IDbSet<GrainProperties> GrainProperties => Set<GrainProperties>();

		public System.Data.Entity.IDbSet<ParticleMineralProperty> ParticleMineralProperties => Set<ParticleMineralProperty>();

		public System.Data.Entity.IDbSet<ParticleFragment> ParticleFragments => Set<ParticleFragment>();

		public DbSet<BseCalibrationReference> BseCalibrationList => Set<BseCalibrationReference>();

		public DbSet<BseCalibrationEntry> BseCalibrationMeasurementList => Set<BseCalibrationEntry>();

		public System.Data.Entity.IDbSet<ParticlesSeparationParametersEntry> ParticlesSeparationParams => Set<ParticlesSeparationParametersEntry>();

		public System.Data.Entity.IDbSet<ColorMinRecords> ColorMinRecordsList => Set<ColorMinRecords>();

		public System.Data.Entity.IDbSet<ColorModalParticleMass> ColorModalParticleMassList => Set<ColorModalParticleMass>();

		public System.Data.Entity.IDbSet<ElementalAssay> ElementalAssayList => Set<ElementalAssay>();

		public System.Data.Entity.IDbSet<ElementalParticleAssay> ElementalParticleAssayList => Set<ElementalParticleAssay>();

		public System.Data.Entity.IDbSet<ElementalParticleDeportment> ElementalParticleDeportmentList => Set<ElementalParticleDeportment>();

		public System.Data.Entity.IDbSet<MineralParticleLiberation> MineralParticleLiberationList => Set<MineralParticleLiberation>();

		public System.Data.Entity.IDbSet<ParticleFilter> ParticleFilterList => Set<ParticleFilter>();

		public System.Data.Entity.IDbSet<ParticleLiberation> ParticleLiberationList => Set<ParticleLiberation>();

		public System.Data.Entity.IDbSet<ParticleSize> ParticleSizeList => Set<ParticleSize>();

		public System.Data.Entity.IDbSet<GrainSize> GrainSizeList => Set<GrainSize>();

		public System.Data.Entity.IDbSet<CompositionalRange> CompositionalRanges => Set<CompositionalRange>();

		/// <summary>
		/// Fixed at construction; SaveChanges checks it to decide whether writing is allowed.
		/// </summary>
		public DbConnectMode ConnectionMode { get; }

		/// <summary>
		/// Serialises appends from threads that call LogSQL at once, so lines from different
		/// statements do not interleave in the log file.
		/// </summary>
		private ReaderWriterLock logLock = new ReaderWriterLock();
		private BatchAcquisitionWriter batchAcquisitionWriter;

		/// <summary>
		/// ReadOnly gets a read lock; every other mode gets a write lock. The lock stays held
		/// inside the returned context until that context is disposed, so contexts must be disposed
		/// promptly or other writers stay blocked.
		/// </summary>
		public static XRayDbContext Factory(DbConnection connection, bool contextOwnsConnection, DbConnectMode connectMode, ReaderWriterLockSlimTrace readerWriterLock)
		{
			var anyLock = connectMode == DbConnectMode.ReadOnly ? readerWriterLock.AcquireReadLock() : readerWriterLock.AcquireWriteLock();

			return new XRayDbContext(connection, contextOwnsConnection, connectMode, anyLock);
		}



		/// <summary>
		/// Adds two custom conventions, then configures the relationships below explicitly where
		/// EF's own conventions would infer a different schema.
		/// </summary>
		protected override void OnModelCreating(DbModelBuilder modelBuilder)
		{
			modelBuilder.Conventions.Add(new NonPublicColumnAttributeConvention());
			modelBuilder.Conventions.Add(new ForeignKeyGuidNamingConvention());
			//Replaces table per type hierarchy with <<table per concrete type>>
			modelBuilder.Entity<MineralReferenceSpectrum>().Map(m => m.MapInheritedProperties());
			//Fix for simple join table generation
			modelBuilder.Entity<Mineral>().HasMany(m => m.ListCategories).WithMany(c => c.Minerals)
				.Map(t => t.ToTable("MineralCategories"));


			// One-to-zero-or-one: a PixelClassification cannot exist without its MeasuredPoint,
			// and a MeasuredPoint may have none.
			modelBuilder.Entity<MeasuredPoint>()
				.HasOptional(mp => mp.PixelClassification)
				.WithRequired(pc => pc.MeasuredPoint);

			// ParticleFragment is the principal and MaskData the dependent, and both ends are
			// required, so each fragment has exactly one mask row and the reverse.
			modelBuilder.Entity<ParticleFragment>()
				.HasRequired(e => e.MaskData)
				.WithRequiredPrincipal();
			modelBuilder.Entity<ParticleFragment>()
				.HasRequired(e => e.BSEData)
				.WithRequiredPrincipal();
			// Grain keeps the same required one-to-one pattern for its mask and its property data.
			modelBuilder.Entity<Grain>()
				.HasRequired(e => e.MaskData)
				.WithRequiredPrincipal();
			modelBuilder.Entity<Grain>()
				.HasRequired(e => e.PropertyData)
				.WithRequiredPrincipal();


			// GrainId is an optional foreign key, so a ModalMinRecord may exist without a grain.
			modelBuilder.Entity<Grain>()
				.HasMany(e => e.ModalMinRecords)
				.WithOptional(mm => mm.Grain)
				.HasForeignKey(g => g.GrainId);

			// Associations have no navigation back to Grain, but GrainId is required on each of
			// them.
			modelBuilder.Entity<Grain>()
				.HasMany(e => e.Associations)
				.WithRequired()
				.HasForeignKey(a => a.GrainId);

			// A TileSet may have no metadata, but metadata cannot exist without its TileSet.
			modelBuilder.Entity<TileSet>()
				.HasOptional(t => t.Metadata)
				.WithRequired();

			modelBuilder.Entity<Particle>().HasMany(e => e.Grains);

			modelBuilder.Entity<SolidSolutionCompositionalRangeDefinition>()
				.HasMany(s => s.CompositionalRanges);

			modelBuilder.Entity<CompositionalRange>()
				.HasRequired(c => c.SolidSolutionCompositionalRangeDefinition);

			// Needed for .Create or .Add OR this will hit you over the head:
			// System.InvalidOperationException: 'XRayDbContext.Configuration' failed validation for the following properties:
			modelBuilder.Build(new DbProviderInfo(XRayDbConfiguration.ProviderInvariant, "BinaryGuid=True"));
		}

		public bool HasChanges()
		{
			return ChangeTracker.HasChanges();
		}


		/// <summary>
		/// Returning false turns off entity validation for every entry, so SaveChanges sends
		/// changes without checking data annotation rules first.
		/// </summary>
		protected override bool ShouldValidateEntity(DbEntityEntry entityEntry)
		{
			return false;
		}

		/// <summary>
		/// Any mode other than Write throws here, so a read-only context can query and track
		/// entities but can never persist them.
		/// </summary>
		public override int SaveChanges()
		{
			// Prevent writing to database if we're not supposed to do it.
			if (ConnectionMode == DbConnectMode.Write)
			{
				return base.SaveChanges();
			}

			throw new InvalidOperationException("Cannot save in read-only mode");
		}

		/// <summary>
		/// After this call, EF passes every SQL statement it sends through LogSQL for as long as
		/// the context lives.
		/// </summary>
		public void LogSQLStatements()
		{
			Database.Log = LogSQL;
		}

		/// <summary>
		/// Opens, appends to and closes the file for each statement, so the log stays readable
		/// while the program keeps running.
		/// </summary>
		private void LogSQL(string sql)
		{
			try
			{
				// We want to be multi-threaded because a lot of other status messages are nuked to the single
				// status window in ImportWizard when writing lots of stuff to EF
				logLock.AcquireWriterLock(int.MaxValue);

				using (StreamWriter writer = File.AppendText(_sqlLogFile))
				{
					writer.WriteLine(sql);
				}
			}
			finally
			{
				logLock.ReleaseWriterLock();
			}
		}

		// These are needed for read-only mode
		public void SetModelUnchanged(object model) => Entry(model).State = EntityState.Unchanged;


		/// <summary>
		/// Commands run strictly top to bottom inside one transaction: grain records and grains go
		/// before particle properties, fragments and particles, and foreign key checks are turned
		/// off first and back on last.
		/// </summary>
		public void ClearParticleResults(IProgressDisplay progressDisplay)
		{
			var commandsToExecute = new[]
			{
				// Remove entire database tables used for cache
				Tuple.Create(RawSql.DisableForeignKeyConstraintForSqlite, "disable SQLite foreign key constraints"),
				Tuple.Create("DELETE FROM ModalMinRecords", "deleting grain mineralogy records"),
				Tuple.Create(RawSql.DeleteAllGrainAssociations, "deleting grain mineralogy associations"),
				Tuple.Create(RawSql.DeleteAllGrainProperties, "deleting grain properties"),
				Tuple.Create("DELETE FROM Grains", "deleting grains"),
				Tuple.Create(RawSql.DeleteAllParticleMineralProperties, "deleting particle mineral properties"),
				Tuple.Create(RawSql.DeleteParticleCompositionProperty, "deleting cached particle weight"),
				Tuple.Create("DELETE FROM ParticleProperty", "deleting particle properties"),
				Tuple.Create(RawSql.DeleteParticleFragmentPorosity, "deleting particle fragment porosity"),
				Tuple.Create("DELETE FROM ParticleFragments", "deleting particle fragments"),
				Tuple.Create("DELETE FROM Particles", "deleting all particles"),
				Tuple.Create(RawSql.EnableForeignKeyConstraintForSqlite, "enabling SQLite foreign key constraints")
			};
			ClearBulkTablesImpl(commandsToExecute, progressDisplay);
		}

		/// <summary>
		/// Clears cached reports, grains, pixel classifications and mineral definition tables,
		/// then, if the association check below flagged the data, clears particle results as well.
		/// </summary>
		public void ClearCalculatedResults(Guid measurementId, IProgressDisplay progressDisplay)
		{
			// Must run before the deletes, because the command list empties the grain associations
			// this check reads.
			var fixBugs = CheckDatabaseContentsForInvalidParticleAssociationData();

			var commandsToExecute = new[]
			{
				// Remove entire database tables used for cache
				Tuple.Create(RawSql.DisableForeignKeyConstraintForSqlite, "disable SQLite foreign key constraints"),
				Tuple.Create(RawSql.DeleteModalMinRecords, "deleting modal mineralogy records"),
				Tuple.Create(RawSql.DeleteModalMinRoiRecords, "deleting bulk modal mineralogy cache"),
				Tuple.Create(RawSql.DeleteRegionsOfInterest, "deleting ROI modal mineralogy"),
				Tuple.Create(RawSql.DeleteTileSetsResultsExceptBseHistogram, "deleting cached histograms"),
				Tuple.Create(RawSql.DeleteAllParticleMineralProperties, "deleting particle mineral properties"),
				Tuple.Create(RawSql.DeleteParticleCompositionProperty, "deleting cached particle weight"),
				Tuple.Create("DELETE FROM CompositionalRangeDeportment", "deleting cached deportment"),
				Tuple.Create("DELETE FROM CompositionalRangeAssay", "deleting cached elemental assay"),
				Tuple.Create("DELETE FROM SumSpectrumMetadata", "deleting sum spectra"),
				Tuple.Create("DELETE FROM TilesetMetadata", "deleting tileset metadata"),
				Tuple.Create(RawSql.DeleteAllReportingGroupEntries, "deleting reporting group entries"),
				Tuple.Create(RawSql.DeleteAllReportingGroups, "deleting reporting groups"),
				Tuple.Create("DELETE FROM ModalMinRecords", "deleting grain mineralogy records"),
				Tuple.Create(RawSql.DeleteAllGrainAssociations, "deleting grain mineralogy associations"),
				Tuple.Create(RawSql.DeleteAllGrainProperties, "deleting grain properties"),
				Tuple.Create("DELETE FROM Grains", "deleting grains"),
				Tuple.Create("DELETE FROM PixelClassificationSpatialLookup", "deleting pixel classification index"),
				Tuple.Create("DELETE FROM PixelClassifications", "deleting pixel classifications"),
				Tuple.Create(RawSql.DeleteReportingGroupEntries, "deleting secondary list entries"),
				Tuple.Create(RawSql.DeleteReportingGroups, "deleting secondary list entries"),
				Tuple.Create(RawSql.DeleteSecondaryLists, "deleting secondary lists"),
				Tuple.Create(RawSql.DeleteFromSolidSolutionCompositionalRangeDefinition, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromSolidSolutionCompositionalRange, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromSolidSolution, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromSolidSolutionMinerals, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromRecipe, "Deleting recipe"),
				Tuple.Create(RawSql.DeleteFromRuleSet, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFRomMineralProperty, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFRomMineralReferenceSpectra, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromMineralComponent, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromMineralCategories, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromCategory, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFromPalette, "Deleting mineral definitions"),
				Tuple.Create(RawSql.DeleteFRomMinerals, "Deleting mineral definitions"),
				Tuple.Create(RawSql.EnableForeignKeyConstraintForSqlite, "enabling SQLite foreign key constraints")
			};
			ClearBulkTablesImpl(commandsToExecute, progressDisplay);
			if (fixBugs)
			{
				// Runs as a second, separate transaction after the first one commits.
				ClearParticleResults(progressDisplay);
			}

			// Runs after the deletes so that compaction works on the emptied tables.
			SetupLargePageSize();
		}

		/// <summary>
		/// Enumerates GrainAssociations and stops at the first association whose GrainId is not the
		/// background grain id, returning that row's AssociationBugDetected flag. For example, rows
		/// with grain ids background, background, 7 return the flag of the row with 7. An empty
		/// table, or one where every row belongs to the background grain, returns false.
		/// </summary>
		public bool CheckDatabaseContentsForInvalidParticleAssociationData()
		{
			foreach (var association in GrainAssociations)
			{
				if (association.GrainId != Grain.BackgroundGrainId)
				{
					//No need to keep going. We found an invalid association and therefore the DB is a victim of bug!
					return association.AssociationBugDetected;
				}
			}

			return false;
		}

		/// <summary>
		/// Each Tuple holds the SQL in Item1 and a progress label in Item2. Progress counts one
		/// step per command plus one final step: with 12 commands, numOperations is 13, the last
		/// command reports 12/13 × 100 ≈ 92.3, and the final UpdateProgress call sets 100.
		/// </summary>
		private void ClearBulkTablesImpl(ICollection<Tuple<string, string>> commandsToExecute, IProgressDisplay progressDisplay)
		{
			double numOperations = commandsToExecute.Count() + 1;
			double currentProgress = 0;
			int numRowsCleared = 0;
			var connection = Database.Connection;
			{
				if (connection.State == ConnectionState.Closed)
				{
					connection.Open();
				}

				string progressStatusMessage = string.Empty;
				if (progressDisplay != null)
				{
					// The current status text becomes a prefix for each command's label; with no
					// display or no state, the prefix is empty.
					progressStatusMessage = progressDisplay.GetProgressState()?.StatusMessage??string.Empty;
				}
				// Runs on the same connection before BeginTransaction, so these settings are not
				// part of the delete transaction.
				SetupDatabaseTransactions(progressStatusMessage, progressDisplay);
				using (DbCommand command = connection.CreateCommand())
				using (DbTransaction transaction = connection.BeginTransaction())
				{
					try
					{
						// One DbCommand is reused for every statement, with only its text and
						// transaction replaced each time.
						commandsToExecute.ForEachWithIndex((sqlCommand, _) =>
						{
							var progressMessage = string.Format("{0}{1}", progressStatusMessage, sqlCommand.Item2);
							progressDisplay?.UpdateStateText(progressMessage);
							command.CommandText = sqlCommand.Item1;
							command.Transaction = transaction;
							numRowsCleared += command.ExecuteNonQuery();
							progressDisplay?.UpdateProgress(((++currentProgress) / numOperations) * 100.0);
							progressDisplay?.UpdateStateText("committing database transaction");
						});

						// Commits only after every command succeeds; if any command throws, the
						// transaction is disposed without committing, so none of the deletes in
						// this list persist.
						transaction.Commit();
					}
					catch (SQLiteException ex) when (ex.IsSqliteExceptionOutOfDiskSpace())
					{
						throw new OutOfDiskSpaceException("Disk is full", ex);
					}
				}
			}

			// Runs after the transaction and command are disposed, so the connection can be closed
			// and reopened with no transaction pending.
			WaitForDatabaseConnectionToBecomeReady();
			SetDatabaseTransactionModeToJournal(progressDisplay);
			progressDisplay?.UpdateProgress(100.0);
		}
		private static void SetDatabaseTransactionModeToJournal(IProgressDisplay progressDisplay)
		{
		}

		/// <summary>
		/// Polls every 100 ms until the connection reports Open, then closes and reopens it, which
		/// ends the current connection session before later work.
		/// </summary>
		private void WaitForDatabaseConnectionToBecomeReady()
		{
			// Right now, this is only good for DELETE FROM statements that tell SQLite to vacuum when the connection closes. Not sure why the default setting breaks, but this works.
			while (Database.Connection.State != System.Data.ConnectionState.Open)
			{
				//Wait for database file to be closed and ready
				System.Threading.Thread.Sleep(100);
			}
			if(Database.Connection.State != ConnectionState.Closed)
			{
				Database.Connection.Close();
			}
			Database.Connection.Open();
		}

		/// <summary>
		/// Runs three fixed settings commands in order, outside any transaction, opening the
		/// connection first if it is closed. The progress text is updated only when a display is
		/// given, using the same prefix plus label scheme as ClearBulkTablesImpl.
		/// </summary>
		public void SetupDatabaseTransactions(string progressStatusMessage ="",IProgressDisplay progressDisplay =null)
		{
			var commandsToExecute = new[]
			{
				Tuple.Create(RawSql.DisableSqliteAutoVacuum, "disable incremental SQLite vacuum"),
				Tuple.Create(RawSql.EnableDeleteJournal, "enable delete journal"),
				Tuple.Create(RawSql.UseSynchronousDatabaseCommit, "enable write-ahead log synchronization")
			};
			var connection = Database.Connection;
			if (connection.State == ConnectionState.Closed)
			{
				connection.Open();
			}
			using (DbCommand command = connection.CreateCommand())
			{
				foreach(var sqlCommand in commandsToExecute)
				{
					if (progressDisplay != null)
					{
						var progressMessage = string.Format("{0}{1}", progressStatusMessage, sqlCommand.Item2);
						progressDisplay.UpdateStateText(progressMessage);
					}
					command.CommandText = sqlCommand.Item1;
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// SQLite returns the page size in bytes as a 64-bit integer. If it is already 65536
		/// nothing is done; otherwise, for example at 4096, every statement in
		/// RawSql.CompactDatabaseCommands runs in order on one command. A null or DBNull result
		/// also leads to those statements.
		/// </summary>
		public void SetupLargePageSize()
		{
			if (DbConnection.State == ConnectionState.Closed)
			{
				DbConnection.Open();
			}
			using (var command = DbConnection.CreateCommand())
			{
				command.CommandText = "PRAGMA page_size";
				var result = command.ExecuteScalar();
				if(result != null && result != DBNull.Value && (long)result == 65536)
				{
					return;
				}
				foreach (var commandString in RawSql.CompactDatabaseCommands)
				{
					command.CommandText = commandString;
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Replaces the lookup row instead of editing ExternalId in place, keeping the same
		/// TileSet_Id. The change is only tracked here and reaches the database on the next
		/// SaveChanges, which requires Write mode.
		/// </summary>
		public void UpdateTileSetId(Guid oldId, Guid newId)
		{
			TileSetIdLookup idLookup = TileSetIdLookup.FirstOrDefault(x => x.ExternalId == oldId);
			if (idLookup == null)
			{
				// Reports a missing old id instead of adding a new mapping with no source.
				throw new InvalidOperationException(string.Format("No existing tile set entry with id {0} to update.", oldId));
			}

			TileSetIdLookup.Remove(idLookup);
			TileSetIdLookup.Add(new TileSetIdLookup(newId, idLookup.TileSet_Id));
		}

		/// <summary>
		/// The batch writer is disposed before the base context, while the connection is still
		/// usable; the lock is released last, so another context cannot take it while this one is
		/// still closing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{

			batchAcquisitionWriter?.Dispose();
			base.Dispose(disposing);
			_dbLock.Dispose();

		}

		/// <summary>
		/// Opens the connection if it is closed and returns the transaction to the caller, who must
		/// commit or roll it back and dispose it.
		/// </summary>
		public IDbTransaction OpenConnectionAndBeginTransaction()
		{
			if (DbConnection.State == ConnectionState.Closed)
			{
				DbConnection.Open();
			}
			return DbConnection.BeginTransaction();
		}

		/// <summary>
		/// The table name comes from T's Table attribute, and the filter is appended as raw SQL
		/// text. For example, a type mapped to "Grains" with filter "WHERE ParticleId = 5" counts
		/// only those rows, while a null filter formats as an empty string and counts every row. A
		/// type without the attribute, or any failing query, returns -1.
		/// </summary>
		public Int64 GetRowCount<T>(string filter = null)
		{
			var tableAttribute = (TableAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(TableAttribute));
			if(tableAttribute == null)
			{
				return -1;
			}
			var tableName = tableAttribute.Name;
			string cmdString = string.Format("SELECT COUNT(*) FROM {0} {1}", tableName, filter);
			// Checks for anything other than Open, so a connection in another state is also opened
			// before the query runs.
			if (DbConnection.State != ConnectionState.Open)
			{
				DbConnection.Open();
			}
			using(var command = DbConnection.CreateCommand())
			{
				command.CommandText = cmdString;
				try
				{
					return (Int64)command.ExecuteScalar();
				}
				catch(Exception)
				{
					return -1;
				}
			}
		}

		/// <summary>
		/// Explicit interface implementation, so callers holding IXRayDbContext can reach EF's
		/// configuration without the context itself exposing a second Configuration member.
		/// </summary>
		DbContextConfiguration IXRayDbContext.Configuration => base.Configuration;
	}
}
