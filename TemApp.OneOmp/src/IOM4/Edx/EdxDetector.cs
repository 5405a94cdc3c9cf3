/*
 * Wraps an acquisition-layer EDX detector as an energy-dispersive detector of the platform model,
 * and each override forwards to the wrapped detector. Name, commercial name, retractability,
 * dispersions and shaping times go through CacheProperty. Insertion state, availability and
 * enablement are queried from the detector on every read. Enable, Disable, Insert and Retract call
 * straight through, and CreateTask builds a new acquisition task on each call and wraps it in an
 * EdxTask. The non-generic class pins the detector interface to IEdxDetector2.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Imaging.gen.Pipeline;
using IomAcquisitionCoreRCW;
using IomAcquisitionEdxRCW;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using DetectorInsertionState = Rendario.Applications.Common.Omp.Interface.DetectorInsertionState;
namespace TemApp.OneOmp.IOM4.Edx
{
    /// <summary>
    /// Concrete form for callers holding a plain IEdxDetector2; it adds nothing beyond fixing the
    /// type parameter.
    /// </summary>
    public class EdxDetector : EdxDetector<IEdxDetector2>
    {
        public EdxDetector(
            IDisposeStack disposeStack,
            IPlatformAccess platformAccess,
            IInstrument instrument,
            IEdxDetector2 iomEdxDetector) :
            base(disposeStack, platformAccess, instrument, iomEdxDetector)
        {
        }
    }

    public class EdxDetector<TIOMIEdxDetector> : EdxDetectorBase<TIOMIEdxDetector> where TIOMIEdxDetector : class, IEdxDetector2
    {
        protected override Rendario.Applications.Common.Omp.Interface.Detector Id => Detector.Edx;

        protected override DetectorType Type => DetectorType.EnergyDispersive;

        protected override string Name => CacheProperty(() => IOMEdxDetector.Name);

        /// <summary>
        /// Falls back to Name when the detector yields no IDetectorIdentification or reports a null
        /// CommercialName; the ?. and ?? stop either case from throwing.
        /// </summary>
        protected override string CommercialName => CacheProperty(() => IOMEdxDetector.As<IDetectorIdentification>()?.CommercialName ?? Name);

        /// <summary>
        /// Not cached, so each read reflects the detector's current insertion state, converted to
        /// the platform enum.
        /// </summary>
        protected override DetectorInsertionState InsertionState => IOMEdxDetector.GetInsertionState().ToOmpDetectorInsertionState();

        protected override bool IsAvailable => IOMEdxDetector.IsAvailable();

        protected override bool IsEnabled => IOMEdxDetector.IsEnabled();

        protected override bool IsRetractable => CacheProperty(() => IOMEdxDetector.IsRetractable());

        protected override IEnumerable<double> Dispersions => CacheProperty(() => IOMEdxDetector.Dispersions);

        protected override IEnumerable<double> ShapingTimes => CacheProperty(() => IOMEdxDetector.ShapingTimes);

        public EdxDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMIEdxDetector iomEdxDetector) :
            base(disposeStack, platformAccess, instrument, iomEdxDetector)
        {
        }

        protected override IEdxTask CreateTask()
        {
            return new EdxTask(PlatformAccess, IOMEdxDetector.CreateTask(), true);
        }

        protected override void Disable()
        {
            IOMEdxDetector.Disable();
        }

        protected override void Enable()
        {
            IOMEdxDetector.Enable();
        }

        protected override void Insert()
        {
            IOMEdxDetector.Insert();
        }

        protected override void Retract()
        {
            IOMEdxDetector.Retract();
        }
    }
}
