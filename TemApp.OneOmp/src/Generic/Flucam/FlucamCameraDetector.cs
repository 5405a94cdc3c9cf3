/*
 * Drives a FluCam camera for single and continuous acquisitions on top of the
 * continuous-acquisition detector base. Every acquisition first obtains a native FluCam handle. A
 * single acquisition releases that handle on return, while a continuous acquisition keeps it in a
 * field until StopContinuousAcquisition disposes it. Camera contexts come from the IOM detector
 * and are filled from the acquisition parameters by a FlucamRevisor. Exposure and gain reads and
 * writes go to the context of the running continuous acquisition. The model type, and from it the
 * sensitivity table, depends on whether the IOM detector reports any correction modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics.CodeAnalysis;

using Rendario.Applications.Common.Omp.Interface;

using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using Rendario.Applications.Common.Omp.Interface.Interface;

namespace TemApp.OneOmp.Generic.Flucam
{
	public class FlucamCameraDetector : ContinuousAcquisitionCameraDetector<IIomFlucamCameraDetector, IFlucamAcqParams, IFlucamCameraContext>, IFluCamCameraDetector
	{
		#region Members

		/// <summary>
		/// Cached handle; null or disposed means none is held, and GetFluCamHandle replaces it on
		/// demand.
		/// </summary>
		private FlucamHandle fluCamHandle;

		#endregion

		#region Properties

		/// <summary>
		/// True when the IOM detector reports at least one correction mode, which selects the
		/// high-resolution model type.
		/// </summary>
		[ExcludeFromCodeCoverage(Justification = "OMP mock will be better")]
		private bool HasSupportedCorrections => IomCameraDetector.SupportedCorrectionModes.Length > 0;
		[ExcludeFromCodeCoverage(Justification = "OMP mock will be better")]
		protected virtual IRevisor<IFlucamAcqParams, IFlucamCameraContext> Revisor { get; }
        /// <summary>
        /// Reads and writes the running continuous acquisition's context, not stored parameters.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "OMP mock will be better")]
        protected virtual double ExposureTime { get => Context.ExposureTime; set => Context.ExposureTime = value; }

        protected virtual double ExposureTimeMin => Context.ExposureTimeRange.Minimum;

        protected virtual double ExposureTimeMax => Context.ExposureTimeRange.Maximum;

        [ExcludeFromCodeCoverage(Justification = "OMP mock will be better")]
        protected virtual double Gain { get => Context.Gain; set => Context.Gain = value; }

        /// <summary>
        /// Unlike the exposure limits, which come from the live context, the gain limits come from
        /// the IOM detector.
        /// </summary>
        protected virtual double GainMin => IomCameraDetector.GainRange.Minimum;

        protected virtual double GainMax => IomCameraDetector.GainRange.Maximum;

        /// <summary>
        /// Rebuilt on every read from the current model type; the interface member copies it into
        /// an array.
        /// </summary>
        protected virtual IEnumerable<IFluCamSettings> SensitivityTable => FluCamType.ToSensitivityTable();

        protected virtual FluCamModelType FluCamType => HasSupportedCorrections ? FluCamModelType.FluCamHighResolution : FluCamModelType.FluCamStandard;

        #endregion

        #region Constructor

        public FlucamCameraDetector(IDisposeStack disposeStack, IInstrument instrument, IIomFlucamCameraDetector iomCameraDetector) 
            : base(disposeStack, instrument, iomCameraDetector)
        {
            Revisor = new FlucamRevisor(iomCameraDetector);
        }

        #endregion

        #region Methods

        protected override RawImageResult AcquireImage(IFlucamAcqParams acqParams)
        {
            // The handle returned here is also cached in fluCamHandle; disposing it at the end
            // leaves it invalid, so the next GetFluCamHandle call creates a new one. Disposal runs
            // in reverse order: context, then acquisition mode, then handle.
            using (GetFluCamHandle()) using (var cameraAcquisitionMode = CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode(false)))
            using (var cameraContext = PrepareCameraContext(cameraAcquisitionMode.Object, acqParams))
                return AcquireImage(cameraAcquisitionMode.Object, cameraContext.Object);
        }

        /// <summary>
        /// The IOM detector's FluCam context is cast to the general context type the base class
        /// expects.
        /// </summary>
        protected override IDisposable<ICameraContext> CreateCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode)
        {
            return (IDisposable<ICameraContext>)IomCameraDetector.CreateFlucamCameraContext(cameraAcquisitionMode);
        }

		/// <summary>
		/// Creates a new context and has the revisor copy the parameters into it; the caller owns
		/// and disposes the returned context.
		/// </summary>
		protected override IDisposable<IFlucamCameraContext> PrepareCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode, IFlucamAcqParams acqParams)
		{
			var cameraContext = IomCameraDetector.CreateFlucamCameraContext(cameraAcquisitionMode);
			Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, cameraContext.Object);
			return cameraContext;
		}

		protected override void PrepareContinuousAcquisitionCameraContext(IFlucamAcqParams acqParams, IFlucamCameraContext cameraContext)
        {
            Revisor.SetParametersAndReviseContextForContinuousAcquisition(acqParams, cameraContext);
        }

		protected override void ReviseParameters(IFlucamAcqParams acqParameters, IFlucamCameraContext cameraContext)
		{
			Revisor.ReviseParameters(acqParameters, cameraContext, false);
		}

        [ExcludeFromCodeCoverage(Justification = "Proxy")]
        protected virtual IFlucamAcqParams GetDefaultFluCamAcqParams()
        {
            // This downcast holds because GetDefaultAcqParams returns a FlucamAcqParams.
            return (IFlucamAcqParams)GetDefaultAcqParams();
        }

        [ExcludeFromCodeCoverage(Justification = "Proxy")]
        protected override ICameraAcqParams GetDefaultAcqParams()
        {
            return new FlucamAcqParams(IomCameraDetector, this);
        }

		protected override Rendario.Imaging.RawImage StartContinuousAcquisition(IFlucamAcqParams acqParams, long integrationCount)
		{
            // The handle is obtained before the base starts streaming and stays in the field until
            // StopContinuousAcquisition.
            GetFluCamHandle();
			return base.StartContinuousAcquisition(acqParams, integrationCount);
		}

		protected override void StopContinuousAcquisition()
		{
            // The finally block releases the handle even if the base stop throws. Clearing the
            // field makes the next acquisition open a new handle.
            try
			{
				base.StopContinuousAcquisition();
			}
			finally
			{
				fluCamHandle?.Dispose();
				fluCamHandle = null;
			}
		}

		#endregion

		#region Helper Methods

		[ExcludeFromCodeCoverage(Justification = "Pure OMP interaction, no AT logic")]
		private IFlucamCameraContext Context => (IFlucamCameraContext)GetContinuousAcquisitionCameraContext().Object;

		[ExcludeFromCodeCoverage(Justification = "Pure OMP interaction, no AT logic")]
		private FlucamHandle GetFluCamHandle()
		{
			// A cached handle is reused only while it is still valid; a disposed one is replaced.
			// Constructing a new one throws AcquisitionException if no native handle is returned.
			if (fluCamHandle != null && fluCamHandle.IsValid)
				return fluCamHandle;
			return fluCamHandle = new FlucamHandle();
        }

#endregion

        #region Implementation of IFluCamDetector

        double IFluCamDetector.ExposureTime
        {
            get { return ExposureTime; }
            set { ExposureTime = value; }
        }

        double IFluCamDetector.ExposureTimeMin
        {
            get { return ExposureTimeMin; }
        }

        double IFluCamDetector.ExposureTimeMax
        {
            get { return ExposureTimeMax; }
        }

        double IFluCamDetector.Gain
        {
            get { return Gain; }
            set { Gain = value; }
        }

        double IFluCamDetector.GainMin
        {
            get { return GainMin; }
        }

        double IFluCamDetector.GainMax
        {
            get { return GainMax; }
        }

        IFluCamSettings[] IFluCamDetector.SensitivityTable
        {
            get { return SensitivityTable.ToArray(); }
        }

        FluCamModelType IFluCamDetector.FluCamType
        {
            get { return FluCamType; }
        }

        IFlucamAcqParams IFluCamDetector.GetDefaultFluCamAcqParams()
        {
            return GetDefaultFluCamAcqParams();
        }

        #endregion
    }
}
