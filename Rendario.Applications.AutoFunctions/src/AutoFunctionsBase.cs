/*
 * Creates the shared OneOmp instrument on demand when OmpFactory raises InstrumentRequested, and
 * can destroy it again. The handler unsubscribes itself inside a lock, and both methods skip their
 * work when Instrument already has the state they want.
 */
using TemApp.OneOmp;
using Rendario.Applications.Common.Omp.Base;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic
{
  public class AutoFunctionsBase
  {
    private readonly object onInstrumentRequestedLock = new object();

    protected void OnInstrumentRequested(object sender, System.EventArgs e)
    {
      lock (onInstrumentRequestedLock)
      {
        OmpFactory.InstrumentRequested -= OnInstrumentRequested;

        if (OneOmpFactory.Instrument == null)
        {
          OneOmpFactory.CreateOneOMP(new OmpConfigurationBase(), true);
        }
      }
    }

    protected void DestroyOneOmp()
    {
      if (OneOmpFactory.Instrument != null)
      {
        OneOmpFactory.DestroyOneOMP();
      }
    }
  }
}
