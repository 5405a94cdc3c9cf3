/*
 * Returns the validation errors for a tile set Guid and raises ValidationChanged when they may
 * have changed.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ITileLayerValidationService
    {   
        List<IValidationError> GetErrors(Guid tilesetGuid);
        event EventHandler ValidationChanged;
    }
}
