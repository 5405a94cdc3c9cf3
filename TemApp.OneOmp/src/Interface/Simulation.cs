// The OMP interface layer: simulation mode and the simulated devices used in it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using TemApp.OneOmp.Interfaces.SampleLoading;

namespace Rendario.Applications.Common.Omp.Interface.Simulation
{
    /// <summary>
    /// Reads the "SimulationMode" appSetting on every call. A missing key or a value that
    /// bool.TryParse rejects gives false, so only a parseable true, such as "True" or "true", turns
    /// simulation on.
    /// </summary>
    public static class SimulationMode
    {
        /// <summary>True when the application configuration asks for simulation (appSetting "SimulationMode").</summary>
        public static bool IsApplicationInSimulation()
            => bool.TryParse(ConfigurationManager.AppSettings["SimulationMode"], out var value) && value;
    }

    /// <summary>
    /// The autoloader of an application in simulation mode: a cassette of twelve slots, the first three holding a
    /// cartridge, kept in memory.
    /// </summary>
    public sealed class SimulatedAutoloader : IAutoloader
    {
        /// <summary>
        /// Slot states by zero-based index. Enumerable.Range gives 0..11, and i &lt; 3 marks slots
        /// 0, 1 and 2 Present and the other nine Absent. Loading and unloading flip single entries,
        /// so the inventory always reflects which cartridges are in the cassette.
        /// </summary>
        private readonly AutoloaderCassetteSlotState[] slots =
            Enumerable.Range(0, 12).Select(i => i < 3 ? AutoloaderCassetteSlotState.Present : AutoloaderCassetteSlotState.Absent).ToArray();

        /// <summary>
        /// Starts Lockedout, so LoadCartridge throws until Initialize has set ReadyForOperation.
        /// </summary>
        private AutoloaderState state = AutoloaderState.Lockedout;
        /// <summary>
        /// Index of the slot the staged cartridge came from. -1 means the stage is empty, which
        /// UnloadCartridge checks.
        /// </summary>
        private int cartridgeOnStage = -1;

        public event Action<AutoloaderState> StateChanged;
        public event Action<AutoLoaderStatusDetail> ProgressUpdate;

        public bool IsAvailable => true;
        public AutoloaderState State => state;
        public int NumberOfCassetteSlots => slots.Length;
        public bool IsCassetteInDocker => true;
        public int StageCartridgeOriginSlot => cartridgeOnStage;

        public IDictionary<int, AutoloaderCassetteSlotState> GetCassetteInventory()
            => Enumerable.Range(0, slots.Length).ToDictionary(i => i, i => slots[i]);

        /// <summary>
        /// An index outside 0..11 throws IndexOutOfRangeException from the array.
        /// </summary>
        public AutoloaderCassetteSlotState GetSlotState(int index) => slots[index];

        /// <summary>
        /// One-based label: index 0 gives "Slot 1".
        /// </summary>
        public string GetSlotDescription(int index) => $"Slot {index + 1}";

        public void Initialize() => SetState(AutoloaderState.ReadyForOperation);

        public void LoadCartridge(int index)
        {
            // A second load throws, because the first load leaves the state at ReadyForUnload.
            // Loading slot 1 marks it Absent and sets cartridgeOnStage to 1.
            if (state != AutoloaderState.ReadyForOperation || slots[index] != AutoloaderCassetteSlotState.Present)
                throw new AutoloaderException($"Cartridge {index} can not be loaded in the current state ({state}, slot {slots[index]}).");
            slots[index] = AutoloaderCassetteSlotState.Absent;
            cartridgeOnStage = index;
            ProgressUpdate?.Invoke((AutoLoaderAction.Loading, index, "Done"));
            SetState(AutoloaderState.ReadyForUnload);
        }

        public void UnloadCartridge()
        {
            if (cartridgeOnStage < 0) throw new AutoloaderException("No cartridge on the stage.");
            slots[cartridgeOnStage] = AutoloaderCassetteSlotState.Present;
            // Reported before cartridgeOnStage is reset, so the event carries the origin slot
            // rather than -1.
            ProgressUpdate?.Invoke((AutoLoaderAction.Unloading, cartridgeOnStage, "Done"));
            cartridgeOnStage = -1;
            SetState(AutoloaderState.ReadyForOperation);
        }

        private void SetState(AutoloaderState value)
        {
            // The field is set before StateChanged is raised, so handlers that read State see the
            // new value.
            state = value;
            StateChanged?.Invoke(value);
        }
    }
}
