/*
 * Base menu view model that exposes the selection service's current layer as a bindable property.
 * It subscribes to the change event before reading the initial value, so a change between those
 * two steps is still picked up. Derived menus inherit the locator plus the dialog and selection
 * services resolved here.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using System;

    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.ViewModels;

    public class MenuViewModel : ViewModelBase
    {
        protected readonly IServiceLocator serviceFactory;

        protected readonly IDialogService dialogService;

        protected readonly ISelectionService selectionService;

        public MenuViewModel(IServiceLocator serviceFactory)
        {
            this.serviceFactory = serviceFactory;
            this.dialogService = serviceFactory.GetService<IDialogService>();
            this.selectionService = serviceFactory.GetService<ISelectionService>();

            this.selectionService.CurrentLayerChanged += this.selectionService_CurrentLayerChanged;
            this.CurrentLayer = this.selectionService.CurrentLayer;
        }

        private void selectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            this.CurrentLayer = this.selectionService.CurrentLayer;
        }

        private ILayer currentLayer;

        public ILayer CurrentLayer
        {
            get
            {
                return this.currentLayer;
            }

            private set
            {
                // The comparison on an interface-typed value is by reference, so setting the same
                // layer again raises no notification.
                if (this.currentLayer != value)
                {
                    this.currentLayer = value;
                    this.OnPropertyChanged(nameof(this.CurrentLayer));
                }
            }
        }
    }
}
