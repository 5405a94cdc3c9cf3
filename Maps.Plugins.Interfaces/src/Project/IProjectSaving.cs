/*
 * A plugin descriptor that saves a project and reports its progress through the given progress
 * handler.
 */
namespace Maps.Plugins.Interfaces.Project
{
    public interface IProjectSaving : IPluginDescriptor
    {
        void SaveProject(Services.IProject project, Services.IProgressHandler progressHandler);
    }
}
