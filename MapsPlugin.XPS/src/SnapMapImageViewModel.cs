/*
 * Wraps one image layer as an activatable entry by toggling the layer's visibility. Construction
 * hides the layer, so it stays hidden until Activate is called, and Deactivate hides it again.
 * Name reads the layer's display name live.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.ViewModels;

    public class SnapMapImageViewModel : ViewModelBase
    {
        private readonly SnapMapViewModel parentViewModel;

        private readonly IImageLayer imageLayer;

        public SnapMapImageViewModel(SnapMapViewModel parentViewModel, IImageLayer imageLayer)
        {
            this.parentViewModel = parentViewModel;
            this.imageLayer = imageLayer;

            this.imageLayer.Visible = false;
        }

        public string Name => this.imageLayer.DisplayName;

        public void Activate()
        {
            this.imageLayer.Visible = true;
        }

        public void Deactivate()
        {
            this.imageLayer.Visible = false;
        }
    }
}
