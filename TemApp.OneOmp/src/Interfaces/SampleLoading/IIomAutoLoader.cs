/*
 * Drives a sample autoloader: it reports cassette slots, docker presence, the stage cartridge
 * origin slot, state, vibration and turbo auto-off, and it offers initialize, load by slot index
 * and unload. The state, description and load availability of each slot are read by index. Changes
 * arrive as Action events on the Events object, and AutoLoaderAction lists action phases from None
 * to Done.
 */
using Rendario.Applications.Common.Omp.Interface;
using System;

namespace TemApp.OneOmp.Interfaces.SampleLoading
{
    public interface IIomAutoLoader
    {
        IIomAutoLoaderEvents Events { get; }

        int NumberOfCassetteSlots { get; }
        bool IsCassetteInDocker { get; }
        int StageCartridgeOriginSlot { get; }

        AutoloaderState State { get; }

        bool VacuumTurboAutoOff { get; set; }

        double VibrationLevel { get; }

        bool IsInitializeAvailable { get; }

        void Initialize();
        void LoadCartridge(int index);
        void UnloadCartridge();

        AutoloaderCassetteSlotState GetSlotState(int index);
        string GetSlotDescription(int index);
        bool IsLoadingAvailable(int index);
    }

    public enum AutoLoaderAction
    {
        None,
        Initializing,
        Docking,
        UnDocking,
        MappingSlot,
        Loading,
        Unloading,
        EndAccessOctagon,
        Other,
        Done
    }

    public interface IIomAutoLoaderEvents
    {
        /// <summary>
        /// Handlers receive only the new value, because an Action delegate carries no sender.
        /// </summary>
        event Action<AutoloaderState> StateChanged;
        event Action<AutoLoaderStatusDetail> ProgressUpdate;
        event Action<bool> CassetteInDockerChanged;
        event Action<bool> VacuumTurboChanged;
    }
}
