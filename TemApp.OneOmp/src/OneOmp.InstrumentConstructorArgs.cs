/*
 * Bundles the three dependencies an instrument constructor takes: the dispose stack, the OMP
 * configuration and the platform access. Callers can pass them as a single tuple through an
 * implicit conversion.
 */
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp
{
    public sealed class InstrumentConstructorArgs
    {
        public IDisposeStack DisposeStack { get; private set; }

        public IOmpConfiguration OmpConfiguration { get; private set; }

        public IPlatformAccess PlatformAccess { get; private set; }


        /// <summary>
        /// Lets InstrumentFactory write new Instrument((DisposeStack, config, PlatformAccess)); the
        /// setters are private, so this operator is the only place shown that fills the properties.
        /// </summary>
        public static implicit operator InstrumentConstructorArgs((IDisposeStack disposeStack, IOmpConfiguration ompConfiguration, IPlatformAccess platformAccess) args)
        {
            return new InstrumentConstructorArgs() { DisposeStack = args.disposeStack, OmpConfiguration = args.ompConfiguration, PlatformAccess = args.platformAccess };
        }

    }
}
