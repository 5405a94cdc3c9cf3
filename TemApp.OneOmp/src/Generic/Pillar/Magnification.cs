/*
 * Holds one magnification step as plain settable values (index, lens mode, nominal, display and
 * calibrated values, image rotation, optical sub-mode) together with the source object it was
 * built from, which the constructor passes through ThrowWhenNull before storing.
 */
using System;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.SharedObjects;

using Core.Shared.Utilities.Extensions;

namespace TemApp.OneOmp.Generic.Pillar
{
    public sealed class Magnification : IMagnification
    {
        /// <summary>
        /// MagnificationBuffer releases this object as a COM instance when the buffer is disposed.
        /// </summary>
        public object IOMSource { get; set; }

        public uint Index { get; set; }

        public ObjectiveLensMode ObjectiveLensMode { get; set; }

        public double NominalMagnification { get; set; }

        public double DisplayValue { get; set; }

        public bool IsCalibrated { get; set; }

        public double CalibratedMagnification { get; set; }

        public double ImageRotation { get; set; }

        public OpticalSubMode OpticalSubMode { get; set; }

        public Magnification(object iomSource)
        {
            IOMSource = iomSource.ThrowWhenNull(nameof(iomSource));
        }
    }
}
