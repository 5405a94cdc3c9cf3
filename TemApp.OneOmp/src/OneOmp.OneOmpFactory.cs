/*
 * Static entry point that builds and tears down the single process-wide OneOmp instrument.
 * CreateOneOMP sets up a new dispose stack and an assembly resolver for the OneOmpInterops folder
 * next to this assembly. It checks support, creates the instrument and optionally registers it
 * with OmpFactory; on any failure it disposes the stack and throws NotSupportedException.
 * DestroyOneOMP clears the instrument and disposes the stack. Because all of this state is static,
 * only one instrument exists at a time.
 */
using System;
using System.IO;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Process;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp
{
    public static class OneOmpFactory
    {
        #region Data Members

        private static readonly LogMessage Log = new LogMessage(Constants.LogOriginator, typeof(OneOmpFactory));

        #endregion

        #region Properties

        private static string CurrentAssemblyPath => Path.GetDirectoryName(typeof(OneOmpFactory).Assembly.Location);

        private static DisposeStack DisposeStack { get; set; }

        public static IInstrument Instrument { get; private set; }

        #endregion

        #region Methods

        public static IInstrument CreateOneOMP(IOmpConfiguration ompConfiguration, bool setInstrumentInOmpFactory = true)
        {
            // Stack traces are recorded only while a debugger is attached; they are printed by
            // DestroyOneOMP.
            AllDisposables.RememberStackTraces = System.Diagnostics.Debugger.IsAttached;
            // This replaces any earlier stack without disposing it, so DestroyOneOMP must run
            // before CreateOneOMP is called again.
            DisposeStack = new DisposeStack();
            // Pushed before the factory is built, so the resolver is in place for everything
            // constructed after it.
            DisposeStack.Push(new AssemblyResolver(new[] { Path.Combine(CurrentAssemblyPath, @"OneOmpInterops") }));
            IInstrumentFactory factory = new InstrumentFactory(DisposeStack);
            var result = factory.IsSupported();
            // Disposing the whole stack also drops the resolver and the factory before the reason
            // from IsSupported is thrown.
            if (!result.IsSuccess)
            {
                ((DisposableObjectBase)DisposeStack).Dispose();
                throw new NotSupportedException(result.Error);
            }
            try
            {
                Instrument = factory.Create(ompConfiguration);
                if (setInstrumentInOmpFactory)
                {
                    Rendario.Applications.Common.Omp.Interface.OmpFactory.SetInstrument(Instrument);
                }
                return Instrument;
            }
            catch (Exception ex)
            {
                Log.Developer1.Error($"Can not create instrument.{Environment.NewLine}{ex}");
                ((DisposableObjectBase)DisposeStack).Dispose();
                // The original exception is kept as the inner exception.
                throw new NotSupportedException($"Can not create instrument", ex);
            }
        }

        public static void DestroyOneOMP()
        {
            Instrument = null;
            ((DisposableObjectBase)DisposeStack)?.Dispose();
            DisposeStack = null;
            AllDisposables.ShowStackTraces();
        }

        #endregion

    }
}
