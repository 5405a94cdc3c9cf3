/*
 * Extends IProjectInfo with the project's holder, a way to set the holder by Guid, and unique
 * naming for a layer added to a group.
 */
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProject : IProjectInfo
    {
        IHolderInfo Holder { get; }
        void SetHolder(Guid holderGuid);
        void AssignUniqueLayerName(ILayerGroup targetGroup, ILayer newLayer);
    }
}
