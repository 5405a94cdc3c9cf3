/*
 * Presents the instrument's detector groups through IDetectors. Subclasses yield STEM, camera, EDX
 * and FluCam detectors as sequences, and the interface members turn each sequence into an IList
 * through ToReadOnlyCopy. Every interface member runs inside COMUtils.Try with
 * CameraDetectorException and a callback that calls OverrideCOMMessage with that member's name.
 * Platform access, the instrument and the IOM detectors object are supplied once at construction
 * for subclasses to use.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.IOM4;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Base
{
	public abstract class DetectorsBase<TIOMIDetectors> : DisposableObjectBase, IDetectors
		where TIOMIDetectors : class
	{
		protected abstract IEnumerable<IStemDetector> StemDetectors { get; }

	protected abstract IEnumerable<ICameraDetector> Cameras { get; }

	protected abstract IEnumerable<IEdxDetector> EdxDetectors { get; }

		/// <summary>
		/// ToReadOnlyCopy runs inside the Try delegate, so whatever it does with the subclass
		/// sequence falls under the same COMUtils.Try call and message override as the getter
		/// itself.
		/// </summary>
		IList<IStemDetector> IDetectors.StemDetectors =>
			COMUtils.Try(() => StemDetectors.ToReadOnlyCopy(), typeof(CameraDetectorException), x => x.OverrideCOMMessage(nameof(IDetectors.StemDetectors)));

		IList<ICameraDetector> IDetectors.Cameras =>
			COMUtils.Try(() => Cameras.ToReadOnlyCopy(), typeof(CameraDetectorException), x => x.OverrideCOMMessage(nameof(IDetectors.Cameras)));

		IList<IEdxDetector> IDetectors.EdxDetectors =>
			COMUtils.Try(() => EdxDetectors.ToReadOnlyCopy(), typeof(CameraDetectorException), x => x.OverrideCOMMessage(nameof(IDetectors.EdxDetectors)));

		/// <summary>
		/// Looks up a single detector by its Detector value. The interface version below passes the
		/// argument in through a lambda.
		/// </summary>
		protected abstract IDetector Item(Detector index);
		IDetector IDetectors.Item(Detector index) =>
			COMUtils.Try(() => Item(index), typeof(CameraDetectorException), x => x.OverrideCOMMessage(nameof(IDetectors.Item)));

		protected abstract IEnumerable<IFluCam> FluCams { get; }
		IList<IFluCam> IDetectors.FluCams =>
			COMUtils.Try(() => FluCams.ToReadOnlyCopy(), typeof(CameraDetectorException), x => x.OverrideCOMMessage(nameof(IDetectors.FluCams)));

		protected IPlatformAccess PlatformAccess { get; }
		protected IInstrument Instrument { get; }
		protected TIOMIDetectors IOMDetectors { get; }

		protected DetectorsBase(IDisposeStack disposeStack, IPlatformAccess platformAccess,
			IInstrument instrument, TIOMIDetectors iomDetectors)
			: base(disposeStack)
		{
			PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
			Instrument = instrument.ThrowWhenNull(nameof(instrument));
			IOMDetectors = iomDetectors.ThrowWhenNull(nameof(iomDetectors));
		}
	}
}
