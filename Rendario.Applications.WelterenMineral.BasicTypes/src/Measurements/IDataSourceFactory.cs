/*
 * Creates a measurement data source from a folder, a tileset id and a project name.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Measurements
{
    public interface IDataSourceFactory
    {
        IMeasurementDataSource Create(string folder, Guid tilesetId, string projectname);
    }
}
