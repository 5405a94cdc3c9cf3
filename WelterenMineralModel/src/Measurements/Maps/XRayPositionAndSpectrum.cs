/*
 * Couples a measured point with its X-ray coordinate, the image region it stands for and,
 * optionally, its quantified elements, and serves as its own IXRayId. MapsXRayReader casts ids
 * back to this type to reach the raw spectrum index, acquisition times and quantified elements.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements.Maps
{
    public class XRayPositionAndSpectrum : IXRayId, IXRayPosition
    {
        private readonly IEnumerable<QuantifiedElement> _quantifiedElements;
        public XRayPositionAndSpectrum(Point position, IImageRegion representedRegion, MeasuredPoint measuredPoint,
            IEnumerable<QuantifiedElement> quantifiedElements = null)
        {
            _quantifiedElements = quantifiedElements;
            this.XRayCoordinate = position;
            RepresentedRegion = representedRegion;
            MeasuredPoint = measuredPoint;
        }

        public Point XRayCoordinate { get; }
        public IImageRegion RepresentedRegion { get; }
        public int RepresentedRegionPixelCount => RepresentedRegion.PixelCount;

        public IXRayId XrayId => this;
        public MeasuredPoint MeasuredPoint { get; }
        public IEnumerable<QuantifiedElement> QuantifiedElements
        {
            get
            {
                // When elements were never supplied, the assertion reports through the Trace
                // listeners and the getter still returns null.
                Trace.Assert(_quantifiedElements != null,"Attempt to read quantified element for a measured point when they have not been loaded");
                return _quantifiedElements;
            }
        }

        /// <summary>
        /// Mirrors the measured point's long acquisition flag.
        /// </summary>
        public bool LongCountPixel => MeasuredPoint.IsLongAcquisition;
    }
}
