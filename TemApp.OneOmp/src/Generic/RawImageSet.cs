/*
 * Base for image sets that give out a count and indexed images through IRawImageSet. Derived types
 * supply NumberOfImages and GetImage, and the explicit interface members forward to them. The
 * protected helpers let implementations check an index against that count and widen images to 16
 * bits.
 */
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Imaging;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;

namespace TemApp.OneOmp.Generic
{
  public abstract class RawImageSet : DisposableObjectBase, IRawImageSet
  {
    protected abstract int NumberOfImages { get; }

    protected RawImageSet()
    {
      // GetType returns the runtime type, so log messages name the derived class rather than
      // RawImageSet.
      Log = new LogMessage(Constants.LogOriginator, GetType());
    }

    protected abstract RawImage GetImage(int imageNr);
    protected LogMessage Log { get; }

    protected void ConvertTo16BitsIfNeeded(ref RawImage image)
    {
      RawImageHelper.ConvertTo16BitsIfNeeded(ref image);
    }

    protected void ThrowIfImageNrOutOfRange(int imageNr)
    {
      imageNr.ThrowWhenOutOfRange(0, NumberOfImages - 1, nameof(imageNr));
    }

    RawImage IRawImageSet.GetImage(int imageNr)
    {
      return GetImage(imageNr);
    }

    int IRawImageSet.NumberOfImages => NumberOfImages;
  }
}
