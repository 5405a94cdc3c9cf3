using Core.Shared.Utilities.Extensions;
using Rendario.Common.Metadata;

namespace Rendario.Applications.Common.Omp.Interface.HelperClasses
{
    /// <summary>
    /// Adds to acquisition metadata the instrument values it does not hold yet: the acquisition time and the stage
    /// position. Values already present are kept.
    /// </summary>
    public abstract class MetadataConverterHelperBase : IMetadataConverterHelper
    {
        protected IInstrument Instrument { get; }

        protected MetadataConverterHelperBase(IInstrument instrument)
        {
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
        }

        protected virtual void AddMissingParameters(MetadataQuantified metadata)
        {
            metadata.ThrowWhenNull(nameof(metadata));
            if (metadata.Acquisition == null) metadata.Acquisition = new Acquisition();
            if (metadata.Acquisition.AcquisitionDatetime == null) metadata.Acquisition.AcquisitionDatetime = System.DateTime.Now;
            if (metadata.StagePosition == null)
            {
                // The OMP stage position holds alpha and beta tilt; a rotation axis the stage does not report.
                var position = Instrument.Column.Stage.Position;
                metadata.StagePosition = new StagePosition(position.X, position.Y, position.Z, 0, position.A, position.B);
            }
        }

        void IMetadataConverterHelper.AddMissingParameters(MetadataQuantified metadata) => AddMissingParameters(metadata);
    }
}
