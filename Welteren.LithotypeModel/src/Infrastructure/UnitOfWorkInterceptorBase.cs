/*
 * Wraps calls on proxied services in a unit of work. Each call that qualifies gets fresh contexts,
 * which are set on the locators while the method runs and then saved inside serializable
 * transactions. Intercept first decides whether to wrap the call at all. It then picks the path
 * from whether the data location has a database file. The contexts come from owned factories, so
 * each context and its dependencies are disposed when the call ends. Changes are saved only after
 * the invoked method returns normally.
 */
using System;
using System.Data;
using System.Data.Entity;
using Autofac.Features.OwnedInstances;
using Castle.Core.Internal;
using Castle.DynamicProxy;
using Rendario.Applications.WelterenMineral.Utils.Bootstrap;
using Welteren.Configuration.Model;

namespace Welteren.LithotypeModel.Infrastructure
{
    public class UnitOfWorkInterceptorBase : IInterceptor
    {
        /// <summary>
        /// When false, only methods declared on the target's own class are wrapped, and inherited
        /// ones run directly.
        /// </summary>
        private readonly bool _interceptAll;
        private readonly Func<Owned<DataDbContext>> _dataDbContextFactory;
        private readonly Func<Owned<ConfigurationDbContext>> _configurationDbContextFactory;
        private readonly ThreadStaticServiceLocator<IDataDbContext> _dataDbContextLocator;
        private readonly ThreadStaticServiceLocator<IConfigurationDbContext> _configurationDbContextLocator;
        /// <summary>
        /// Its DbFile is read on every call, so opening or closing a project changes how later
        /// calls are wrapped.
        /// </summary>
        private readonly Rendario.Applications.WelterenMineral.Database.DataLocation _projectDataLocation;

        public UnitOfWorkInterceptorBase(bool interceptAll, Func<Owned<DataDbContext>> dataDbContextFactory, ThreadStaticServiceLocator<IDataDbContext> dataDbContextLocator, Func<Owned<ConfigurationDbContext>> configurationDbContextFactory, ThreadStaticServiceLocator<IConfigurationDbContext> configurationDbContextLocator, Rendario.Applications.WelterenMineral.Database.DataLocation projectDataLocation)
        {
            _interceptAll = interceptAll;
            _dataDbContextFactory = dataDbContextFactory;
            _configurationDbContextFactory = configurationDbContextFactory;
            _dataDbContextLocator = dataDbContextLocator;
            _configurationDbContextLocator = configurationDbContextLocator;
            _projectDataLocation = projectDataLocation;
        }

        /// <summary>
        /// The proxy calls this for each intercepted method. A call that does not qualify runs
        /// unchanged, with no contexts set.
        /// </summary>
        public void Intercept(IInvocation invocation)
        {
            if (ShouldRunTransactionally(invocation))
            {
                if (!_projectDataLocation.DbFile.IsNullOrEmpty())
                {
                    // Both databases are connected (a project db is open)
                    InvokeWithDataAndConfigDB(invocation);
                }
                else
                {
                    // Only config db is connected
                    InvokeWithOnlyConfigDB(invocation);
                }
            }
            else
            {
                invocation.Proceed();
            }
        }

        private bool ShouldRunTransactionally(IInvocation invocation)
        {
            // The opt-out attribute overrides both modes. DeclaringType equals TargetType only
            // when the concrete class itself declares the method, so a method inherited from a
            // base class fails this test.
            return !invocation.Method.IsDefined(typeof(UnitOfWorkInterceptionDisabledAttribute), true) &&
                   (_interceptAll || invocation.Method.DeclaringType == invocation.TargetType);
        }

        private void InvokeWithDataAndConfigDB(IInvocation invocation)
        {
            // The data context is created first and disposed last. Both contexts are new for each
            // call, so no tracked changes carry over between calls.
            using (var dataDbContextFactory = _dataDbContextFactory())
            {
                using (var configurationDbContextFactory = _configurationDbContextFactory())
                {
                    try
                    {
                        _dataDbContextLocator.SetCurrentInstance(dataDbContextFactory.Value);
                        _configurationDbContextLocator.SetCurrentInstance(configurationDbContextFactory.Value);
                        // If the method throws, nothing below runs, and its pending changes are
                        // dropped when the contexts are disposed.
                        invocation.Proceed();

                        // The transactions open only after the method returns, so they cover just
                        // the saves.
                        using (
                            var dataTransaction = dataDbContextFactory.Value.Database.BeginTransaction(IsolationLevel.Serializable)
                            )
                        using (
                            var configTransaction =
                                configurationDbContextFactory.Value.Database.BeginTransaction(IsolationLevel
                                    .Serializable))
                        {
                            dataDbContextFactory.Value.SaveChanges();
                            configurationDbContextFactory.Value.SaveChanges();

                            // Config commits before data. If either save throws, neither
                            // transaction commits, and both are disposed uncommitted.
                            configTransaction.Commit();
                            dataTransaction.Commit();
                        }
                    }
                    finally
                    {
                        // The locators are cleared even on failure, so they stop referring to
                        // contexts that are about to be disposed.
                        _dataDbContextLocator.SetCurrentInstance(null);
                        _configurationDbContextLocator.SetCurrentInstance(null);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same sequence with only the configuration context and leaves the data
        /// locator untouched.
        /// </summary>
        private void InvokeWithOnlyConfigDB(IInvocation invocation)
        {
            using (var configurationDbContextFactory = _configurationDbContextFactory())
            {
                try
                {
                    _configurationDbContextLocator.SetCurrentInstance(configurationDbContextFactory.Value);
                    invocation.Proceed();

                    using (
                        var transaction = configurationDbContextFactory.Value.Database.BeginTransaction(IsolationLevel.Serializable)
                        )
                    {
                        configurationDbContextFactory.Value.SaveChanges();

                        transaction.Commit();
                    }
                }
                finally
                {
                    _configurationDbContextLocator.SetCurrentInstance(null);
                }
            }
        }
    }
}
