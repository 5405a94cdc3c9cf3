/*
 * Declares a post-processing action that exposes a brush color and the layer type it targets.
 */
using System;

using System.Windows.Media;

namespace Maps.Plugins.Interfaces.Controls
{
    public interface IPostProcessingAction : IAction
    {
        SolidColorBrush Color { get; }
        Type LayerType { get; }
    }
}
