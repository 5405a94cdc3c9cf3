using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using SALTypes = Rendario.Applications.SAL;

namespace Plugin.Cryo.AutoTemBridge.Interfaces
{
    /// <summary>
    /// The bridge between Maps and an AutoTEM client: the client connects under a name, reads the open project and
    /// its lamella sites, and sets a site's status, milling position and enabled state. The client is told of
    /// project and site changes through its callback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAutoTemBridgeServiceCallback))]
    public interface IAutoTemBridgeService
    {
        [OperationContract]
        void Connect(string clientName);

        [OperationContract]
        void Disconnect(string clientName);

        [OperationContract]
        ProjectDefinition GetProject();

        [OperationContract]
        [FaultContract(typeof(NoProjectFault))]
        void SetProjectLocked(bool locked);

        [OperationContract]
        [FaultContract(typeof(NoProjectFault))]
        bool IsProjectLocked();

        [OperationContract]
        [FaultContract(typeof(NoProjectFault))]
        string GetProjectPath();

        [OperationContract]
        List<SiteDefinition> GetAllSites();

        [OperationContract]
        SiteDefinition GetSite(Guid guid);

        [OperationContract]
        [FaultContract(typeof(SiteNotFoundFault))]
        void SetSiteStatus(Guid guid, ELamellaStatus status);

        [OperationContract]
        [FaultContract(typeof(SiteNotFoundFault))]
        void SetSiteMillingPosition(Guid guid, SALTypes.Position millingPos);

        [OperationContract]
        [FaultContract(typeof(SiteNotFoundFault))]
        void SetSiteEnabled(Guid guid, bool enabled);

        [OperationContract]
        [FaultContract(typeof(SiteImageNotFoundFault))]
        SiteImageData GetSiteImageData(Guid guid);

        [OperationContract]
        [FaultContract(typeof(SiteImageNotFoundFault))]
        [FaultContract(typeof(SiteImageStreamFault))]
        Stream GetSiteImageStream(Guid guid);

        [OperationContract]
        [FaultContract(typeof(SiteNotFoundFault))]
        [FaultContract(typeof(NoProjectFault))]
        string GetSiteMetadataPath(Guid guid);
    }

    /// <summary>
    /// What a connected client is told; the calls do not wait for the client.
    /// </summary>
    public interface IAutoTemBridgeServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnProjectOpened(ProjectDefinition project);

        [OperationContract(IsOneWay = true)]
        void OnProjectClosed();

        [OperationContract(IsOneWay = true)]
        void OnSiteAdded(SiteDefinition site);

        [OperationContract(IsOneWay = true)]
        void OnSiteDeleted(Guid guid);

        [OperationContract(IsOneWay = true)]
        void OnSiteUpdated(SiteDefinition site);
    }
}
