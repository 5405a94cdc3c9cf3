/*
 * Picks, connects and later releases the instrument implementation. The constructor registers the
 * available constructor delegates, creates the shared PlatformAccess and pushes Destroy onto the
 * dispose stack. IsSupported builds a throwaway Instrument with a default configuration, checks
 * that it connects and that the server version is high enough, and disposes it on every path.
 * Create builds one instance per registered delegate, tries each in registration order and keeps
 * the first one that connects. It disposes the others and throws if none connects. Destroy then
 * releases the platform access and the chosen instrument; all three operations are reached only
 * through IInstrumentFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Tasks;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Generic;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4;

namespace TemApp.OneOmp
{
    public sealed class InstrumentFactory : DisposableObjectBase, IInstrumentFactory
    {
        #region Data Members

        private static readonly LogMessage Log = new LogMessage(Constants.LogOriginator, typeof(InstrumentFactory));

        #endregion

        #region Properties

        /// <summary>
        /// Null until Create succeeds, and null again after Destroy.
        /// </summary>
        IInstrument IInstrumentFactory.Instrument => Instrument;

        private IInstrument Instrument { get; set; }

        private IPlatformAccess PlatformAccess { get; set; }

        /// <summary>
        /// The order of this list is the order in which Create tries implementations.
        /// </summary>
        private List<Func<InstrumentConstructorArgs, InstrumentBase>> AvailableInstruments { get; } =
            new List<Func<InstrumentConstructorArgs, InstrumentBase>>();

        #endregion

        #region Methods


        #region PublicMethods

        public InstrumentFactory(IDisposeStack disposeStack) : base(disposeStack)
        {
            // Only one delegate is registered, so Create builds and tries exactly one
            // implementation.
            AvailableInstruments.Add(args => new Instrument(args));
            InitializePlatform();
            // Ties Destroy to the shared dispose stack so the instrument and platform access are
            // released along with it.
            DisposeStack.Push(new DisposableAction(Destroy));
        }

        #endregion



        #region InternalMethods

        private void InitializePlatform()
        {
            PlatformAccess = new PlatformAccess(DisposeStack);
        }

        private Result IsSupported()
        {
            var requiredVersion = Constants.TEM615;
            // IsSupported takes no configuration, so the probe uses a fresh OmpConfigurationBase
            // instead of the caller's.
            var instrument = new Instrument((DisposeStack, new OmpConfigurationBase(), PlatformAccess));
            try
            {
                var connectResult = instrument.InstrumentConnectionItf.Connect();
                if (!connectResult.IsSuccess)
                {
                    return Result.Fail($"Can not connect to IOM4 Instrument ({connectResult.Error})");
                }

                if (instrument.InstrumentItf.Configuration.TemServerVersion < requiredVersion)
                {
                    return Result.Fail($"Current TEM server version ({instrument.InstrumentItf.Configuration.TemServerVersion}) is not supported by OneOMP (>= {requiredVersion}).");
                }

                return Result.Ok();
            }
            finally
            {
                // Runs on every return path and on exceptions, so the probe instance never stays
                // alive next to the one Create builds later.
                DisposeStack.DisposeItem(instrument);
            }
        }

        private IInstrument Create(IOmpConfiguration ompConfiguration)
        {
            // ToList builds every registered implementation once, up front; without it, each
            // enumeration below would call the constructors again and produce new, unconnected
            // instances.
            var instruments = AvailableInstruments
                .Select(constructor => constructor((DisposeStack, ompConfiguration, PlatformAccess))).ToList();

            var instrumentIds = instruments
                .Select(x => x.InstrumentConnectionItf.Details.Id).ToArray();

            Log.Developer2.Information($"Trying to find a matching IInstrument implementation in following order:{Environment.NewLine}{instrumentIds.ToDelimitedString(", ")}");
            foreach (string instrumentId in instrumentIds)
            {
                // Takes the first instance with the given Id, so if two instances shared an Id the
                // first would be tried twice and the second never.
                var instrument = instruments.FirstOrDefault(x => x.InstrumentConnectionItf.Details.Id == instrumentId) ??
                                 throw new ArgumentException($"{instrumentId} is not a valid Instrument");
                var connectResult = instrument.InstrumentConnectionItf.Connect();

                if (connectResult.IsSuccess)
                {
                    // Disposes every other instance, whether it was already tried or not.
                    foreach (var innerInstrument in instruments.Except(new[] { instrument }))
                    {
                        DisposeStack.TryDispose(innerInstrument);
                    }

                    Log.Developer2.Information($"Using {instrument.InstrumentConnectionItf.Details.Id}, {instrument.InstrumentConnectionItf.Details.Description}.");
                    Log.Developer2.Information($"TEMVersion: {instrument.InstrumentItf.Configuration.TemServerVersion}.");
                    // Storing it here is what lets Destroy release it later.
                    return Instrument = instrument;
                }
                else
                    Log.Developer2.Information($"Instrument {instrument.InstrumentConnectionItf.Details.Id}, {instrument.InstrumentConnectionItf.Details.Description} can not connect.{Environment.NewLine}\t{connectResult.Error}");

                // A failed instance is released before the next one is tried.
                DisposeStack.TryDispose(instrument);
            }
            // Reached only when no implementation connects; every instance has already been passed
            // to TryDispose by this point.
            throw new InvalidOperationException("Not able to use an Instrument implementation");
        }

        private void Destroy()
        {
            // If Create never succeeded, or Destroy already ran, this returns without touching
            // PlatformAccess; nulling both fields below makes repeat calls do nothing.
            if (Instrument is null) return;

            DisposeStack.TryDispose(PlatformAccess);
            PlatformAccess = null;
            DisposeStack.TryDispose(Instrument);
            Instrument = null;
        }

        #endregion



        #region InterfaceMethods

        /// <summary>
        /// Explicit implementations forward to the private methods, so these operations can only be
        /// called through the interface.
        /// </summary>
        Result IInstrumentFactory.IsSupported()
        {
            return IsSupported();
        }

        IInstrument IInstrumentFactory.Create(IOmpConfiguration ompConfiguration)
        {
            return Create(ompConfiguration);
        }

        void IInstrumentFactory.Destroy()
        {
            Destroy();
        }

        #endregion


        #endregion
    }
}
