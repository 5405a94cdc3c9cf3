/*
 * Holds an optional focal reference plane that is set from three position and focus pairs and can
 * be cleared again. It reports whether a plane is set and raises an event when that changes. It
 * computes the focus at a position, either with an explicit reference position and focus or with
 * the position alone, and exposes the current plane and its optional angle.
 */
using System;

using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IFocalReferencePlaneService
    {
        void SetReferencePlane(Tuple<Position, Length> tuple1, Tuple<Position, Length> tuple2, Tuple<Position, Length> tuple3);
        void ClearReferencePlane();
        bool IsReferencePlaneSet { get; }
        event EventHandler IsReferencePlaneSetChanged;
        Length GetFocus(Position atPosition, Position referencePosition, Length referenceFocus);
        Length GetFocus(Position atPosition);
        Plane CurrentPlane { get; }
        Angle? CurrentPlaneR { get; }
    }
}
