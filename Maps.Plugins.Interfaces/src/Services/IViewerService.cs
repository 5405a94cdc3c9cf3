/*
 * Defines the map viewer's contract for navigation, coordinate conversion, picking and rotation.
 * It also covers the field of view state and label, and rendering a field of view to a Bitmap.
 * Layers are handled as IVisibleLayer, regions as FovRectangle, and viewer-space points as
 * ViewerPosition. ViewerIsInitialized and its change event let callers wait before calling into
 * the viewer.
 */
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerService
    {
        bool ViewerIsInitialized { get; }
        event EventHandler<EventArgs<bool>> ViewerIsInitializedChanged;

        bool ContainsPartly(FovRectangle fovRect);
        bool ContainsFully(FovRectangle fovRect);

        void CenterOn(IEnumerable<IVisibleLayer> visibleLayers);
        void CenterOn(IVisibleLayer layer);
        void CenterOn(FovRectangle fov, IVisibleLayer layer);
        void CenterOnAllData();
        void CenterOn(FovRectangle fovRect);
        void CenterAndZoomOn(FovRectangle fovRect);

        /// <summary>
        /// Converts a field of view into coordinates relative to the given layer.
        /// </summary>
        FovRectangle GetRelativeFov(FovRectangle fov, IVisibleLayer visibleLayer);
        FovRectangle GetEncapsulatingFov(IVisibleLayer visibleLayer);
        FovRectangle GetEncapsulatingFov(IEnumerable<IVisibleLayer> visibleLayers);

        /// <summary>
        /// Converts between layer positions and viewer positions; GetLayerPosFromViewer goes the
        /// other way.
        /// </summary>
        ViewerPosition GetViewerPos(IVisibleLayer visibleLayer);
        ViewerPosition GetViewerPos(IVisibleLayer visibleLayer, Length x, Length y);
        Position GetLayerPosFromViewer(IVisibleLayer visibleLayer, ViewerPosition viewerPos);

        ViewerPickResults Pick(ViewerPosition pickPos);

        FovRectangle ActualFieldOfView { get; }

        Angle ViewerRotation { get; }
        /// <summary>
        /// A settable delegate property rather than an event, so assigning with = replaces every
        /// handler already attached.
        /// </summary>
        EventHandler ViewerRotationChanged { get; set; }
        /// <summary>
        /// Takes the angle as a float, while RotateViewerAt takes a double and a WPF point.
        /// </summary>
        void RotateViewer(float angle);

        void SetFovState(FovState state);
        FovState GetFovState();

        void SetFovLabel(string label, Color? labelColor, Color? backgroundColor);
        void ClearFovLabel();
        event EventHandler<AreaSelectionMadeEventArgs> AreaSelectionMade;
        void RotateViewerAt(double angle, System.Windows.Point location);
        /// <summary>
        /// Renders the given field of view to a Bitmap at the requested pixel size.
        /// </summary>
        Bitmap GetImageFromFov(FovRectangle fov, Length pixelSize);
        /// <summary>
        /// Also a settable delegate property, so assigning with = replaces existing handlers.
        /// </summary>
        EventHandler<EventArgs<FovRectangle>> CurrentFovChanged { get; set; }
    }
}
