/*
 * A unit-of-work interceptor that wraps every proxied method, including inherited ones, unless the
 * method carries the opt-out attribute.
 */
using System;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Bootstrap;
using Welteren.Configuration.Model;

namespace Welteren.LithotypeModel.Infrastructure
{
    public class UnitOfWorkInterceptor : UnitOfWorkInterceptorBase
    {
        /// <summary>
        /// Passes true for interceptAll and hands all factories, locators and the data location to
        /// the base unchanged.
        /// </summary>
        public UnitOfWorkInterceptor(Func<Owned<DataDbContext>> dataDbContextFactory, ThreadStaticServiceLocator<IDataDbContext> dataDbContextLocator, Func<Owned<ConfigurationDbContext>> configurationDbContextFactory, ThreadStaticServiceLocator<IConfigurationDbContext> configurationDbContextLocator, DataLocation dataLocation)
            : base(true, dataDbContextFactory, dataDbContextLocator, configurationDbContextFactory, configurationDbContextLocator, dataLocation)
        {
        }
    }
}
