using System;
using Rendario.Applications.Perseus.Base.Types;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Manages tile set templates; Templates lists all of them, and TemplatesChanged, TemplateAdded
    /// and TemplateRemoved report changes.
    /// </summary>
    public interface ITileSetTemplatesService
    {
        /// <summary>
        /// A tile set template that you have specifically enabled
        /// </summary>
        ITileSetTemplate ActivateTemplate { get; set; }
        
        /// <summary>
        /// Creates a tile set template from the tileLayer specified.  
        /// </summary>
        /// <param name="templateName">The descriptive template name to give the new template</param>
        /// <param name="tileLayer">The existing tile layer from which to create the template</param>
        /// <returns></returns>
        ITileSetTemplate CreateTemplateFromTileLayer(string templateName, ITileLayer tileLayer);
        
        /// <summary>
        /// Creates a tile set template from a tile layer.
        /// The name of the tileset layer is first pulled from the tile layer, if it cannot, the name of the template will be
        /// set to the guid of the template.
        /// </summary>
        /// <param name="tileLayer"></param>
        /// <returns>The template.</returns>
        ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer);

        /// <summary>
        /// Creates a new tile template.
        /// </summary>
        /// <param name="pluginGuid">Guid of the plugin creating this template.</param>
        /// <returns>Newly created ITileSetTemplate</returns>
        ITileSetTemplate CreateTemplate(Guid pluginGuid);

        /// <summary>
        /// Updates the target tile layer to contain the data from the given template.
        /// </summary>
        /// <param name="tileLayer">Tile layer to update with template.</param>
        /// <param name="template">    ITileSetTemplate containing the data with which to assign to the tile layer.</param>
        void CopyTileLayerToTemplate(ITileLayer tileLayer, ITileSetTemplate template);

        /// <summary>
        /// Returns the list of tileset templates valid for the given tile layer.
        /// </summary>
        /// <param name="tileLayer">Tile layer for which to return matching templates</param>
        /// <returns>List of templates that match the given tile layer</returns>
        IEnumerable<ITileSetTemplate> GetTemplatesForLayer(ITileLayer tileLayer);

        /// <summary>
        /// Adds the given tile template to the list of tile templates. 
        /// </summary>
        /// <param name="template">ITileSetTemplate to add.</param>
        void AddTemplate(ITileSetTemplate template);

        /// <summary>
        /// Remove the given tile template from the list of templates.
        /// </summary>
        /// <param name="template">ITileSetTemplate to be removed</param>
        void RemoveTemplate(ITileSetTemplate template);

        /// <summary>
        /// List of all tile set templates.
        /// </summary>
        IEnumerable<ITileSetTemplate> Templates { get; }

        /// <summary>
        /// TemplatesChanged carries no data, while TemplateAdded and TemplateRemoved carry the
        /// template concerned.
        /// </summary>
        event EventHandler TemplatesChanged;
        event EventHandler<EventArgs<ITileSetTemplate>> TemplateAdded;
        event EventHandler<EventArgs<ITileSetTemplate>> TemplateRemoved;
    }
}
