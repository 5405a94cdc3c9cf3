/*
 * Keeps a cache of the annotation layers that the site manager can serve, each paired with its
 * site parameters and turned into a site definition. It exposes that cache to remote clients over
 * a WCF duplex contract and pushes changes back to them through their callback channels. The
 * constructor subscribes to project and layer events: a project change tells clients the project
 * closed and empties the cache, and the post-change event rebuilds it and sends the new project.
 * Layer adds, removals and property changes keep the cache current and notify clients. Client
 * calls read the cache or change site parameters and layer visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Text.RegularExpressions;

using Plugin.Cryo.AutoTemBridge.Interfaces;

using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Rendario.Applications.Perseus.Plugin.SEM.Base;
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;

using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Logging;
using MapsTypes = Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Common.Extensions;

using SALTypes = Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using SEM = Rendario.Applications.Perseus.Plugin.SEM;

namespace Plugin.Cryo.AutoTemBridge.Service
{
    /// <summary>
    /// With a single instance, every client shares this one object and its caches. Reentrant
    /// concurrency runs calls one at a time, but lets the instance be re-entered while it is
    /// calling out, for example to a client callback.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.Single)]
    public class AutoTemBridgeService : IAutoTemBridgeService
    {
        /// <summary>
        /// Its Stage is used when building site definitions, both to read the sample-plane state
        /// and to convert positions to mechanical coordinates.
        /// </summary>
        private ISemManager semManager;

        private IProjectManagerService projectManagerService;
        private ILayersManagerService layersManagerService;
        private IViewerService viewerService;
        private IImageDataService imageDataService;
        private IMetadataService metadataService;
        private IConfigurationProvider configurationProvider;

        /// <summary>
        /// CanServe decides which annotation layers count as sites; every other layer is ignored by
        /// the event handlers.
        /// </summary>
        private SiteManager siteManager;
        private CryoProjectSettingsHolder projectSettingsHolder;
        /// <summary>
        /// Supplies the SiteParameters for an annotation through GetOrCreateParameters; a null
        /// result keeps that layer out of the cache.
        /// </summary>
        private ILayerDataCache<SiteParameters> siteParametersCache;

        // We track newly added layers so we can track attribute changed events
        private Dictionary<IAnnotationLayer, SiteParameters> cachedLayers = new Dictionary<IAnnotationLayer, SiteParameters>();
        /// <summary>
        /// Holds one definition per cached layer, matched by Guid, in the same order the layers
        /// were added; GetAllSites hands out this list itself.
        /// </summary>
        private List<SiteDefinition> cachedSiteDefinitions = new List<SiteDefinition>();

        // We track connected client so we can notify them if something happens
        private Dictionary<string, IAutoTemBridgeServiceCallback> connectedClients =
            new Dictionary<string, IAutoTemBridgeServiceCallback>();

        /// <summary>
        /// Nothing here fills the caches. They are filled only by the project post-change handler
        /// and the layer-added handler.
        /// </summary>
        public AutoTemBridgeService(ISemManager semManager,
                                    IProjectManagerService projectManagerService,
                                    ILayersManagerService layersManagerService,
                                    IImageDataService imageDataService,
                                    IViewerService viewerService,
                                    IConfigurationProvider configurationProvider,
                                    SiteManager siteManager,
                                    ILayerDataCache<SiteParameters> siteParametersCache,
                                    CryoProjectSettingsHolder projectSettingsHolder,
                                    IMetadataService metadataService)
        {
            this.semManager = semManager;
            this.projectManagerService = projectManagerService;
            this.layersManagerService = layersManagerService;
            this.viewerService = viewerService;
            this.imageDataService = imageDataService;
            this.metadataService = metadataService; 
            this.configurationProvider = configurationProvider;
            
            this.siteManager = siteManager;
            this.projectSettingsHolder = projectSettingsHolder;
            this.siteParametersCache = siteParametersCache;

            // The order of these two events matters: CurrentProjectChanged must empty cachedLayers
            // before CurrentProjectPostChanged refills it, because Dictionary.Add throws on a key
            // that is already present.
            projectManagerService.CurrentProjectChanged += ProjectManagerService_CurrentProjectChanged;
            projectManagerService.CurrentProjectPostChanged += ProjectManagerService_CurrentProjectPostChanged;
            layersManagerService.LayerAdded += LayersManagerService_LayerAdded;
            layersManagerService.LayerRemoved += LayersManagerService_LayerRemoved;
        }

        /// <summary>
        /// Clients are told first, so they stop using the old sites before the cache is torn down.
        /// </summary>
        private void ProjectManagerService_CurrentProjectChanged(object sender, ProjectEventArgs e)
        {
            // Notify all connected clients, that we will switch the project now
            ForAllClients((IAutoTemBridgeServiceCallback client) =>
            {
                client.OnProjectClosed();
            });

            // Clear local cache information
            foreach (var kvp in cachedLayers)
            {
                IAnnotationLayer annotation = kvp.Key;
                SiteParameters parameters = kvp.Value;

                // Detaching both handlers stops layers and parameters of the closed project from
                // sending updates into the emptied cache.
                parameters.PropertyChanged -= SiteParameters_PropertyChanged;

                INotifyPropertyChanged layerPropertyNotification = annotation as INotifyPropertyChanged;
                if (layerPropertyNotification != null)
                    layerPropertyNotification.PropertyChanged -= Layer_PropertyChanged;
            }

            // The clear comes after the loop because a dictionary cannot be changed while it is
            // being enumerated.
            cachedLayers.Clear();
            cachedSiteDefinitions.Clear();
        }

        /// <summary>
        /// Rebuilds the cache from every layer of the new project, then sends the complete project
        /// to all clients in a single OnProjectOpened call.
        /// </summary>
        private void ProjectManagerService_CurrentProjectPostChanged(object sender, ProjectEventArgs e)
        {
            IEnumerable<ILayer> allLayers = layersManagerService.GetAllLayers();
            foreach (ILayer layer in allLayers)
            {
                if (layer is IAnnotationLayer annotation && siteManager.CanServe(annotation))
                {
                    SiteParameters parameters = siteParametersCache.GetOrCreateParameters(annotation);
                    // A layer whose parameters cannot be obtained is skipped entirely, so it never
                    // becomes a site and never raises updates.
                    if (parameters != null)
                    {
                        // The layer is cached before the handlers are attached, because both
                        // handlers look up cachedLayers by their sender.
                        cachedLayers.Add(annotation, parameters);

                        SiteDefinition definition = CreateSiteDefinition(annotation, parameters);
                        cachedSiteDefinitions.Add(definition);

                        INotifyPropertyChanged layerPropertyNotification = annotation as INotifyPropertyChanged;
                        if (layerPropertyNotification != null)
                            layerPropertyNotification.PropertyChanged += Layer_PropertyChanged;

                        parameters.PropertyChanged += SiteParameters_PropertyChanged;
                    }
                }
            }

            // When there are no project settings, the lock flag is reported as false.
            ProjectDefinition definition2 = new ProjectDefinition(e.Project.Guid,
                                                                  e.Project.DisplayName,
                                                                  (projectSettingsHolder.ProjectSettings != null) 
                                                                  ? projectSettingsHolder.ProjectSettings.IsLocked : false,
                                                                  GetAllSites());
            ForAllClients((IAutoTemBridgeServiceCallback client) =>
            {
                client.OnProjectOpened(definition2);
            });
        }

        /// <summary>
        /// Handles a single new layer the same way as the post-change rebuild, and also sends
        /// OnSiteAdded to all clients.
        /// </summary>
        private void LayersManagerService_LayerAdded(object sender, LayerEventArgs e)
        {
            IAnnotationLayer annotation = e.Layer as IAnnotationLayer;
            if (annotation == null || !siteManager.CanServe(annotation))
                return;

            SiteParameters parameters = siteParametersCache.GetOrCreateParameters(annotation);
            if (parameters != null)
            {
                cachedLayers.Add(annotation, parameters);

                SiteDefinition siteDef = CreateSiteDefinition(annotation, parameters);
                cachedSiteDefinitions.Add(siteDef);
                // Clients are notified before the change handlers are attached, so the definition
                // they receive is the one just stored in the cache.
                ForAllClients((IAutoTemBridgeServiceCallback client) =>
                {
                    client.OnSiteAdded(siteDef);
                });

                INotifyPropertyChanged layerPropertyNotification = annotation as INotifyPropertyChanged;
                if (layerPropertyNotification != null)
                    layerPropertyNotification.PropertyChanged += Layer_PropertyChanged;

                parameters.PropertyChanged += SiteParameters_PropertyChanged;
            }
        }

        /// <summary>
        /// Only layers that are in cachedLayers produce work here; a servable layer that never got
        /// parameters is ignored without telling clients.
        /// </summary>
        private void LayersManagerService_LayerRemoved(object sender, LayerEventArgs e)
        {
            IAnnotationLayer annotation = e.Layer as IAnnotationLayer;
            if (annotation == null || !siteManager.CanServe(annotation))
                return;

            SiteParameters parameters;
            if (cachedLayers.TryGetValue(annotation, out parameters))
            {
                parameters.PropertyChanged -= SiteParameters_PropertyChanged;

                INotifyPropertyChanged layerPropertyNotification = annotation as INotifyPropertyChanged;
                if (layerPropertyNotification != null)
                    layerPropertyNotification.PropertyChanged -= Layer_PropertyChanged;

                cachedLayers.Remove(annotation);
                // The definition is removed by Guid so that the list stays in step with
                // cachedLayers.
                cachedSiteDefinitions.RemoveAll((SiteDefinition s) => s.Guid == annotation.Guid);

                ForAllClients((IAutoTemBridgeServiceCallback client) =>
                {
                    client.OnSiteDeleted(annotation.Guid);
                });
            }
        }

        /// <summary>
        /// Fires on any property change of a cached layer. It rebuilds the definition and sends
        /// OnSiteUpdated only when the new definition differs from the cached one, so changes that
        /// do not affect the definition stay silent.
        /// </summary>
        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IAnnotationLayer annotation = sender as IAnnotationLayer;
            // The sender must be a cached annotation layer; the dictionary indexer throws for any
            // key it does not hold.
            SiteParameters parameters = cachedLayers[annotation];

            SiteDefinition newSiteDef = CreateSiteDefinition(annotation, parameters);
            SiteDefinition siteDef = cachedSiteDefinitions.Find((SiteDefinition s) => s.Guid == annotation.Guid);
            if (!newSiteDef.Equals(siteDef))
            {
                ReplaceCachedSiteDefinition(newSiteDef);
                ForAllClients((IAutoTemBridgeServiceCallback client) =>
                {
                    client.OnSiteUpdated(newSiteDef);
                });
            }
        }

        /// <summary>
        /// Same flow as Layer_PropertyChanged, but the layer has to be found by a linear search
        /// over the values, since the sender is the parameters object and not the key.
        /// </summary>
        private void SiteParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            KeyValuePair<IAnnotationLayer, SiteParameters> pair = 
                cachedLayers.FirstOrDefault((KeyValuePair<IAnnotationLayer, SiteParameters> kvp) => kvp.Value == (sender as SiteParameters));
            IAnnotationLayer annotation = pair.Key;

            SiteDefinition newSiteDef = CreateSiteDefinition(annotation, sender as SiteParameters);
            SiteDefinition siteDef = cachedSiteDefinitions.Find((SiteDefinition s) => s.Guid == annotation.Guid);
            if (!newSiteDef.Equals(siteDef))
            {
                ReplaceCachedSiteDefinition(newSiteDef);
                ForAllClients((IAutoTemBridgeServiceCallback client) =>
                {
                    client.OnSiteUpdated(newSiteDef);
                });
            }
        }

        /// <summary>
        /// Keeps the entry at its index so the list order stays stable. If no entry has the Guid,
        /// it logs the problem and appends the definition, so the cache always ends up holding it.
        /// </summary>
        private void ReplaceCachedSiteDefinition(SiteDefinition newDefinition)
        {
            int index = cachedSiteDefinitions.FindIndex((SiteDefinition s) => s.Guid == newDefinition.Guid);
            if (index < 0)
            {
                Log.Write("Cannot find cached site definition for: " + newDefinition.Name + "   Guid: " + newDefinition.Guid);
                cachedSiteDefinitions.Add(newDefinition);
            }
            else
                cachedSiteDefinitions[index] = newDefinition;
        }

        /// <summary>
        /// Creates a site definition based on the annotation (layer) and the sites parameters
        /// </summary>
        /// <param name="annotation"></param>
        /// <param name="siteParams"></param>
        /// <returns></returns>
        private SiteDefinition CreateSiteDefinition(IAnnotationLayer annotation, SiteParameters siteParams)
        {
            // Lamella position
            MapsTypes.Position microscopePos = annotation.StagePosition.ToBaseType();

            // When the stage has a sample plane set, a position without Z gets Z = 0 m. For
            // example, (X, Y, null, R, AT, BT) becomes (X, Y, 0 m, R, AT, BT) before it is
            // converted.
            SEM.Interfaces.IStage stage = semManager.Stage as SEM.Interfaces.IStage;
            if (stage.IsSamplePlaneSet)
            {
                if (microscopePos.Z == null)
                    microscopePos = new MapsTypes.Position(microscopePos.X, microscopePos.Y, MapsTypes.Length.FromMeters(0), microscopePos.R, microscopePos.AT, microscopePos.BT);
            }

            // Convert to mechanical positions so we have zero dip and zero tilt, to keep everything normalized
            MapsTypes.Position mechanicalPos = semManager.Stage.StageToMechanical(microscopePos);

            // We will walk up the tree to get all elements
            Guid currentGuid = annotation.Guid; ;
            // Walks up from the site's layer toward the root to find the nearest ancestor whose
            // name marks it as a grid.
            ILayer parent = layersManagerService.FindParent(currentGuid);

            // Only a whole trimmed name of "Grid", one space and digits matches. "Grid 3" matches;
            // "Grid A" and "Grid 3 copy" do not.
            Regex gridRegex = new Regex("^Grid [0-9]+$");
            string gridName = String.Empty;
            // The walk stops at the root, where FindParent returns null, or when a layer is
            // reported as its own parent. If no ancestor matches, gridName stays empty.
            while (parent != null && parent.Guid != currentGuid)
            {
                System.Text.RegularExpressions.Match match = gridRegex.Match(parent.DisplayName.Trim());
                if (match.Success)
                {
                    gridName = parent.DisplayName.Trim();
                    break;
                }

                currentGuid = parent.Guid;
                parent = layersManagerService.FindParent(currentGuid);
            }

            // The stored position is the mechanical one. It is sent together with the stage's
            // default coordinate system, and the layer's Visible flag serves as the enabled state.
            SiteDefinition definition = new SiteDefinition(
                annotation.Guid,
                annotation.DisplayName,
                gridName,
                mechanicalPos.ToSal(), // Positions now only in mechanical coordinates
                stage.DefaultCoordinateSystem,
                annotation.Visible,
                siteParams.LamellaStatus);

            return definition;
        }

        /// <summary>
        /// Builds a metadata stage position from the base position. Missing X, Y, Z, R or AT values
        /// take their type's default, and the sixth argument is always 0.
        /// </summary>
        private Rendario.Common.Metadata.StagePosition GetMetadataPosition(MapsTypes.Position basePos)
        {
            return new StagePosition(basePos.X.GetValueOrDefault().Meters,
                                     basePos.Y.GetValueOrDefault().Meters,
                                     basePos.Z.GetValueOrDefault().Meters,
                                     basePos.R.GetValueOrDefault().Radians,
                                     basePos.AT.GetValueOrDefault().Radians,
                                     0);
        }

        /// <summary>
        /// The callback channel comes from the current WCF operation context, so this works only as
        /// part of an incoming client call. Connecting again under a name already in use replaces
        /// the old callback, raising ClientDisconnected and then ClientConnected for that name.
        /// </summary>
        public void Connect(string clientName)
        {
            IAutoTemBridgeServiceCallback callback = OperationContext.Current.GetCallbackChannel<IAutoTemBridgeServiceCallback>();

            // Make sure that the client is only connected once
            if (connectedClients.Keys.Contains(clientName))
            {
                connectedClients.Remove(clientName);
                ClientDisconnected?.Invoke(this, new ClientEventArgs(clientName));
            }

            connectedClients.Add(clientName, callback);
            ClientConnected?.Invoke(this, new ClientEventArgs(clientName));
        }

        /// <summary>
        /// An unknown name is reported as a plain InvalidOperationException rather than one of the
        /// typed faults used elsewhere.
        /// </summary>
        public void Disconnect(string clientName)
        {
            if (!connectedClients.Keys.Contains(clientName))
            {
                throw new InvalidOperationException("Cannot find callback");
            }

            connectedClients.Remove(clientName);
            ClientDisconnected?.Invoke(this, new ClientEventArgs(clientName));
        }

        /// <summary>
        /// Calls the action on every client. A client whose callback throws is logged and dropped;
        /// the drops happen after the loop because the dictionary cannot change during enumeration.
        /// Clients dropped here do not raise ClientDisconnected.
        /// </summary>
        private void ForAllClients(Action<IAutoTemBridgeServiceCallback> action)
        {
            List<string> disconnected = new List<string>();
            foreach (KeyValuePair<string, IAutoTemBridgeServiceCallback> item in connectedClients)
            {
                try
                {
                    action(item.Value);
                }
                catch (Exception e)
                {
                    Log.WriteException("Cannot communicate with AutoTem client " + item.Key, e);
                    disconnected.Add(item.Key);
                }
            }

            foreach (string item in disconnected)
            {
                connectedClients.Remove(item);
            }
        }

        /// <summary>
        /// With no open project this returns null, whereas the other project calls throw
        /// NoProjectFault.
        /// </summary>
        public ProjectDefinition GetProject()
        {
            if (projectManagerService.CurrentProject == null)
                return null;

            ProjectDefinition definition = new ProjectDefinition(projectManagerService.CurrentProject.Guid,
                                                                 projectManagerService.CurrentProject.DisplayName,
                                                                 (projectSettingsHolder.ProjectSettings != null) 
                                                                 ? projectSettingsHolder.ProjectSettings.IsLocked : false,
                                                                 GetAllSites());

            return definition;
        }

        /// <summary>
        /// Any failure while setting the flag, such as project settings that are null, is reported
        /// to the client as NoProjectFault.
        /// </summary>
        public void SetProjectLocked(bool locked)
        {
            if (projectManagerService.CurrentProject == null)
                throw new FaultException<NoProjectFault>(new NoProjectFault());

            try
            {
                projectSettingsHolder.ProjectSettings.IsLocked = locked;
            }
            catch (Exception e)
            {
                Log.WriteException("Exception when trying to lock/unlock project", e);
                throw new FaultException<NoProjectFault>(new NoProjectFault());
            }
        }

        /// <summary>
        /// Unlike GetProject, this throws when there are no project settings instead of reporting
        /// false.
        /// </summary>
        public bool IsProjectLocked()
        {
            if (projectManagerService.CurrentProject == null)
                throw new FaultException<NoProjectFault>(new NoProjectFault());

            try
            {
                return projectSettingsHolder.ProjectSettings.IsLocked;
            }
            catch (Exception e)
            {
                Log.WriteException("Exception when trying to read project lock", e);
                throw new FaultException<NoProjectFault>(new NoProjectFault());
            }
        }

        /// <summary>
        /// Returns the plugin's own folder inside the current project, looked up by
        /// PluginGuidHolder.Guid; any failure becomes NoProjectFault.
        /// </summary>
        public string GetProjectPath()
        {
            if (projectManagerService.CurrentProject == null)
                throw new FaultException<NoProjectFault>(new NoProjectFault());

            try
            {
                return configurationProvider.GetPluginProjectFolder(PluginGuidHolder.Guid);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception when trying to get project path", e);
                throw new FaultException<NoProjectFault>(new NoProjectFault());
            }
        }

        /// <summary>
        /// Returns the cached list instance itself, so in-process callers see later changes to it.
        /// </summary>
        public List<SiteDefinition> GetAllSites()
        {
            return cachedSiteDefinitions;
        }

        /// <summary>
        /// An unknown Guid gives null rather than SiteNotFoundFault.
        /// </summary>
        public SiteDefinition GetSite(Guid guid)
        {
            return cachedSiteDefinitions.Find((SiteDefinition s) => s.Guid == guid);
        }

        /// <summary>
        /// Setting the status the site already has does nothing. Otherwise the parameter handler is
        /// detached while the status changes, so no OnSiteUpdated is sent to clients. A timeline
        /// note records the change, and the cached definition is refreshed directly.
        /// </summary>
        public void SetSiteStatus(Guid guid, ELamellaStatus status)
        {
            IAnnotationLayer annotation = cachedLayers.Keys.FirstOrDefault((IAnnotationLayer a) => a.Guid == guid);
            if (annotation == null)
                throw new FaultException<SiteNotFoundFault>(new SiteNotFoundFault(guid));

            SiteParameters siteParams = cachedLayers[annotation];
            if (siteParams != null && siteParams.LamellaStatus != status)
            {
                siteParams.PropertyChanged -= SiteParameters_PropertyChanged;
                siteParams.LamellaStatus = status;
                siteParams.TimelineItems.Add(new SiteTimelineNote(DateTime.Now, $"Status changed to '{status}'"));
                siteParams.PropertyChanged += SiteParameters_PropertyChanged;

                ReplaceCachedSiteDefinition(CreateSiteDefinition(annotation, siteParams));
            }
        }

        /// <summary>
        /// The position is converted to the base type before it is compared, and setting the same
        /// position does nothing. As in SetSiteStatus, the change is recorded in the timeline, no
        /// clients are notified, and only the cached definition is refreshed.
        /// </summary>
        public void SetSiteMillingPosition(Guid guid, SALTypes.Position millingPos)
        {
            IAnnotationLayer annotation = cachedLayers.Keys.FirstOrDefault((IAnnotationLayer a) => a.Guid == guid);
            if (annotation == null)
                throw new FaultException<SiteNotFoundFault>(new SiteNotFoundFault(guid));

            SiteParameters siteParams = cachedLayers[annotation];
            MapsTypes.Position basePos = millingPos.ToBaseType();
            if (siteParams != null && siteParams.LamellaPosition != basePos)
            {
                siteParams.PropertyChanged -= SiteParameters_PropertyChanged;
                siteParams.LamellaPosition = basePos;
                siteParams.TimelineItems.Add(new SiteTimelineNote(DateTime.Now, $"Milling/Lamella position set to '{millingPos}'"));
                siteParams.PropertyChanged += SiteParameters_PropertyChanged;

                ReplaceCachedSiteDefinition(CreateSiteDefinition(annotation, siteParams));
            }
        }

        /// <summary>
        /// Enabled maps to the layer's Visible flag. The layer handler is detached during the
        /// change, so clients get no OnSiteUpdated. The cached definition is rebuilt even when the
        /// visibility did not change.
        /// </summary>
        public void SetSiteEnabled(Guid guid, bool enabled)
        {
            IAnnotationLayer annotation = cachedLayers.Keys.FirstOrDefault((IAnnotationLayer a) => a.Guid == guid);
            if (annotation == null)
                throw new FaultException<SiteNotFoundFault>(new SiteNotFoundFault(guid));

            INotifyPropertyChanged layerPropertyNotification = annotation as INotifyPropertyChanged;
            if (layerPropertyNotification != null)
                layerPropertyNotification.PropertyChanged -= Layer_PropertyChanged;

            annotation.Visible = enabled;

            if (layerPropertyNotification != null) //Need to add it back
                layerPropertyNotification.PropertyChanged += Layer_PropertyChanged;

            SiteParameters siteParams = cachedLayers[annotation];
            if (siteParams != null)
                ReplaceCachedSiteDefinition(CreateSiteDefinition(annotation, siteParams));
        }

        /// <summary>
        /// Missing image metadata is sent as an empty string instead of failing the call.
        /// </summary>
        public Plugin.Cryo.AutoTemBridge.Interfaces.SiteImageData GetSiteImageData(Guid guid)
        {
            var pickData = GetSiteImageDataInternal(guid);

            if (pickData == null)
                throw new FaultException<SiteImageNotFoundFault>(new SiteImageNotFoundFault(guid));

            return new Plugin.Cryo.AutoTemBridge.Interfaces.SiteImageData(pickData.NormalizedXPos, 
                                                                          pickData.NormalizedYPos, 
                                                                          pickData.ImageMetadata != null ? pickData.ImageMetadata.Serialize() : String.Empty);
        }

        /// <summary>
        /// Picks the tile the same way as GetSiteImageData and opens that tile's image stream
        /// again. The stream is returned undisposed.
        /// </summary>
        public System.IO.Stream GetSiteImageStream(Guid guid)
        {
            var pickData = GetSiteImageDataInternal(guid);

            if (pickData == null)
                throw new FaultException<SiteImageNotFoundFault>(new SiteImageNotFoundFault(guid));

            System.IO.Stream stream = imageDataService.GetTileImageStream(pickData.TileLayer.Guid, pickData.Row, pickData.Column);
            if (stream == null)
                throw new FaultException<SiteImageStreamFault>(new SiteImageStreamFault(guid));

            return stream;
        }

        /// <summary>
        /// Picks the viewer at the site's position. The first tile layer in the results whose tiles
        /// produce at least one image stream wins, and from its tiles the one with the newest
        /// acquisition time is returned. Null means the site is unknown, has no parameters, or has
        /// no readable tile under it.
        /// </summary>
        private TilePickData GetSiteImageDataInternal(Guid guid)
        {
            // Find the current site
            IAnnotationLayer annotation = cachedLayers.Keys.FirstOrDefault((IAnnotationLayer a) => a.Guid == guid);

            if (annotation == null)
                return null;

            SiteParameters siteParams = cachedLayers[annotation];
            if (siteParams != null)
            {
                // Pick grid at the site position to find the underlying image
                ViewerPosition viewerPos = viewerService.GetViewerPos(annotation);
                ViewerPickResults pickRes = viewerService.Pick(viewerPos);
                foreach (ViewerPickLayer picklayer in pickRes.Layers)
                {
                    if (picklayer.Layer is ITileLayer && picklayer.Tiles.Count > 0)
                    {
                        List<TilePickData> pickResults = new List<TilePickData>();
                        ITileLayer gridLayer = picklayer.Layer as ITileLayer;
                        // Tiles are visited from last to first, so pickResults[0] is the last
                        // picked tile. That tile wins whenever no later entry has a strictly newer
                        // timestamp.
                        for (int tileIdx = picklayer.Tiles.Count - 1; tileIdx >= 0; tileIdx--)
                        {
                            // Get the image metadata
                            using (System.IO.Stream tileStream = imageDataService.GetTileImageStream(gridLayer.Guid, picklayer.Tiles[tileIdx].Row, picklayer.Tiles[tileIdx].Column))
                            {
                                // Tiles without an image stream are skipped; their metadata cannot
                                // be read.
                                if (tileStream != null)
                                {
                                    MetadataQuantified tileMetadata = metadataService.GetImageMetadata<MetadataQuantified>(tileStream);
                                    TilePickData tilePick = new TilePickData(gridLayer,
                                                                             picklayer.Tiles[tileIdx].Row,
                                                                             picklayer.Tiles[tileIdx].Column,
                                                                             picklayer.Tiles[tileIdx].NormalizedXPosInTile,
                                                                             picklayer.Tiles[tileIdx].NormalizedYPosInTile,
                                                                             tileMetadata);

                                    pickResults.Add(tilePick);
                                }
                            }
                        }

                        // If none of this layer's tiles gave a stream, the search moves on to the
                        // next picked layer.
                        if (pickResults.Count > 0)
                        {
                            // Got to find the layer with the newest timestamp
                            TilePickData result = pickResults[0];
                            DateTime? time = result.ImageMetadata?.Acquisition?.AcquisitionDatetime;
                            for (int tileIdx = 1; tileIdx < pickResults.Count; tileIdx++)
                            {
                                DateTime? tileTime = pickResults[tileIdx].ImageMetadata?.Acquisition?.AcquisitionDatetime;
                                // A tile with a timestamp beats one without, and ties keep the
                                // earlier entry. For example, tiles with times [t1, none, t3],
                                // where t3 is later than t1, are collected as [t3, none, t1], so
                                // the result is t3.
                                if (tileTime != null && (time == null || tileTime > time))
                                {
                                    time = tileTime;
                                    result = pickResults[tileIdx];
                                }
                            }

                            return result;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the metadata folder of the site's layer. A missing project is reported as
        /// NoProjectFault, and any other failure as SiteNotFoundFault.
        /// </summary>
        public string GetSiteMetadataPath(Guid guid)
        {
            // Find the current site
            IAnnotationLayer annotation = cachedLayers.Keys.FirstOrDefault((IAnnotationLayer a) => a.Guid == guid);

            if (annotation == null)
                throw new FaultException<SiteNotFoundFault>(new SiteNotFoundFault(guid));

            try
            {
                return configurationProvider.GetLayerMetaDataFolder(annotation);
            }
            catch(Maps.Plugins.Interfaces.Exceptions.NoProjectException e)
            {
                Log.WriteException("Exception when trying to get site metadata path", e);
                throw new FaultException<NoProjectFault>(new NoProjectFault());
            }
            catch (Exception e)
            {
                Log.WriteException("Exception when trying to get site metadata path", e);
                throw new FaultException<SiteNotFoundFault>(new SiteNotFoundFault(guid));
            }
        }

        /// <summary>
        /// Both events are raised only by Connect and Disconnect, with the client's name as the
        /// argument.
        /// </summary>
        public event EventHandler<ClientEventArgs> ClientConnected;
        public event EventHandler<ClientEventArgs> ClientDisconnected;
    }
}
