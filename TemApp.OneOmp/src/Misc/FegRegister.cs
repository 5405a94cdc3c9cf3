namespace TemApp.OneOmp.Misc
{
    using System;

    using Rendario.Applications.Common.Logging;
    using Rendario.Applications.Common.Omp.Interface;

    using Core.Shared.Utilities.Dispose;
    using Core.Shared.Utilities.Extensions;
    using Core.Shared.Utilities.Interfaces;

    using Core.Shared.Utilities.Interfaces.Dispose;
    using Core.Shared.Utilities.Interfaces.Dispatcher;
    using Rendario.Applications.Common.Omp.Interface.HelperClasses;

    using System.Linq;
    using System.Threading;
    using fegregRCW;

    /// <summary>
    /// Implements the IFEGRegister interface.
    /// This class is used to update or get information from the FEG register files.
    /// This class is using an OMP daemon called STEMfeg (fegregRCW), which is a FEG registry list manager.
    /// STEMfeg is used by multiple daemons, such as STEMtomo, STEMhead, STEMlowdose and ACQuistion@Remote
    /// to update or get information from the FEG register file.
    /// </summary>
    public sealed partial class FegRegister : DisposableObjectBase, IFegRegister
    {
        # region Variables

        /// <summary>
        /// Feg Reg object.
        /// </summary>
        private fegregRCW.FegReg fegReg;

        /// <summary>
        /// Source
        /// </summary>
        private readonly ISource source;

        /// <summary>
        /// Registers
        /// </summary>
        private object[] registers;

        /// <summary>
        /// Number of registers
        /// </summary>
        private int previousNumberOfRegisters;

        /// <summary>
        /// Open File Result
        /// </summary>
        private int fileOpenResult;

        /// <summary>
        /// Open File Name From User
        /// </summary>
        private string openFileNameFromUser;

        /// <summary>
        /// OpenFileResultError
        /// </summary>
        private const int OpenFileResultError = -99;

        /// <summary>
        /// Save File Result
        /// </summary>
        private int fileSaveResult;

        /// <summary>
        /// File Save Error
        /// </summary>
        private string fileSaveError;

        /// <summary>
        /// Save File Name From User
        /// </summary>
        private string savedFileNameFromUser;

        /// <summary>
        /// Register Name From User
        /// </summary>
        private string registerNameFromUser;

        /// <summary>
        /// Set Register Succeed
        /// </summary>
        private bool setRegisterSucceed;

        /// <summary>
        /// Fastest possible polling timeout when checking for system becomes available.
        /// </summary>
        private const int MinimumTimeoutInMilliseconds = 100;

        /// <summary>
        /// Busy wait time in milliseconds.
        /// </summary>
        private const int BusyWaitTimeInMilliseconds = 120000;

        /// <summary>
        /// Initialize wait time in milliseconds.
        /// </summary>
        private const int InitializeWaitTimeInMilliseconds = 10000;

        /// <summary>
        /// High Voltage Minimum difference in kV
        /// </summary>
        private const int HighVoltageMinimumDifference = 5000;

        /// <summary>
        /// Number of FEG Register options.
        /// </summary>
        private const int NumberOfFegRegisterOptions = 12;

        /// <summary>
        /// High tension in kV.
        /// </summary>
        private const double HighTensionInkV = 1000;

        /// <summary>
        /// Gets the Auto Reset Event to set to false options when the Operator sets Imaging options.
        /// </summary>
        private readonly AutoResetEvent setOptionsAutoResetEvent;

        /// <summary>
        /// Gets the Auto Reset Event to set to false when a register is added.
        /// </summary>
        private readonly AutoResetEvent registerAddedAutoResetEvent;

        /// <summary>
        /// Gets the Auto Reset Event to set to false when a register is deleted.
        /// </summary>
        private readonly AutoResetEvent registerDeletedAutoResetEvent;

        /// <summary>
        /// Gets the Auto Reset Event to set to false when a register is updated.
        /// </summary>
        private readonly AutoResetEvent updateRegisterAutoResetEvent;

        /// <summary>
        /// Gets the Auto Reset Event to set to false when set register is done.
        /// </summary>
        private readonly AutoResetEvent setRegisterAutoResetEvent;

        /// <summary>
        /// Gets the Auto Reset Event to set to false when a file is opened.
        /// </summary>
        private readonly AutoResetEvent fileOpenAutoResetEvent;

        /// <summary>
        /// Gets the Auto Reset Event to set to false when open file is done.
        /// </summary>
        private readonly AutoResetEvent fileSaveAutoResetEvent;

        /// <summary>
        /// Gets the SyncLock
        /// </summary>
        private object SyncLock { get; } = new object();

        /// <summary>
        /// Gets the Log
        /// </summary>
        private static LogMessage Log { get; } = new LogMessage(Constants.LogOriginator, typeof(FegRegister));

        /// <summary>
        /// Maximum Gun Lens
        /// </summary>
        private const int GunLensMax = 8;
        #endregion Variables

        # region Constructor

        /// <summary>
        /// Creates a Feg Register
        /// </summary>
        /// <param name="disposeStack">Dispose Stack.</param>
        /// <param name="source">Source.</param>
        public FegRegister(IDisposeStack disposeStack, ISource source) : this(disposeStack, source, new fegregRCW.FegRegClass())
        {
        }

        /// <summary>
        /// Feg Register C-Tor.
        /// </summary>
        /// <param name="disposeStack">Dispose Stack.</param>
        /// <param name="source">Source.</param>
        /// <param name="fegRegister">Feg Register (fegregRCW.FegReg).</param>
        public FegRegister(IDisposeStack disposeStack, ISource source, fegregRCW.FegReg fegRegister) : base(disposeStack)
        {
            // Each event is pushed on the dispose stack, so the stack owns it and disposes it
            // together with this object.
            setOptionsAutoResetEvent = DisposeStack.Push(new AutoResetEvent(false));
            registerAddedAutoResetEvent = DisposeStack.Push(new AutoResetEvent(false));
            registerDeletedAutoResetEvent = DisposeStack.Push(new AutoResetEvent(false));
            updateRegisterAutoResetEvent = DisposeStack.Push(new AutoResetEvent(false));
            setRegisterAutoResetEvent = DisposeStack.Push(new AutoResetEvent(false));
            fileOpenAutoResetEvent = DisposeStack.Push(new AutoResetEvent(false));
            fileSaveAutoResetEvent = DisposeStack.Push(new AutoResetEvent(false));

            // The source is not checked for null here; it is only used when updating the extractor
            // voltage.
            this.source = source;
            // A null COM object is rejected at once, so later use of RendarioFegRegister can only fail
            // after Dispose has set the field to null.
            this.fegReg = fegRegister.ThrowWhenNull(nameof(fegRegister));

            // The constructor waits for the FEG register server before it returns, so creating
            // this class can block for a while.
            this.WaitForReady();
            Log.Developer2.Information($"{nameof(FegRegister)}", "FegRegister created");
        }
        # endregion Constructor

        # region IFegRegister implementation

        /// <summary>
        /// Gets and sets the path to the directory that contains the FEG register files.
        /// </summary>
        public string Path
        {
            get
            {
                // Path is passed straight through to the COM object, with no local caching or
                // validation.
                return this.RendarioFegRegister.Path;
            }

            set
            {
                this.RendarioFegRegister.Path = value;
            }
        }

        /// <summary>
        /// Gets the number of entries in the FEG Register list.
        /// </summary>
        public int NumberOfRegisters => this.RendarioFegRegister.NumberOfRegisters;

        /// <summary>
        /// Gets the High Tension in kV.
        /// </summary>
        public double HighTension => (int)this.registers[(int)Settings.ES_DIAL_ESHV] * HighTensionInkV;

        /// <summary>
        /// Gets the extractor voltage: [V].
        /// </summary>
        public double ExtractorVoltage => (double)this.registers[(int)Settings.GA_DIAL_VEXT];

        /// <summary>
        /// Gets the gun lens index [0..8].
        /// </summary>
        public double GunLens
        {
            get
            {
                // The register value is cast straight to int, so the stored entry must be a boxed
                // int or the cast throws.
                int gunLens = (int)this.registers[(int)Settings.GA_DIAL_GUNLENS];
                // Values up to GunLensMax are whole lens indices. Larger values are read as
                // tenths, for example 45 becomes 4.5.
                if (gunLens <= GunLensMax)
                {
                    return gunLens;
                }

                return (double)gunLens / 10;
            }
        }

        /// <summary>
        /// Gets the spot size index: [1...11].
        /// </summary>
        public uint SpotSize => Convert.ToUInt32(this.registers[(int)Settings.PA_SPOT]);

        /// <summary>
        /// Gets the instrument mode.
        /// </summary>
        public InstrumentMode InstrumentMode => (InstrumentMode)this.registers[(int)Settings.PA_MODE] == InstrumentMode.Stem ? InstrumentMode.Stem : InstrumentMode.TEM;

        /// <summary>
        /// Gets the aperture size of a given aperture mechanism.
        /// </summary>
        /// <param name="id">Aperture mechanism id.</param>
        /// <returns>Aperture hole size.</returns>
        public double GetApertureSize(ApertureMechanismId id)
        {
            // The hole size is parsed from the aperture name. A name that is not a number gives 0
            // instead of an exception.
            var name = this.GetApertureName(id);

            return this.ParseDouble(name);
        }

        /// <summary>
        /// Gets the aperture X offset value of a given aperture mechanism.
        /// </summary>
        /// <param name="id">Aperture mechanism id.</param>
        /// <returns>Offset X value.</returns>
        public double GetApertureOffsetX(ApertureMechanismId id)
        {
            var apertureSettings = this.ToApertureOffsetSetting(id);
            // Item1 of the offset pair is the X setting. The register entry is a string and is
            // parsed like the hole size.
            var name = (string)this.registers[(int)apertureSettings.Item1];

            return this.ParseDouble(name);
        }

        /// <summary>
        /// Gets the aperture Y offset value of a given aperture mechanism.
        /// </summary>
        /// <param name="id">Aperture mechanism id.</param>
        /// <returns>Offset Y value.</returns>
        public double GetApertureOffsetY(ApertureMechanismId id)
        {
            var apertureSettings = this.ToApertureOffsetSetting(id);
            // Item2 of the offset pair is the Y setting. Text that cannot be parsed gives 0.
            var name = (string)this.registers[(int)apertureSettings.Item2];

            return this.ParseDouble(name);
        }

        /// <summary>
        /// Gets the aperture name set in hardware of a given aperture mechanism.
        /// </summary>
        /// <param name="id">Aperture mechanism id.</param>
        /// <returns>Name of the aperture hole.</returns>
        public string GetApertureName(ApertureMechanismId id)
        {
            // This reads from the register loaded by InitializeRegistryValues. If no register was
            // loaded, registers is null and this throws.
            return (string)this.registers[(int)this.ToApertureHoleSizeSetting(id)];
        }

        /// <summary>
        /// Gets the last FEG register which was loaded.
        /// </summary>
        public string LastRegisterLoaded
        {
            get
            {
                // Silent is saved here and restored in finally, so callers that set it themselves
                // keep their own setting.
                bool silentBefore = this.RendarioFegRegister.Silent;

                try
                {
                    // Silent is switched on for the duration of the read.
                    this.RendarioFegRegister.Silent = true;
                    string lastRegisterName = this.RendarioFegRegister.LastRegisterLoaded;

                    return lastRegisterName;
                }
                catch (Exception e)
                {
                    // Any failure is wrapped in FegRegisterException; the full inner exception
                    // text goes into the message.
                    throw new FegRegisterException($"Error retrieving name of the last loaded FEG register: {e}");
                }
                finally
                {
                    this.RendarioFegRegister.Silent = silentBefore;
                }
            }
        }

        /// <summary>
        /// Initializes and loads the FEG register values into this class.
        /// </summary>
        /// <param name="name">FEG Register name.</param>
        public void InitializeRegistryValues(string name)
        {
            // The name must match a register exactly; the comparison is ordinal and case
            // sensitive.
            if (!this.IsRegisterNameInList((name)))
            {
                throw new FegRegisterException($"Register name is not in the list of registers. Note that FegRegisters is case sensitive.");
            }

            // A placeholder object is passed by ref, and the COM call replaces it with the value
            // array.
            object rawValues = new object();
            this.RendarioFegRegister.GetRegisterValues(name, ref rawValues);

            // If the result is not an object[], registers becomes null and every getter that reads
            // it then throws.
            this.registers = rawValues as object[];
        }

        /// <summary>
        /// Sets a FEG register file.
        /// </summary>
        /// <param name="name">Feg Register name.</param>
        /// <param name="optionsSettings">Register options.</param>
        public void SetRegister(string name, FegRegisterOptions optionsSettings)
        {
            this.SetFegRegister(name, optionsSettings);
        }

        /// <summary>
        /// Update all register files's extraction voltage which has the same high voltage as current HW value.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <returns>True if at least one register got updated, False if no register required update</returns>
        public bool UpdateAndSaveExtractorVoltageInAllRegisters(string fileName)
        {
            // Silent is restored in finally, even when the update throws.
            bool silentStatus = this.RendarioFegRegister.Silent;

            try
            {
                this.RendarioFegRegister.Silent = true;

                // Both values are read from the hardware once, before any register is opened, so
                // every register is compared with the same values.
                double currentExtractorVoltage = this.source.FieldEmissionSource.ExtractorVoltage;
                double currentHighVoltage = this.source.HighVoltage;

                // This opens the file with the given name before its registers are listed.
                this.OpenFile(fileName);

                bool update = false;
                foreach (var name in this.GetRegisterList())
                {
                    // This reloads the registers field for each name, so after the loop it holds
                    // the values of the last register in the list.
                    this.InitializeRegistryValues(name);

                    // The voltages are compared after truncation to whole volts, for example
                    // 4100.7 and 4100.2 count as equal.
                    if ((int)this.ExtractorVoltage != (int)currentExtractorVoltage &&
                         Math.Abs(this.HighTension - currentHighVoltage) <= HighVoltageMinimumDifference)
                    {
                        Log.Developer2.Information($"Updating {fileName} register {name} extraction voltage value to {currentExtractorVoltage}");
                        // The new value goes only into the in-memory register list; it does not
                        // reach disk until SaveFile runs.
                        this.RendarioFegRegister.SetRegisterValue(name, Settings.GA_DIAL_VEXT, currentExtractorVoltage);
                        update = true;
                    }
                    else
                    {
                        Log.Developer2.Information($"No need to update the register {name}.");
                    }
                }

                // The file is saved only when at least one register changed, so an unchanged file
                // is never rewritten.
                if (update)
                {
                    this.SaveFile(fileName);
                }

                return update;
            }
            catch (Exception e)
            {
                // Errors from the open, the update and the save all end up wrapped here.
                throw new FegRegisterException($"Error setting ExtractorVoltage in the feg register file {fileName}: {e}");
            }
            finally
            {
                this.RendarioFegRegister.Silent = silentStatus;
            }
        }
        #endregion IFegRegister implementation

        # region IDisposable

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing">Disposing flag.</param>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            // The lock lets only one thread at a time release the COM instance and clear the
            // field.
            lock (this.SyncLock)
            {
                if (disposing)
                {
                    // This releases the runtime callable wrapper explicitly, so the server
                    // reference does not wait for finalization.
                    this.fegReg.ReleaseCOMInstance();

                    // Once the field is null, every later access through RendarioFegRegister throws
                    // FegRegisterException.
                    this.fegReg = null;
                }
            }

            base.Dispose(disposing);
        }
        # endregion IDisposable

        # region Private Methods

        /// <summary>
        /// Gets the aperture hole size settings corresponds to the aperture mechanism.
        /// </summary>
        /// <param name="id">Aperture mechanism id.</param>
        /// <returns>Aperture hole size settins.</returns>
        private Settings ToApertureHoleSizeSetting(ApertureMechanismId id)
        {
            switch (id)
            {
                case ApertureMechanismId.Condenser1:
                    return Settings.PA_DIAL_C1AP;

                case ApertureMechanismId.Condenser3:
                    return Settings.PA_DIAL_C3AP;

                case ApertureMechanismId.Objective:
                    return Settings.PA_DIAL_OBAP;

                case ApertureMechanismId.SelectedArea:
                    return Settings.PA_DIAL_SAAP;

                case ApertureMechanismId.CondenserMini:
                    return Settings.PA_DIAL_CMAP;

                default:
                    // Any mechanism without a hole size setting is rejected here, before the
                    // register array is indexed.
                    throw new ArgumentOutOfRangeException(nameof(id), id, "Aperture mechanism id is not valid.");
            }
        }

        /// <summary>
        /// Gets the aperture offset settings corresponds to the aperture mechanism.
        /// </summary>
        /// <param name="id">Aperture mechanism id.</param>
        /// <returns>Aperture offset settins.</returns>
        private (Settings, Settings) ToApertureOffsetSetting(ApertureMechanismId id)
        {
            switch (id)
            {
                case ApertureMechanismId.Condenser1:
                    return (Settings.PA_DIAL_C1X, Settings.PA_DIAL_C1Y);

                case ApertureMechanismId.Condenser3:
                    return (Settings.PA_DIAL_C3X, Settings.PA_DIAL_C3Y);

                case ApertureMechanismId.Objective:
                    return (Settings.PA_DIAL_OBX, Settings.PA_DIAL_OBY);

                case ApertureMechanismId.SelectedArea:
                    return (Settings.PA_DIAL_SAX, Settings.PA_DIAL_SAY);

                case ApertureMechanismId.CondenserMini:
                    // The condenser mini aperture uses the CONDAP offset settings, not a CM-named
                    // pair.
                    return (Settings.PA_DIAL_CONDAP_X, Settings.PA_DIAL_CONDAP_Y);

                default:
                    throw new ArgumentOutOfRangeException(nameof(id), id, "Aperture mechanism id is not valid.");
            }
        }

        /// <summary>
        /// Get FEG register Interface implementation.
        /// </summary>
        private fegregRCW.FegReg RendarioFegRegister
        {
            get
            {
                // All COM access goes through this check, so use after Dispose gives a
                // FegRegisterException and not a NullReferenceException.
                if (this.fegReg == null)
                {
                    throw new FegRegisterException("FegRegister has not been initialized.");
                }

                return this.fegReg;
            }
        }

        /// <summary>
        /// Parses a name and converts into a double.
        /// </summary>
        /// <param name="name">Name to be parsed.</param>
        /// <returns>Double.</returns>
        private double ParseDouble(string name)
        {
            double value;
            // The TryParse result is ignored, so unparsable or null text returns 0. Parsing uses
            // the current culture.
            double.TryParse(name, out value);

            return value;
        }

        /// <summary>
        /// On register list changed.
        /// </summary>
        private void OnRegisterListChanged()
        {
            // A change that does not raise the count counts as a delete, including a change where
            // the count stays the same.
            if (this.RendarioFegRegister.NumberOfRegisters > this.previousNumberOfRegisters)
            {
                this.registerAddedAutoResetEvent.Set();
            }
            else
            {
                this.registerDeletedAutoResetEvent.Set();
            }
        }

        /// <summary>
        /// On file saved.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="result">Expected save file result.</param>
        /// <param name="errorMsg">Error message.</param>
        private void OnFileSaved(string name, int result, string errorMsg)
        {
            // Save notifications for other files are ignored, so only the save this instance asked
            // for wakes the waiter.
            if (this.savedFileNameFromUser == name)
            {
                this.fileSaveResult = result;
                this.fileSaveError = errorMsg;
                this.fileSaveAutoResetEvent.Set();
            }
        }

        /// <summary>
        /// On register set.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="result">Result.</param>
        private void OnRegisterSet(string name, bool result)
        {
            // Only the register this instance asked for records a result; changes caused by other
            // clients are ignored.
            if (this.registerNameFromUser == name)
            {
                this.setRegisterSucceed = result;
                this.setRegisterAutoResetEvent.Set();
            }
        }

        /// <summary>
        /// On register updated.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="result">Result.</param>
        private void OnRegisterUpdated(string name, bool result)
        {
            // The result flag is ignored here; only the fact that the register was updated is
            // signalled.
            if (this.registerNameFromUser == name)
            {
                this.updateRegisterAutoResetEvent.Set();
            }
        }

        /// <summary>
        /// On options changed.
        /// </summary>
        private void OnOptionsChanged()
        {
            this.setOptionsAutoResetEvent.Set();
        }

        /// <summary>
        /// On file opened.
        /// </summary>
        /// <param name="name">Opened File Name.</param>
        /// <param name="evtArg">Expected open file result.</param>
        private void OnFileOpened(string name, int evtArg)
        {
            // The callback fires only for the file this instance opened; opens by other clients
            // are ignored.
            if (name == this.openFileNameFromUser)
            {
                this.fileOpenResult = evtArg;
                this.fileOpenAutoResetEvent.Set();
            }
        }

        /// <summary>
        /// Waits if is busy.
        /// </summary>
        /// <param name="result">Function result.</param>
        /// <param name="function">Function.</param>
        /// <param name="waitAutoResetEvent">Wait Auto Reset Event.</param>
        /// <returns>Error message if any.</returns>
        private string WaitIfBusy(FunctionResults result, Functions function, AutoResetEvent waitAutoResetEvent)
        {
            string errorMsg = string.Empty;

            // The result is read again after waiting, and a FAILED state seen on this reread is
            // reported below.
            if (result == FunctionResults.RAS_REG_FUNCTION_RESULTS_BUSY)
            {
                // This waits up to two minutes for the completion event. On timeout the server is
                // reported as still busy.
                if (!waitAutoResetEvent.WaitOne(BusyWaitTimeInMilliseconds))
                {
                    errorMsg = $"Failed to {function} FEG Register. Server still busy...";
                }

                result = this.RendarioFegRegister.get_FunctionResult(function);
            }

            if (result == FunctionResults.RAS_REG_FUNCTION_RESULTS_FAILED)
            {
                errorMsg = this.RendarioFegRegister.get_FunctionResultMessage(function);
                // When the server gives an empty failure message, a generic hint is used, so a
                // failure never comes back as an empty string.
                if (errorMsg == string.Empty)
                {
                    errorMsg = "Check if FEG register is saved in LM mode and Dual X detector is inserted";
                }
            }

            return errorMsg;
        }

        /// <summary>
        /// Waits until the Feg register has finished the function.
        /// </summary>
        /// <param name="function">The function which needs to be completed.</param>
        /// <param name="waitAutoResetEvent">Auto reset event which needs to be signalled.</param>
        /// <returns>Empty string if no call was necessary or completed successfully. Else error details.</returns>
        private string WaitForFegRegisterResult(fegregRCW.Functions function, AutoResetEvent waitAutoResetEvent)
        {
            string errorMsg = string.Empty;

            // A FAILED result here is handled as in WaitIfBusy, so an empty server message still
            // gives error details.
            switch (this.RendarioFegRegister.get_FunctionResult(function))
            {
                case FunctionResults.RAS_REG_FUNCTION_RESULTS_BUSY:
                    errorMsg = this.WaitIfBusy(FunctionResults.RAS_REG_FUNCTION_RESULTS_BUSY, function, waitAutoResetEvent);
                    break;
                case FunctionResults.RAS_REG_FUNCTION_RESULTS_FAILED:
                    errorMsg = this.WaitIfBusy(FunctionResults.RAS_REG_FUNCTION_RESULTS_FAILED, function, waitAutoResetEvent);
                    break;
                case FunctionResults.RAS_REG_FUNCTION_RESULTS_SUCCESS:
                    break;
                default:
                    // A result value outside the known three is treated as an error and not as
                    // success.
                    throw new FegRegisterException("Unknown FEG Register function result");
            }

            return errorMsg;
        }

        /// <summary>
        /// Gets the FEG register list.
        /// </summary>
        /// <returns>Array of strings.</returns>
        private string[] GetRegisterList()
        {
            object registerList = new object();
            this.RendarioFegRegister.GetRegisterList(ref registerList);

            // The COM list is two-dimensional, and column 0 of each row holds the register name.
            object[,] rawArray = (object[,])registerList;
            string[] namedRegisterList = new string[rawArray.GetLength(0)];
            for (int i = 0; i < namedRegisterList.Length; i++)
            {
                namedRegisterList[i] = (string)rawArray[i, 0];
            }

            return namedRegisterList;
        }

        /// <summary>
        /// Determines if Register Name is in List.
        /// </summary>
        /// <param name="registerName">Register name.</param>
        /// <returns>Boolean to indicate if register name is in list.</returns>
        private bool IsRegisterNameInList(string registerName)
        {
            var namedRegisterList = this.GetRegisterList();
            return namedRegisterList.Any(register => register == registerName);
        }

        /// <summary>
        /// Gets FEG Register options.
        /// </summary>
        private FegRegisterOptions GetOptions()
        {
            object fegRegisterToSetOptions = new object();
            this.RendarioFegRegister.GetOptions(ref fegRegisterToSetOptions);

            object[,] rawOptions = (object[,])fegRegisterToSetOptions;

            return ConvertToFegRegisterOptions(rawOptions);
        }

        /// <summary>
        /// Converts options to array storage based on indexing.
        /// </summary>
        /// <param name="options">Options.</param>
        private static object[] ConvertToRawOptions(FegRegisterOptions options)
        {
            // The slot order must match ConvertToFegRegisterOptions and the server's option order.
            object[] arrayStorage = new object[NumberOfFegRegisterOptions];
            arrayStorage[0] = options.FegSettings;
            arrayStorage[1] = options.Monochromator;
            arrayStorage[2] = options.Mode;
            arrayStorage[3] = options.Condenser;
            arrayStorage[4] = options.Magnification;
            arrayStorage[5] = options.DirectAlignments;
            arrayStorage[6] = options.Stigmators;
            arrayStorage[7] = options.C1Aperture;
            arrayStorage[8] = options.C3Aperture;
            arrayStorage[9] = options.ObjAperture;
            arrayStorage[10] = options.SaAperture;
            arrayStorage[11] = options.CondenserStigmator;

            return arrayStorage;
        }

        /// <summary>
        /// Converts raw options to option settings class.
        /// </summary>
        /// <param name="fegRegOptions">Raw options array.</param>
        /// <returns>Returns object of option settings class.</returns>
        private static FegRegisterOptions ConvertToFegRegisterOptions(object[,] fegRegOptions)
        {
            // Check If the headers between this daemon and server are not matching with their indexes exactly.
            if (fegRegOptions.GetLength(0) != NumberOfFegRegisterOptions)
            {
                // The row count must equal NumberOfFegRegisterOptions. Otherwise the fixed indexes
                // below would map options to the wrong fields.
                throw new FegRegisterException("Number of FegRegister options does not match with this server version.");
            }

            return new FegRegisterOptions
            {
                FegSettings = GetOptionSettings(fegRegOptions, 0),
                Monochromator = GetOptionSettings(fegRegOptions, 1),
                Mode = GetOptionSettings(fegRegOptions, 2),
                Condenser = GetOptionSettings(fegRegOptions, 3),
                Magnification = GetOptionSettings(fegRegOptions, 4),
                DirectAlignments = GetOptionSettings(fegRegOptions, 5),
                Stigmators = GetOptionSettings(fegRegOptions, 6),
                C1Aperture = GetOptionSettings(fegRegOptions, 7),
                C3Aperture = GetOptionSettings(fegRegOptions, 8),
                ObjAperture = GetOptionSettings(fegRegOptions, 9),
                SaAperture = GetOptionSettings(fegRegOptions, 10),
                CondenserStigmator = GetOptionSettings(fegRegOptions, 11),
            };
        }

        /// <summary>
        /// Converts the boolean string to its equal value from array storage.
        /// </summary>
        /// <param name="optionsSettings">Array storage.</param>
        /// <param name="index">Index of options.</param>
        /// <returns>Returns true or false.</returns>
        private static bool GetOptionSettings(object[,] optionsSettings, int index)
        {
            // Only column 0 is read; the entry must be a boxed bool or the cast throws.
            return (bool)optionsSettings[index, 0];
        }

        #endregion Private Methods
    }
}
