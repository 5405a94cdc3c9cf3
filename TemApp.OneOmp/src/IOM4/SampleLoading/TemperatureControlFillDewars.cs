/*
 * Forces a dewar refill on an ITemperatureControl3 COM object and waits for filling to stop,
 * either on the calling thread through Run or on a thread-pool task through RunAsync. Both paths
 * create a new CancellationTokenSource that cancels itself after Constants.DewarTimeout, and
 * CancelWait cancels it early. The token ends only the wait, and no stop command is sent to the
 * device. The CancellationTokenSource property is the state shared by the run methods, the wait
 * and CancelWait.
 */
using Rendario.Applications.Common.Omp.Interface;
using IomAutoLoaderRCW;
using IomVacuumRCW;
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    public class TemperatureControlFillDewars : TemperatureControlFillDewarsBase<ITemperatureControl3>
    {
        private CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Availability depends only on whether the collection returns a dewar for edeiDewar1Upper.
        /// </summary>
        protected override bool IsAvailable => IOMTemperatureControl.DewarCollection.get_Dewar(enDewarId.edeiDewar1Upper) != null;
        
        protected override bool DewarsBusyFilling => IOMTemperatureControl.DewarsAreBusyFilling();

        protected override bool ThreadIsRunning => IOMTemperatureControl.DewarsAreBusyFilling();

        public TemperatureControlFillDewars(IDisposeStack disposeStack, IPlatformAccess platformAccess,
            IInstrument instrument, ITemperatureControl3 iomTemperatureControl)
            : base(disposeStack, platformAccess, instrument, iomTemperatureControl) { }

        protected override void Run()
        {
            // Any earlier source is disposed before the property is replaced.
            CancellationTokenSource?.Dispose();
            // The using block disposes the new source once FillDewars returns, while the property
            // still refers to it. This is why CancelWait catches ObjectDisposedException.
            using (CancellationTokenSource = new CancellationTokenSource())
            {
                CancellationTokenSource.CancelAfter(Constants.DewarTimeout);
                CancellationTokenSource.Token.ThrowIfCancellationRequested();
                FillDewars();
            }
        }
        
        protected override void RunAsync()
        {
            CancellationTokenSource?.Dispose();
            CancellationTokenSource = new CancellationTokenSource();
            CancellationTokenSource.CancelAfter(Constants.DewarTimeout);
            CancellationTokenSource.Token.ThrowIfCancellationRequested();

            // RunAsync returns at once, and this source stays undisposed until the next Run or
            // RunAsync replaces it.
            Task.Run(FillDewars);
        }
        
        protected override void CancelWait()
        {
            Log.Developer1.Information(nameof(CancelWait), $"Waiting until filling dewars is cancelled.");

            try
            {
                CancellationTokenSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                Log.Developer2.Information(nameof(CancelWait), $" Unable to cancel the task.");
            }
        }

        private void FillDewars()
        {
            // A refill is forced only when none is in progress, so a call made during filling only
            // joins the wait.
            if (!DewarsBusyFilling)
            {
                ForceRefill();
            }    
            WaitForFillingDewarsToStop();
        }

        private void WaitForFillingDewarsToStop()
        {
            Log.Developer1.Information(nameof(WaitForFillingDewarsToStop), "Waiting for filling dewars to stop.");

            var task = Task.Run(
                () =>
                {
                    // Because this is a do-while loop, the first check comes after a one-second
                    // delay. A fill that stops at 3.4 s is seen at the 4 s check, and even an
                    // already stopped fill is waited on for about one second.
                    do
                    {
                        Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                    } while (DewarsBusyFilling);
                }); 

            try
            {
                // CancelWait or the timeout ends only this wait, with an
                // OperationCanceledException that is logged and swallowed. The polling task takes
                // no token and keeps checking until filling stops.
                task.Wait(CancellationTokenSource.Token);
                Log.Developer1.Information(nameof(WaitForFillingDewarsToStop), "Filling of dewars completed.");
            }
            catch (OperationCanceledException)
            {
                Log.Developer1.Information(nameof(WaitForFillingDewarsToStop), "Waiting for filling dewars canceled.");
            }
        }

        private void ForceRefill()
        {
            Log.Developer1.Information(nameof(ForceRefill), "Starting filling of dewars.");
            IOMTemperatureControl.StartForcedRefill();
        }
    }
}
