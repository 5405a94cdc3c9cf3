/*
 * Disposable holder for a measurement's folder, processed images and properties, with a method
 * that deletes the stored data.
 */
using System;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel
{
    public interface IMeasurementResults : IDisposable
    {
        string Folder { get; }
        IProcessedResults ProcessedImages { get; set; }
        MeasurementPropertiesNew MeasurementProperties { get; set; }
        void DeleteData();
    }
}
