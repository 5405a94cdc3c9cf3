using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Delete is the default value; the removal type goes with the clearing question and tooltip
    /// below.
    /// </summary>
    public enum RemovalType
    {
        Delete,
        Rename
    }

    /// <summary>
    /// Search Way enum, define in which way to search the plane of the z stack to navigate to
    /// </summary>
    public enum SearchWay
    {
        /// <summary>
        /// Search the next valid plane.
        /// </summary>
        Next,
        
        /// <summary>
        /// Search the previos valid plane.
        /// </summary>
        Previous
    }

    /// <summary>
    /// Browses the planes of a z-stack tile layer: it tracks the current layer and plane, controls
    /// navigation, and raises validation and change events.
    /// </summary>
    public interface IZStackBrowserService
    {
        /// <summary>
        /// Set current Z Stack Browser Settings
        /// </summary>
        /// <param name="settings">Z Stack Browser Settings required to be set</param>
        void SetSettings(ZStackBrowserSettings settings);

        /// <summary>
        /// Get current Z Stack Browser Settings
        /// </summary>
        /// <returns>Current Z Stack Browser Settings</returns>
        ZStackBrowserSettings GetSettings();

        /// <summary>
        /// Request to open Z Stack Browser.
        /// <seealso cref="OpenZStackRequested"/>
        /// </summary>
        void RequestOpenZStack();

        /// <summary>
        /// The method affects the user ability to change planes (i.e. set the nevigation ability to true)
        /// </summary>
        /// <param name="enabled">True if it should be enabled, false otherwise</param>
        void ChangePlanesNavigationAbility(bool enabled);
        
        /// <summary>
        /// force plane in Z Stack control
        /// <seealso cref="PlaneUpdated"/>
        /// </summary>
        void ForcePlaneUpdate();

        /// <summary>
        /// This method attempts to change to the tileLayer given.  Current tile layer may reject request unless forced.
        /// </summary>
        /// <param name="tileLayer">The tile layer that we are attempting to change to.</param>
        /// <param name="plane">The plane in the tile layer to change the plane to.</param>
        void ChangeLayerTo(ITileLayer tileLayer, int plane);

        /// <summary>
        /// if possible, changes the plane of the tile layer
        /// </summary>
        /// <param name="newPlane">The plane to change it to.</param>
        /// <param name="searchWay">The method of search</param>
        void ChangePlaneTo(int newPlane, SearchWay searchWay);

        /// <summary>
        /// Verifes if the tile layer given is a Z-Stack tile layer.
        /// </summary>
        /// <param name="tileLayer">A tile layer to check</param>
        /// <returns>True if the tile layer is a Z-Stack tile layer, false otherwise</returns>
        bool IsTileLayerZStack(ITileLayer tileLayer);

        /// <summary>
        /// Sets the current related planes with the ID's of planes containing the same tileset.
        /// </summary>
        /// <param name="list"></param>
        void SetRelatedPlanes(IEnumerable<int> list);

        /// <summary>
        /// Method to call when the reset of the stage planes has finished.
        /// </summary>
        /// <param name="tileLayer"></param>
        void OnPlanesResetFinished(ITileLayer tileLayer);
         
        // Variables
        // ---------------------
        /// <summary>
        /// The current tile layer
        /// </summary>
        ITileLayer TileLayer { get; }
        
        /// <summary>
        /// The plane of the current layer
        /// </summary>
        int Plane { get; }

        /// <summary>
        /// The plane string
        /// </summary>
        string PlaneText { get; }

        /// <summary>
        /// Whether the user is able to navigate between planes
        /// </summary>
        bool NavigationEnabled { get; set; }
        
        /// <summary>
        /// If user activated reset the planes this variable will be true
        /// </summary>
        bool ResetPlaneActivated { get; set; }

        /// <summary>
        /// Planes of the same tileset as the current tile layer
        /// </summary>
        IEnumerable<int> RelatedPlanes { get; }
        
        /// <summary>
        /// The current removal type used in the current tile layer.
        /// </summary>
        RemovalType RemovalType { get; set; }
        
        /// <summary>
        /// The current removal type clearing question.
        /// </summary>
        string ClearingQuestion { get; set; }
        
        /// <summary>
        /// The default removal type clearing question
        /// </summary>
        string DefaultClearingQuestion { get; }
        
        /// <summary>
        /// The current removal type clearing tooltip.
        /// </summary>
        string ClearingTooltip { get; set; }
        
        /// <summary>
        /// The default removal type clearing tooltip.
        /// </summary>
        string DefaultClearingTooltip { get; }

        /// Handle for a Plane status provider.
        /// This will provide real-time information about individual planes within a layer.
        IPlaneStatusProvider PlaneStatusProvider { get; set; }

        // Events
        // ---------------------
        /// <summary>
        /// Raised when the current tile layer has successfully changed.
        /// </summary>
        event EventHandler<ZStackTileLayerChangedEventArgs> TileLayerChanged;
        
        /// <summary>
        /// Raised when the settings have been changed.
        /// </summary>
        event EventHandler<ZStackSettingsEventArgs> SettingsChanged;
        
        /// <summary>
        /// Raised when the ability to change planes has been changed.
        /// </summary>
        event EventHandler<StatusArgs> PlanesNavigationAbilityRequested;
        
        /// <summary>
        /// Raised when the plane has been updated
        /// </summary>
        event EventHandler<EventArgs> PlaneUpdated;
        
        /// <summary>
        /// Raised when something requests to open the z-stack browser.
        /// </summary>
        event EventHandler<EventArgs> OpenZStackRequested;
        
        /// <summary>
        /// Raised when a plane change should be validated
        /// </summary>
        event EventHandler<ZStackValidatePlaneEventArgs> ValidatePlane;
        
        /// <summary>
        /// Raised when a plane was seccessfuly changed.
        /// </summary>
        event EventHandler<ZStackPlaneChangedEventArgs> PlaneChanged;

        /// <summary>
        /// Raised when the reset flag is changed.
        /// </summary>
        event EventHandler<ZStackResetPlaneChangedEventArgs> ResetPlaneChanged;
        
        /// <summary>
        /// Raised when the clearing tooltip is changed.
        /// </summary>
        event EventHandler<string> ClearingTooltipChanged;

        /// <summary>
        /// Finished resetting all z-stack planes.
        /// </summary>
        event EventHandler<EventArgs<ITileLayer>> PlanesResetFinished;

        /// <summary>
        /// Provider for Plane Status has been changed.
        /// </summary>
        event EventHandler PlaneStatusProviderChanged;
    }
}
