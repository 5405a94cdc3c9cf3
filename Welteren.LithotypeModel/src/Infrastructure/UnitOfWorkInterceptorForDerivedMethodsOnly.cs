/*
 * A unit-of-work interceptor that wraps only methods declared on the proxied target's own class
 * and skips inherited ones.
 */
using System;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Bootstrap;
using Welteren.Configuration.Model;

namespace Welteren.LithotypeModel.Infrastructure
{
    public class UnitOfWorkInterceptorForDerivedMethodsOnly : UnitOfWorkInterceptorBase
    {
        /// <summary>
        /// Passes false for interceptAll, so a call to a method inherited from a base class
        /// proceeds without contexts or transactions.
        /// </summary>
        public UnitOfWorkInterceptorForDerivedMethodsOnly(Func<Owned<DataDbContext>> dataDbContextFactory, ThreadStaticServiceLocator<IDataDbContext> dataDbContextLocator, Func<Owned<ConfigurationDbContext>> configurationDbContextFactory, ThreadStaticServiceLocator<IConfigurationDbContext> configurationDbContextLocator, DataLocation dataLocation)
            : base(false, dataDbContextFactory, dataDbContextLocator, configurationDbContextFactory, configurationDbContextLocator, dataLocation)
        {
        }
    }
}
