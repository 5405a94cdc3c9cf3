/*
 * Adapts a dose-fraction preview object to ICapDoseFractionPreview. Subclasses implement four
 * protected abstract operations, and the explicit interface members pass each one to COMUtils.Try
 * with CameraDetectorException as the exception type. The IOM preview object and platform access
 * are set once at construction and exposed to subclasses. The dispose stack goes to
 * DisposableObjectBase.
 */
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.IOM4;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Base
{
	public abstract class CapDoseFractionPreviewBase<TIOMIDoseFractionPreview> : DisposableObjectBase, ICapDoseFractionPreview
		where TIOMIDoseFractionPreview : class
	{
		/// <summary>
		/// Subclasses put the device work here; code outside the class hierarchy reaches these
		/// operations only through the explicit interface members below.
		/// </summary>
		protected abstract void Start();
	protected abstract ICapDoseFractionPreviewSettings WaitForPreview();
	protected abstract void Stop();
	protected abstract void ViewSingle(int frameNr);

	void ICapDoseFractionPreview.Start() =>
		COMUtils.Try(Start, typeof(CameraDetectorException));

	ICapDoseFractionPreviewSettings ICapDoseFractionPreview.WaitForPreview() =>
		COMUtils.Try(WaitForPreview, typeof(CameraDetectorException));

	void ICapDoseFractionPreview.Stop() =>
		COMUtils.Try(Stop, typeof(CameraDetectorException));

	/// <summary>
	/// frameNr is captured in a lambda so that this call takes the same parameterless delegate
	/// shape as the other three members.
	/// </summary>
	void ICapDoseFractionPreview.ViewSingle(int frameNr) =>
		COMUtils.Try(() => ViewSingle(frameNr), typeof(CameraDetectorException));

		protected IPlatformAccess PlatformAccess { get; }
		protected TIOMIDoseFractionPreview IOMDoseFractionPreview { get; }

		/// <summary>
		/// The IOM object is stored in a get-only property, so subclasses cannot replace it after
		/// construction.
		/// </summary>
		protected CapDoseFractionPreviewBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, TIOMIDoseFractionPreview iomDoseFractionPreview)
			: base(disposeStack)
		{
			PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
			IOMDoseFractionPreview = iomDoseFractionPreview.ThrowWhenNull(nameof(iomDoseFractionPreview));
		}
	}
}
