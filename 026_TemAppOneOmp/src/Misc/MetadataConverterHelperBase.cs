using Core.Shared.Utilities.Extensions;
using Rendario.Common.gen.Metadata;

namespace Rendario.Applications.Common.Omp.Interface.HelperClasses
{
    /// <summary>
    /// Adds to acquisition metadata the instrument values it does not hold yet: the instrument mode and the stage
    /// position. Values already present are kept.
    /// </summary>
    public abstract class MetadataConverterHelperBase : IMetadataConverterHelper
    {
        protected IInstrument Instrument { get; }

        protected MetadataConverterHelperBase(IInstrument instrument)
        {
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
        }

        protected virtual void AddMissingParameters(IMetadata metadata)
        {
            AddIfMissing(metadata, "InstrumentMode", () => Instrument.Column.Mode.ToString());
            var position = Instrument.Column.Stage.Position;
            AddIfMissing(metadata, "StagePositionX", () => position.X);
            AddIfMissing(metadata, "StagePositionY", () => position.Y);
            AddIfMissing(metadata, "StagePositionZ", () => position.Z);
            AddIfMissing(metadata, "StageAlpha", () => position.A);
            AddIfMissing(metadata, "StageBeta", () => position.B);
        }

        private static void AddIfMissing(IMetadata metadata, string name, System.Func<object> value)
        {
            if (metadata.CustomProperties.Find(name) == null) metadata.CustomProperties.Set(name, value());
        }

        void IMetadataConverterHelper.AddMissingParameters(IMetadata metadata) => AddMissingParameters(metadata);
    }
}
