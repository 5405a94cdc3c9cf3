/*
 * Declares a tile-set template control with paired CanServe and Serve methods and a settable flag
 * marking the template as new.
 */
namespace Maps.Plugins.Interfaces.Controls
{
    public interface ITileSetTemplateControl : IControl, IPluginDescriptor
    {
        bool CanServe(ITileSetTemplate template);
        void Serve(ITileSetTemplate template);

        bool TemplateIsNew { get; set; }
    }
}
