/*
 * Exposes the optics' distortion-correction values through IDistortionCorrection: two vectors, a
 * VectorCollection and a TransformationMatrix2D, each readable and writable. Subclasses implement
 * the protected abstract properties. Every explicit interface getter and setter runs the access
 * inside COMUtils.Try with DistortionException and a callback that calls OverrideCOMMessage with
 * the interface member's name, so the get and set of one property share that name. The IOM optics
 * object, the instrument and platform access are supplied at construction for subclasses.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Common.gen;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.IOM4;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Base
{
	public abstract class DistortionCorrectionBase<TIOMIOptics> : DisposableObjectBase, IDistortionCorrection
		where TIOMIOptics : class
	{
		protected abstract Vector Distortion { get; set; }

	protected abstract Vector DistortionCorrect { get; set; }

		Vector IDistortionCorrection.Distortion
		{
			get => COMUtils.Try(() => Distortion, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.Distortion)));
			set => COMUtils.Try(() => Distortion = value, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.Distortion)));
		}

		Vector IDistortionCorrection.DistortionCorrect
		{
			get => COMUtils.Try(() => DistortionCorrect, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.DistortionCorrect)));
			set => COMUtils.Try(() => DistortionCorrect = value, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.DistortionCorrect)));
		}


	/// <summary>
	/// A collection rather than a single vector; the interface property below forwards the whole
	/// collection object in both directions without touching its items.
	/// </summary>
	protected abstract VectorCollection DistortionCorrectionCollection { get; set; }

		VectorCollection IDistortionCorrection.DistortionCorrectionCollection
		{
			get => COMUtils.Try(() => DistortionCorrectionCollection, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.DistortionCorrectionCollection)));
			set => COMUtils.Try(() => DistortionCorrectionCollection = value, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.DistortionCorrectionCollection)));
		}

	/// <summary>
	/// Read and written as a whole TransformationMatrix2D, through the same COMUtils.Try pattern as
	/// the vectors.
	/// </summary>
	protected abstract TransformationMatrix2D StigToStig { get; set; }

		TransformationMatrix2D IDistortionCorrection.StigToStig
		{
			get => COMUtils.Try(() => StigToStig, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.StigToStig)));
			set => COMUtils.Try(() => StigToStig = value, typeof(DistortionException), x => x.OverrideCOMMessage(nameof(IDistortionCorrection.StigToStig)));
		}

		protected IPlatformAccess PlatformAccess { get; }
		protected IInstrument Instrument { get; }
		protected TIOMIOptics IOMOptics { get; }

		/// <summary>
		/// disposeStack goes to DisposableObjectBase. The other three arguments are kept in
		/// get-only properties, so subclasses cannot replace them after construction.
		/// </summary>
		protected DistortionCorrectionBase(IDisposeStack disposeStack, IPlatformAccess platformAccess,
			IInstrument instrument, TIOMIOptics iomOptics)
			: base(disposeStack)
		{
			PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
			Instrument = instrument.ThrowWhenNull(nameof(instrument));
			IOMOptics = iomOptics.ThrowWhenNull(nameof(iomOptics));
		}
	}
}
