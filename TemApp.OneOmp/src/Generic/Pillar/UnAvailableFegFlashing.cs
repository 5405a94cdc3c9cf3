using System;

using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Generic.Pillar
{
    /// <summary>
    /// Stands in for absent field emission gun flashing. It acts as its own event sink, and its
    /// events never fire.
    /// </summary>
    public sealed class UnAvailableFegFlashing : IFegFlashing, IFegFlashingEvents
    {
        private const string FegFlashingNotAvailableMessage = "Feg Flashing is not available.";

        /// <summary>
        /// Fired when recommended flashing has to change
        /// </summary>
        public event Action<FegFlashingType> AdvisedFlashingChanged = delegate { };

        /// <summary>
        /// Fired when requested flashing has completed.
        /// </summary>
        public event Action<bool> FlashingCompleted = delegate { };

        /// <summary>
        /// Returns empty event sink
        /// </summary>
        public IFegFlashingEvents Events => this;

        /// <summary>
        /// Returns flashing, unused, always returns None
        /// </summary>
        public FegFlashingType AdvisedFlashing => FegFlashingType.None;

        /// <summary>
        /// Starts the high temperature flashing sequence, not supported on this platform.
        /// </summary>
        public void StartHighTemperatureFlashing()
        {
            // Every flashing operation throws SourceException, including the wait for completion.
            throw new SourceException(FegFlashingNotAvailableMessage);
        }

        /// <summary>
        /// Starts the low temperature flashing sequence, not supported on this platform.
        /// </summary>
        public void StartLowTemperatureFlashing()
        {
            throw new SourceException(FegFlashingNotAvailableMessage);
        }

        /// <summary>
        /// Waits for completion of flashing
        /// </summary>
        public void WaitForFlashingCompleted()
        {
            throw new SourceException(FegFlashingNotAvailableMessage);
        }
    }
}
