/*
 * MreBusiness opens one database context for a file path, migrating the schema first, and builds
 * every business object on that shared context. Some of those objects also receive the facade
 * itself. SaveChanges validates all minerals and recipes before writing anything, and reports
 * entity validation failures as an MreException with a readable list of errors. Disposing the
 * facade disposes the context, and GetService resolves only the system configuration service.
 */
using System;
using System.Data.Entity.Validation;
using System.Text;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Mre.Exceptions;

namespace Rendario.Mre.Business.Factory
{
    public class MreBusiness : IMreBusiness, IContextProvider
    {
        /// <summary>
        /// Single context shared by every business object below; this instance owns it and disposes
        /// it in Dispose(bool).
        /// </summary>
        private readonly IXRayDbContext _context;
        private readonly SpectrumBusiness _spectrumBusiness;
        private readonly MineralBusiness _mineralBusiness;
        private readonly RecipeBusiness _recipeBusiness;
        private readonly SystemConfigurationBusiness _systemConfigurationBusiness;
        private readonly MineralGroupingBusiness _mineralGroupingBusiness;
        private readonly ISolidSolutionBusiness _solidSolutionBusiness;
        private readonly CategoryPaletteBusiness _categoryPaletteBusiness;
        private readonly ElementPaletteBusiness _elementPaletteBusiness;
        private readonly MineralComponentBusiness _mineralComponentBusiness;
        private readonly PropertyDescriptorBusiness _propertyDescriptorBusiness;
        private readonly ElementSpectrumBusiness _elementSpectrumBusiness;
        /// <summary>
        /// Makes Dispose idempotent, so the context is released at most once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// populatedIfNotExists decides what happens when no database exists at databasePath: true
        /// creates it filled with default mineral reference data, false creates it empty.
        /// </summary>
        public MreBusiness(string databasePath, IMigratedDatabaseCache migratedDatabaseCacheManager, ILogicMigration migration, bool populatedIfNotExists = true)
        {
            // The recursion policy lets a thread that already holds this lock acquire it again
            // instead of throwing.
            ReaderWriterLockSlimTrace rwLock = new ReaderWriterLockSlimTrace(new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion));

            XRayDbContextFactory factory = populatedIfNotExists
                ? new XRayDbContextFactory(databasePath, XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData, migration, rwLock, migratedDatabaseCacheManager)
                : new XRayDbContextFactory(databasePath, XRayDbContextFactory.OnDbNotFound.CreateEmpty, migration, rwLock, migratedDatabaseCacheManager);

            // Must run before Connect, because the connection is opened without updating the
            // schema.
            factory.MigrateToLatest();
            // With the previous instruction, we are sure that we have the latest schema
            // We connect without updated the schema

            _context = factory.Connect(DbConnectMode.WriterAndReader);

            _context.SetupLargePageSize();

            _spectrumBusiness = new SpectrumBusiness(_context);
            // The mineral, recipe and mineral grouping businesses also get this facade; since it
            // is passed from inside the constructor, fields assigned after each call are still
            // null at the moment it is handed over.
            _mineralBusiness = new MineralBusiness(_context, this);
            _recipeBusiness = new RecipeBusiness(_context, this);
            _systemConfigurationBusiness = new SystemConfigurationBusiness(_context);
            _mineralGroupingBusiness = new MineralGroupingBusiness(_context, this);
            _solidSolutionBusiness = new SolidSolutionBusiness(_context);
            _categoryPaletteBusiness = new CategoryPaletteBusiness(_context);
            _elementPaletteBusiness = new ElementPaletteBusiness(_context);
            _mineralComponentBusiness = new MineralComponentBusiness(_context);
            _propertyDescriptorBusiness = new PropertyDescriptorBusiness(_context);
            _elementSpectrumBusiness = new ElementSpectrumBusiness(_context);
        }

        public bool RebootPending { get; private set; }

        /// <summary>
        /// Explicit implementation, so the context is reachable only through an IContextProvider
        /// reference, not as a public member of MreBusiness.
        /// </summary>
        IMreDbContext IContextProvider.Context => _context;

        public SpectrumBusiness Spectrum => _spectrumBusiness;
        public MineralBusiness Mineral => _mineralBusiness;
        public RecipeBusiness Recipe => _recipeBusiness;
        public SystemConfigurationBusiness SystemConfiguration => _systemConfigurationBusiness;
        public MineralGroupingBusiness MineralGrouping => _mineralGroupingBusiness;
        public ISolidSolutionBusiness SolidSolution => _solidSolutionBusiness;
        public CategoryPaletteBusiness CategoryPalette => _categoryPaletteBusiness;
        public ElementPaletteBusiness ElementPalette => _elementPaletteBusiness;
        public MineralComponentBusiness MineralComponent => _mineralComponentBusiness;
        public PropertyDescriptorBusiness PropertyDescriptor => _propertyDescriptorBusiness;
        public ElementSpectrumBusiness ElementSpectrum => _elementSpectrumBusiness;


        /// <summary>
        /// With disposing false only the flag is set and the context is left alone; a second call
        /// of either kind does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _context?.Dispose();
                }

                _disposed = true;
            }
        }

        #region "IDisposable Support"

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// If any mineral or recipe is invalid, nothing reaches the context and a generic
        /// MreException is thrown instead.
        /// </summary>
        public void SaveChanges()
        {
            if (!HasErrors())
            {
                try
                {
                    _context.SaveChanges();
                }
                catch (DbEntityValidationException ex)
                {
                    // Writes one header line per failing entity followed by one line per property
                    // error, so one entity with two errors gives three lines.
                    StringBuilder sb = new StringBuilder();

                    foreach (DbEntityValidationResult x in ex.EntityValidationErrors)
                    {
                        sb.AppendLine($"Entity of type \"{x.Entry.Entity.GetType().Name}\" in state \"{x.Entry.State}\" has the following validation errors:");
                        foreach (var ve in x.ValidationErrors)
                        {
                            sb.AppendLine($"- Property: \"{ve.PropertyName}\", Error: \"{ve.ErrorMessage}\"");
                        }
                    }
                    // The validation exception is kept as the inner exception, so its full details
                    // remain available to callers.
                    throw new MreException(sb.ToString(), ex);
                }


            }
            else
            {
                throw new MreException("Error - Some data is currently invalid. Please review the Error Summary and correct it.");
            }
        }

        public bool HasChanges()
        {
            return _context.HasChanges();
        }

        /// <summary>
        /// Validates minerals and recipes
        /// </summary>
        /// <returns></returns>
        private bool HasErrors()
        {
            // Validate is called on each mineral before its HasErrors flag is read, and the method
            // returns true at the first mineral with errors, leaving the rest unchecked.
            foreach (var mineral in Mineral.GetAll())
            {
                mineral.Validate();
                if (mineral.HasErrors)
                {
                    return true;
                }
            }

            foreach (var item in Recipe.GetAll())
            {
                // Recipes are only reached when every mineral passed.
                item.Validate(null, false);
                if (item.HasErrors)
                {
                    return true;
                }
            }

            // False only when every mineral and every recipe passed; empty lists also give false,
            // so SaveChanges proceeds.
            return false;
        }

        /// <summary>
        /// Gets the service.
        /// </summary>
        /// <param name="serviceType">Type of the service.</param>
        /// <returns></returns>
        public object GetService(Type serviceType)
        {
            // Any other type gives null, the IServiceProvider convention for a service that is not
            // available.
            if (serviceType == typeof(ISemConfigurationService))
            {
                return _systemConfigurationBusiness;
            }
            return null;
        }
    }
}
