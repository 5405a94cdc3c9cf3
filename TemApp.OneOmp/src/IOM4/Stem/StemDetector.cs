/*
 * Wraps the server's STEM detectors as OMP detectors, along with their scan contexts. The factory
 * receives raw server detector objects, ignores any that are not STEM detectors, and returns one
 * detector per name. It picks the multi-segment class when the server object offers the
 * multi-segment interface. StemDetector creates server contexts through the COM dispatcher and
 * wraps each in a StemDetectorContext. By default that context owns the server context and
 * releases it when disposed. Interface members route server calls through COMUtils.Try with
 * ScanningDetectorException.
 */
using System;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Models;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Imaging.gen.Scanning;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.IOM4.MultiSegment;

namespace TemApp.OneOmp.IOM4.Stem
{
    /// <summary>
    /// Creates the OMP detector for each STEM detector of the server: a multi-segment detector when the server's
    /// detector has segments, else a plain one.
    /// </summary>
    public class StemDetectorFactory : DetectorFactoryBase<IStemDetector>, Rendario.Applications.Common.Omp.Interface.Interface.IStemDetectorFactory
    {
        public StemDetectorFactory(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument)
            : base(disposeStack, platformAccess, instrument)
        {
        }

        /// <summary>
        /// For an object that is not a server STEM detector, this logs it and returns null rather
        /// than throwing.
        /// </summary>
        protected override IStemDetector CreateDetector(object iomDetector)
        {
            if (!(iomDetector is IomAcquisitionStemRCW.IStemDetector iomStemDetector))
            {
                Log.Developer2.Information(nameof(CreateDetector), $"Ignored STEM detector: {iomDetector}");
                return null;
            }

            // Detectors are keyed by the server's Name, so a detector already registered under
            // that name is returned and no second wrapper is made.
            var detector = GetDetector(iomStemDetector.Name);
            if (detector != null)
                return detector;

            // A server detector that passed the first test may also offer the multi-segment
            // interface. Only then is MultiSegmentStemDetector built; otherwise the plain
            // StemDetector is built.
            detector = iomStemDetector is IomAcquisitionStemRCW.IMultiSegmentStemDetector iomMultiSegmentStemDetector
                ? new MultiSegmentStemDetector(DisposeStack, PlatformAccess, Instrument, iomMultiSegmentStemDetector)
                : new StemDetector(DisposeStack, PlatformAccess, Instrument, iomStemDetector);
            // Registered under the same name used for the lookup above, so later calls for that
            // name reuse it.
            AddDetector(iomStemDetector.Name, detector);
            return detector;
        }
    }

    /// <summary>
    /// A STEM detector of the server; its contexts take part in a scan.
    /// </summary>
    public class StemDetector : CacheableModel, IStemDetector
    {
        protected ILogMessage Log { get; }
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected IomAcquisitionStemRCW.IStemDetector IOMStemDetector { get; }

        public StemDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IomAcquisitionStemRCW.IStemDetector iomStemDetector)
            : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMStemDetector = iomStemDetector.ThrowWhenNull(nameof(iomStemDetector));
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }

        /// <summary>
        /// Name and CommercialName both come from the server's Name; no separate commercial name is
        /// read.
        /// </summary>
        protected virtual string Name => IOMStemDetector.Name;
        protected virtual string CommercialName => IOMStemDetector.Name;
        /// <summary>
        /// A plain STEM detector reports Primary as its Id and Stem as its Type; subclasses can
        /// override both.
        /// </summary>
        protected virtual Detector Id => Detector.Primary;
        protected virtual DetectorType Type => DetectorType.Stem;

        protected virtual void Enable() => PlatformAccess.COMDispatcher.Invoke(() => IOMStemDetector.Enable());

        /// <summary>
        /// The server context is created on the COM dispatcher and wrapped with releaseContext left
        /// at true, so disposing the wrapper releases the server's COM instance.
        /// </summary>
        protected virtual IStemDetectorContext CreateStemDetectorContext()
            => new StemDetectorContext<IomAcquisitionStemRCW.IStemDetectorContext>(PlatformAccess.COMDispatcher.Invoke(() => IOMStemDetector.CreateContext()));

        string IDetector.Name => Name;
        string IDetector.CommercialName => CommercialName;
        Detector IDetector.Id => Id;
        DetectorType IDetector.Type => Type;
        void IStemDetector.Enable() => COMUtils.Try(Enable, typeof(ScanningDetectorException));
        IStemDetectorContext IStemDetector.CreateContext() => COMUtils.Try(CreateStemDetectorContext, typeof(ScanningDetectorException));
    }

    /// <summary>
    /// The context of a STEM detector in a scan: the bit depth of its image and the output it is delivered to.
    /// </summary>
    public class StemDetectorContext<TIOMDetectorContext> : CacheableModel, IStemDetectorContext
        where TIOMDetectorContext : class, IomAcquisitionStemRCW.IStemDetectorContext
    {
        /// <summary>
        /// When false, the server context stays with its creator and is not released on dispose.
        /// </summary>
        private bool ReleaseContext { get; }

        protected TIOMDetectorContext IOMDetectorContext { get; }

        public StemDetectorContext(TIOMDetectorContext iomDetectorContext, bool releaseContext = true)
        {
            IOMDetectorContext = iomDetectorContext.ThrowWhenNull(nameof(iomDetectorContext));
            ReleaseContext = releaseContext;
        }

        protected virtual StemDetectorBitDepth BitDepth
        {
            get => IOMDetectorContext.BitDepth.ToOmpStemDetectorBitDepth();
            // Converted in each direction with ToOmpStemDetectorBitDepth and
            // ToIomStemDetectorBitDepth.
            set => IOMDetectorContext.BitDepth = value.ToIomStemDetectorBitDepth();
        }

        protected virtual IPipelineSource Output => IOMDetectorContext.Output;

        StemDetectorBitDepth IStemDetectorContext.BitDepth { get => BitDepth; set => BitDepth = value; }
        IPipelineSource IScanningDetectorContext.Output => Output;
        /// <summary>
        /// The pattern is handed to the server context unchanged.
        /// </summary>
        void IScanningDetectorContext.RenderFrame(IRasterScan pattern) => IOMDetectorContext.RenderFrame(pattern);

        protected override void Dispose(bool disposing)
        {
            // A second Dispose returns at once, so the COM instance is released at most once.
            if (IsDisposed) return;
            // The instance is released only on an explicit dispose, where disposing is true, and
            // only when this wrapper owns the context; base.Dispose runs in every case.
            if (disposing && ReleaseContext) IOMDetectorContext.ReleaseCOMInstance();
            base.Dispose(disposing);
        }
    }
}
