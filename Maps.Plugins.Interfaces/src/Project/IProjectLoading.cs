/*
 * A plugin descriptor that loads a project and reports its progress through the given progress
 * handler.
 */
namespace Maps.Plugins.Interfaces.Project
{
    public interface IProjectLoading : IPluginDescriptor
    {
        void LoadProject(Services.IProject project, Services.IProgressHandler progressHandler);
    }
}
