/*
 * Builds the application's Autofac container and then publishes it as the process-wide service
 * locator. The constructor makes the standard registrations first, then runs the caller's
 * callback, then adds one final registration, builds the container, configures AutoMapper from the
 * profiles it holds, and installs the locator. Later registrations for the same service win in
 * Autofac, so the callback can replace defaults. Database contexts come from the private factory
 * methods, and measurement data is chosen by the runtime type of the current measurement data
 * source. Dispose tears down the container and clears the global locator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using WelterenMineralModel.Reporting;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Extras.CommonServiceLocator;
using Autofac.Extras.DynamicProxy2;
using Castle.DynamicProxy;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.Copying;
using Rendario.Applications.WelterenMineral.Database.SharedCommands;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Welteren.Report.Calculations;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Bootstrap;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.NonLinearProgress;
using Rendario.Mre.Business;
using Rendario.XrayAnalysis.WelterenMineralAnalysis;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using ImageProcessing.ParticleProcessing;
using ImageProcessing.GrainProcessing;
using ImageProcessing.SampleSegmentation;
using CommonServiceLocator;
using Welteren;
using Welteren.Configuration.Model;
using Welteren.Configuration.Model.Migrations;
using Welteren.LithotypeModel;
using Welteren.LithotypeModel.Infrastructure;
using Welteren.LithotypeModel.Rules;
using WelterenAppLib;
using WelterenMineralModel;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.RawAccess;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.LogicMigrations;
using WelterenMineralModel.Reporting.SecondaryLists;
using WelterenMineralModel.RecipeHelpers;
using WelterenMineralModel.SampleProperties;
using Welteren.BulkInsert.Implementation;
using Welteren.Data.Import.Qemscan;
using WelterenMineralModel.Measurements;
using WelterenMineralModel.Measurements.Maps;
using PropertyCalculation;
using Autofac.Features.Scanning;
using QemScan.Measurement.XraySpectrumAnalysis;
using QemScan.SampleMeasurement;

namespace Rendario.Applications.WelterenMineral.Classification
{
   /// <summary>
   /// Owns the built container; every instance it created is released through Dispose.
   /// </summary>
   public class Bootstrapper : IDisposable
   {
      /// <summary>
      /// Kept so that Dispose and UpdateWith can reach the same container the locator wraps.
      /// </summary>
      private readonly IContainer _internalAutofacContainer;

      /// <summary>
      /// Set once by CreateServiceLocator; the global ServiceLocator provider reads this property
      /// each time it is asked.
      /// </summary>
      public IServiceLocator Container { get; private set; }


      /// <summary>
      /// The callback receives the builder after the standard registrations, and assemblies
      /// supplies both Autofac modules and AutoMapper profiles.
      /// </summary>
      public Bootstrapper(Action<ContainerBuilder> registerAdditionalTypesAction, System.Reflection.Assembly[] assemblies)
      {
         var configuration = new ContainerBuilder();

         // Interceptors must be registered as their own types, because the DbDataInserter
         // registration below names them by type.
         RegisterInterceptors(configuration);

         configuration.RegisterModule<NLogModule>();

         RegisterDbDataInserter(configuration);

         configuration.RegisterType<DataLocation>().SingleInstance();

         // No lifetime is given, so Autofac's default of one instance per dependency applies and
         // each resolution opens a new context.
         configuration.Register(CreateDatabaseContext);

         configuration.Register(CreateConfigurationContext);

         configuration.RegisterType<ActiveConfigurationDbContext>().AsImplementedInterfaces();
         configuration.RegisterType<ActiveDataDbContext>().AsImplementedInterfaces();
         // One singleton per closed generic type, for example one for each T in
         // ThreadStaticServiceLocator<T>.
         configuration.RegisterGeneric(typeof(ThreadStaticServiceLocator<>)).SingleInstance();

         configuration.RegisterType<SupportedRuleSets>().AsImplementedInterfaces();

         configuration.RegisterAssemblyModules(assemblies);

         // The DbDataInserter assembly is appended so that its AutoMapper profiles are found even
         // though it is not among the supplied assemblies.
         configuration.RegisterAssemblyTypes(assemblies.Concat(new[] { System.Reflection.Assembly.GetAssembly(typeof(DbDataInserter)) }).ToArray())
            .Where(t => t.IsAssignableTo<Profile>())
            .As<Profile>();

         configuration.RegisterType<MineralDatabase>().AsImplementedInterfaces().SingleInstance();
         configuration.RegisterType<ShrekMineralEndMemberClamp>().AsImplementedInterfaces();
         configuration.RegisterType<ElementDatabase>().AsImplementedInterfaces().SingleInstance();
         configuration.RegisterType<DbReadWriteSynchroniser>().AsImplementedInterfaces().SingleInstance();
         configuration.RegisterType<XRayDbContextFactoryFactory>().AsImplementedInterfaces().SingleInstance();
         configuration.RegisterType<MineralReferenceDbContextFactory>().As<IMineralReferenceDbContextFactory>().SingleInstance();
         // This sets Entity Framework's process-wide configuration directly rather than
         // registering anything, and Entity Framework expects it before any context is first used.
         System.Data.Entity.DbConfiguration.SetConfiguration(new XRayDbConfiguration());
         configuration.RegisterType<XRayDbContextWarmup>();
         configuration.RegisterType<RecipeValidator>().AsImplementedInterfaces();
         configuration.RegisterType<MeasurementAnalyser>();
         configuration.RegisterType<WelterenMineralAnalyser>().AsImplementedInterfaces();
         configuration.RegisterType<SpectralAnalysisEngine>().AsImplementedInterfaces();
         configuration.RegisterType<RecipeCopier>().AsImplementedInterfaces();
         configuration.RegisterType<MineralReferenceDataLoaderFactory>().AsImplementedInterfaces();
         configuration.RegisterType<MineralReferenceDataLoader>().AsImplementedInterfaces();
         configuration.RegisterType<PeakAlignmentResampler>().AsImplementedInterfaces();

         configuration.RegisterType<MineralogyLoader>().AsImplementedInterfaces();
         configuration.RegisterType<MineralAssociationRunner>();
         configuration.RegisterType<MineralogyAggregator>();

         configuration.RegisterType<PropertyCalculator>().AsImplementedInterfaces();
         configuration.RegisterType<PropertyCalculatorFactory>().AsImplementedInterfaces();

         configuration.RegisterType<LiberationByAreaCalculationService>().As<ILiberationAreaCalculationService>();
         configuration.RegisterType<LiberationByPerimeterCalculationService>().As<ILiberationPerimeterCalculationService>();
         configuration.RegisterType<ESDCalculationService>().AsImplementedInterfaces();

         configuration.RegisterType<ParticleDbFactory>().AsImplementedInterfaces();

         configuration.RegisterType<ParticulationRunner>().AsImplementedInterfaces();
         configuration.RegisterType<SampleSegmentationSettingsFileHandler>().AsImplementedInterfaces();
         configuration.RegisterType<PorosityService>().AsImplementedInterfaces();

         configuration.RegisterType<GrainBuilder>().AsImplementedInterfaces();

         configuration.RegisterType<GrainFusing>().AsImplementedInterfaces();

         configuration.RegisterType<GrainBuilderFactory>().AsImplementedInterfaces();
         configuration.RegisterType<GrainPathCalculator>().AsImplementedInterfaces();

         configuration.RegisterType<GrainSegmentationRunner>().AsImplementedInterfaces();

         configuration.RegisterType<RawPyramidAccessFactory>().AsImplementedInterfaces();
         configuration.RegisterType<RawPyramidTileProvider>().AsImplementedInterfaces();
         configuration.RegisterType<PyramidInfoLoader>().AsImplementedInterfaces();

         configuration.RegisterType<XrayIO>().AsImplementedInterfaces();

         // The three keyed registrations map each data source type to the same implementation;
         // MeasurementTypeDependentFactory selects among them by key.
         configuration.RegisterType<MapsMeasurementData>().Keyed<IMeasurementData>(typeof(QemScanDataSource));
         configuration.RegisterType<ProjectFinder>().AsImplementedInterfaces();
         configuration.RegisterGeneratedFactory<ProjectFinderFactory>();
         configuration.RegisterType<MapsMeasurementData>().Keyed<IMeasurementData>(typeof(MapsDataSource));
         configuration.RegisterType<MapsProjectHelper>().AsImplementedInterfaces();
         configuration.RegisterType<MapsMeasurementData>().Keyed<IMeasurementData>(typeof(MapsMineralogyDataSource));

         configuration.RegisterType<MineralService>().AsImplementedInterfaces();
         configuration.RegisterType<NearbyMineralFinderService>().AsImplementedInterfaces();
         configuration.RegisterType<MineralLiveTimeLogicMigration>().AsImplementedInterfaces();
         configuration.RegisterType<ElementSpectraService>().AsImplementedInterfaces();

         configuration.RegisterType<MineralCalculationService>().AsImplementedInterfaces();
         configuration.RegisterType<MineralService>().AsImplementedInterfaces();
         configuration.RegisterType<MineralLiveTimeLogicMigration>().AsImplementedInterfaces();
         configuration.RegisterType<MapsDataSourceFactory>().AsImplementedInterfaces();
         configuration.RegisterType<MapsMeasurementData>().AsImplementedInterfaces();
         // Parameters given when the factory is resolved are forwarded, so they reach the keyed
         // IMeasurementData resolution inside Create.
         configuration.RegisterGeneric(typeof(MeasurementTypeDependentFactory<>)).OnPreparing(AutofacExtensions.ForwardFactoryParameters);

         // Registered after the plain MapsMeasurementData registration, this lambda becomes the
         // default for IMeasurementData, so unkeyed requests go through the data-source lookup.
         configuration.Register((c, p) => c.Resolve<MeasurementTypeDependentFactory<IMeasurementData>>().Create(p)).OnPreparing(AutofacExtensions.ForwardFactoryParameters);

         configuration.RegisterType<ProcessedResultsFactory>().AsImplementedInterfaces();
         configuration.RegisterGeneratedFactory<ProcessedResultsFactoryFactory>();

         configuration.RegisterType<SystemConfigurationBusiness>().AsImplementedInterfaces();
         configuration.RegisterType<MigratedDatabaseCacheManager>().AsImplementedInterfaces();

         configuration.RegisterType<DeportmentFactory>().AsImplementedInterfaces();
         configuration.RegisterType<FileSystem>().AsImplementedInterfaces().SingleInstance();

         configuration.RegisterType<SqrtProgress>().AsImplementedInterfaces();
         configuration.RegisterType<DemonstrationSecondaryListFactoryFactory>().AsImplementedInterfaces();
         configuration.RegisterType<MapsMineralogyDataFileHandler>().AsImplementedInterfaces().SingleInstance();

         //Now that autofac has added all standard registrations we can override using the delegates
         registerAdditionalTypesAction(configuration);

         //Add the default secondaryList command
         //Due to the fact that the shared definitions project is referenced,
         //we do NOT register all commands resolved in the config, instead
         //we only register types that inherit from Profile(Automapper) and located DbDataInserter 

         configuration.RegisterType<CreateDefaultSecondaryListCommand>().AsImplementedInterfaces().SingleInstance();

         // Nothing added to the builder after this line takes effect; use UpdateWith for later
         // changes.
         _internalAutofacContainer = configuration.Build();

         //Bootstrap AutoMapper.
         var automapperProfiles = _internalAutofacContainer.Resolve<IEnumerable<Profile>>();
         // Mapper is static, so the profile set resolved here applies to the whole process.
         AutoMapper.Mapper.Initialize(cfg => automapperProfiles.ForEach(cfg.AddProfile));

         CreateServiceLocator(_internalAutofacContainer);
      }

      /// <summary>
      /// Resolves TResult keyed by the concrete type of the injected data source. The key must
      /// match exactly: a MapsMineralogyDataSource resolves the registration keyed by
      /// typeof(MapsMineralogyDataSource), while a subclass of it would match no key.
      /// </summary>
      class MeasurementTypeDependentFactory<TResult>
      {
         readonly IComponentContext _componentContext;
         readonly IMeasurementDataSource _measurementDataSource;
         public MeasurementTypeDependentFactory(IComponentContext componentContext, IMeasurementDataSource measurementDataSource)
         {
            _componentContext = componentContext;
            _measurementDataSource = measurementDataSource;
         }

         public TResult Create(IEnumerable<Parameter> parameters)
         {
            // GetType returns the runtime class rather than the interface, which is why the
            // registrations are keyed by concrete data source types. If no registration carries
            // that key, Autofac throws instead of returning null.
            return _componentContext.ResolveKeyed<TResult>(_measurementDataSource.GetType(), parameters);
         }
      }

      /// <summary>
      /// The connection string comes from the configFilePath app setting after environment
      /// variables are expanded, so a value such as %VAR%\file resolves per machine. If the setting
      /// is missing, AppSettings returns null and ExpandEnvironmentVariables throws.
      /// </summary>
      private static Welteren.Configuration.Model.ConfigurationDbContext CreateConfigurationContext(IComponentContext componentContext)
      {
         var dbconnectionString = System.Environment.ExpandEnvironmentVariables(System.Configuration.ConfigurationManager.AppSettings["configFilePath"]);
         // Migrations start from the configuration model's InitialMigration type, and the null
         // cache means each connection goes through the migration manager without prior cached
         // state.
         var migration = typeof(Welteren.Configuration.Model.Migrations.InitialMigration);
         var migrationManager = new DatabaseMigrationManager(new NullMigratedDatabaseCache());
         return DBUtils.Connect<ConfigurationDbContext>(dbconnectionString, false, (a, b) => ConfigurationDbContext.Factory(a, b), migrationManager, new Migrator(migration));
      }

      /// <summary>
      /// Reads the database file from the singleton DataLocation, so every data context created in
      /// the container points at the same location.
      /// </summary>
      private static DataDbContext CreateDatabaseContext(IComponentContext componentContext)
      {
         var dbconnectionString = componentContext.Resolve<DataLocation>().DbFile;
         // Uses the lithotype model's migration chain, which is separate from the one used by the
         // configuration database.
         var migration = typeof(Welteren.LithotypeModel.Migrations.InitialMigration);
         var migrationManager = new DatabaseMigrationManager(new NullMigratedDatabaseCache());
         return DBUtils.Connect<DataDbContext>(dbconnectionString, false, (a, b) => DataDbContext.Factory(a, b), migrationManager, new Migrator(migration));
      }

      private static void RegisterInterceptors(ContainerBuilder configuration)
      {
         // Both assemblies are scanned, and every IInterceptor type in them is registered as
         // itself.
         System.Reflection.Assembly[] interceptorAssemblies =
         {
				typeof(CallLoggerInterceptor).Assembly,
				typeof(UnitOfWorkInterceptor).Assembly
			};

         configuration.RegisterAssemblyTypes(interceptorAssemblies).Where(t => t.IsAssignableTo<IInterceptor>());
      }

      /// <summary>
      /// The provider lambda reads Container on each call rather than capturing the current value,
      /// so clearing it in Dispose takes effect immediately.
      /// </summary>
      private void CreateServiceLocator(IComponentContext autoFacContainer)
      {
         Container = new AutofacServiceLocator(autoFacContainer);
         ServiceLocator.SetLocatorProvider(() => Container);
      }

      private static void RegisterDbDataInserter(ContainerBuilder configuration)
      {
         // Calls through the inserter's interfaces first pass through the call logger and then the
         // unit-of-work interceptor, in the order listed.
         configuration.RegisterType<DbDataInserter>()
             .AsImplementedInterfaces()
             .EnableInterfaceInterceptors()
             .InterceptedBy(typeof(CallLoggerInterceptor), typeof(UnitOfWorkInterceptor));
      }

      /// <summary>
      /// Disposing the container releases the instances it owns. Resetting the provider afterwards
      /// makes any later ServiceLocator lookup get null instead of a disposed container.
      /// </summary>
      public void Dispose()
      {
         _internalAutofacContainer.Dispose();
         ServiceLocator.SetLocatorProvider(() => null);
      }

      /// <summary>
      /// Adds the builder's registrations to the already built container, so this has to run after
      /// construction and before the affected services are resolved.
      /// </summary>
      public void UpdateWith(ContainerBuilder builder)
      {
         builder.Update(_internalAutofacContainer);
      }
   }
}
