/*
 * Pairs a measurement data source with the database factory provider to produce measurement data,
 * so callers depend only on the IMeasurementData interface.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements.Maps
{
    /// <summary>
    /// Static factory that always returns a MapsMeasurementData.
    /// </summary>
    public class MeasurementDataFactory
    {
        public static IMeasurementData Create(Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements.IMeasurementDataSource measurementDataSource,
            IXRayDbContextFactoryFactory dbConnectionFactoryFactory)
        {
            // Both arguments go straight to the constructor; no null checks happen here.
            return new MapsMeasurementData(measurementDataSource, dbConnectionFactoryFactory);
        }
    }
}
