/*
 * Builds the shared platform services once, in the constructor: two named MTA dispatchers, one for
 * COM calls and one for events, each given the dispose stack, plus file-system, energy-filter,
 * configuration and registry helpers. The name and thread id of each dispatcher are logged at
 * Developer2 level when it is created. Every member is read-only once the constructor has run.
 */
using System.Threading;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Types;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces;
using TemApp.OneOmp.Generic.Pillar;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic
{
    public sealed class PlatformAccess : DisposableObjectBase, IPlatformAccess
    {
        private static readonly LogMessage Log = new LogMessage(Constants.LogOriginator, typeof(PlatformAccess));

        public IDispatcher COMDispatcher { get; }
        public IDispatcher EventDispatcher { get; }
        public IFileSystemProvider FileSystemProvider { get; }
        public IEnergyFilterSupportProvider EnergyFilterSupportProvider { get; }
        public IConfigHelper ConfigHelper { get; }
        public IRegistryHelper RegistryHelper { get; }


        public PlatformAccess(IDisposeStack disposeStack) : base(disposeStack)
        {
            COMDispatcher = new Dispatcher(DisposeStack, "COMDispatcher", "COM Dispatcher", ApartmentState.MTA);
            // The casts to Dispatcher are there to read Name and ThreadId, and they hold because
            // the concrete type is created on the line above.
            Log.Developer2.Information($"New Thread: '{((Dispatcher)COMDispatcher).Name}' with Id: {((Dispatcher)COMDispatcher).ThreadId}.");
            EventDispatcher = new Dispatcher(DisposeStack, "EventDispatcher", "Event Dispatcher", ApartmentState.MTA);
            Log.Developer2.Information($"New Thread: '{((Dispatcher)EventDispatcher).Name}' with Id: {((Dispatcher)EventDispatcher).ThreadId}.");
            FileSystemProvider = new FileSystemProvider();

            EnergyFilterSupportProvider = new EnergyFilterSupportProvider();
            ConfigHelper = new ConfigHelper();
            RegistryHelper = new RegistryHelper();
        }
    }
}
