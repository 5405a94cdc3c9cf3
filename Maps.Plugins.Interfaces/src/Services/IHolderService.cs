/*
 * Exposes the current holder together with its acquisition, its provider and whether it is
 * initialized, with change events for the holder and for initialization. It also provides the
 * holder-to-stage transformation matrix and turns a sample area definition into a rectangle of the
 * stage region.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IHolderService
    {
        IHolderInfo CurrentHolder { get; }
        event EventHandler CurrentHolderChanged;
        bool CurrentHolderInitialized { get; }
        event EventHandler CurrentHolderInitializedChanged;
        IHolderAcquisition CurrentHolderAcquisition { get; }
        IHolderProvider CurrentHolderProvider { get; }
        System.Windows.Media.Matrix HolderToStageTransformation { get; }
        FovRectangle CalculateSampleAreaStageRegion(ISampleAreaDefinition sampleAreaDefinition);
    }
}
