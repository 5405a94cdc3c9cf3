using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// A generic interface representing a layer in an image
    /// </summary>
    public interface ILayer
    {
        /// <summary>
        /// Gets or sets the unique identifier of the layer
        /// </summary>
        Guid Guid { get; set; }

        /// <summary>
        /// Gets or sets the name used to identify the layer
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Set or get the layer visibility
        /// </summary>
        bool Visible { get; set;  }
    }
}
