using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using IOM = IomEnergyFilterRCW;
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.Interfaces;
using InterfGeneric = TemApp.OneOmp.Generic;

namespace TemApp.OneOmp.IOM4.Pillar
{
    /// <summary>
    /// Represents OptaTEM IOM 4 energy filter.
    /// </summary>
    /// <seealso cref="TemApp.OneOmp.Base.EnergyFilterBase&lt;IOM.IEnergyFilter, IOM.IEnergyFilterSlit&gt;" />
    public class EnergyFilter : EnergyFilterBase<IOM.IEnergyFilter, IOM.IEnergyFilterSlit>
    {
        /// <summary>
        /// Gets the iom energy filter slit.
        /// </summary>
        /// <value>
        /// The iom energy filter slit.
        /// </value>
        protected override IOM.IEnergyFilterSlit IOMEnergyFilterSlit => IOMEnergyFilter.Slit;
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        protected override string Name => CacheProperty(() => IOMEnergyFilter.Name);
        /// <summary>
        /// Gets a value indicating whether [slit available].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [slit available]; otherwise, <c>false</c>.
        /// </value>
        protected override bool IsSlitAvailable => IOMEnergyFilterSlit.IsAvailable();
        /// <summary>
        /// Gets a value indicating whether [slit inserted].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [slit inserted]; otherwise, <c>false</c>.
        /// </value>
        protected override bool IsSlitInserted => IOMEnergyFilterSlit.IsInserted();
        /// <summary>
        /// Gets or sets the width of the slit.
        /// </summary>
        /// <value>
        /// The width of the slit.
        /// </value>
        protected override double SlitWidth { get => IOMEnergyFilterSlit.Width; set => IOMEnergyFilterSlit.Width = value; }
        /// <summary>
        /// Gets the supported modes.
        /// </summary>
        /// <value>
        /// The supported modes.
        /// </value>
        protected override IEnumerable<EnergyFilterMode> SupportedModes => ((IEnumerable<IOM.EnergyFilterMode>)IOMEnergyFilter.SupportedModes).Select(x => x.ToOmpEnergyFilterMode()).ToList();
        /// <summary>
        /// Gets or sets the mode.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        protected override EnergyFilterMode Mode { get => IOMEnergyFilter.Mode.ToOmpEnergyFilterMode(); set => IOMEnergyFilter.Mode = value.ToIomEnergyFilterMode(); }
        /// <summary>
        /// Gets or sets the prism energy shift.
        /// </summary>
        /// <value>
        /// The prism energy shift.
        /// </value>
        protected override double PrismEnergyShift { get => IOMEnergyFilter.PrismEnergyShift; set => IOMEnergyFilter.PrismEnergyShift = value; }
        /// <summary>
        /// Gets or sets the high tension offset.
        /// </summary>
        /// <value>
        /// The high tension offset.
        /// </value>
        protected override double HighTensionOffset { get => IOMEnergyFilter.HighTensionEnergyShift; set => IOMEnergyFilter.HighTensionEnergyShift = value; }
        /// <summary>
        /// Gets a value indicating whether this instance is drift tube supported.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is drift tube supported; otherwise, <c>false</c>.
        /// </value>
        protected override bool IsDriftTubeSupported => IOMEnergyFilter.DriftTubeSettings?.Count > 0;
        /// <summary>
        /// Gets or sets the drift tube voltage.
        /// </summary>
        /// <value>
        /// The drift tube voltage.
        /// </value>
        protected override double DriftTubeVoltage
        {
            get
            {
                // When the platform does not support drift tube voltage, 0 is reported instead of
                // reading the IOM.
                if (!IsPropertySupported(EnergyFilterProperty.DriftTubeVoltage))
                {
                    return 0;
                }
                // Reads the value of whichever drift tube setting is active at the moment.
                return IOMEnergyFilter.ActiveDriftTubeSetting.Value;
            }
            set
            {
                // Setting an unsupported drift tube voltage is ignored without an error.
                if (!IsPropertySupported(EnergyFilterProperty.DriftTubeVoltage))
                {
                    return;
                }
                // The base class chooses which existing drift tube setting should carry the
                // requested voltage, from the current list.
                var setting = GetNewDriftTubeVoltageSetting(DriftTubeSettings.ToList(), value);
                // The chosen setting keeps its IOM object in IOMSource; the new value is written
                // onto that object and it is then made active.
                var iomSetting = (IOM.EnergyFilterDriftTubeSetting)setting.IOMSource;
                iomSetting.Value = setting.Value;
                IOMEnergyFilter.ActiveDriftTubeSetting = iomSetting;
            }
        }
        /// <summary>
        /// Gets or sets the adjust voltage.
        /// </summary>
        /// <value>
        /// The adjust voltage.
        /// </value>
        protected override double AdjustVoltage { get => IOMEnergyFilter.ZeroLossPeakCalibration.Value; set => IOMEnergyFilter.ZeroLossPeakCalibration.Value = value; }
        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        protected override EnergyFilterType Type => CacheProperty(() => ToEnergyFilterType(IOMEnergyFilter.Name));
        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        protected override EnergyFilterStatus Status => IOMEnergyFilter.IsAvailable() ?
            EnergyFilterStatus.IsAvailable :
                                                        EnergyFilterStatus.IsNotAvailable;
        /// <summary>
        /// Gets the drift tube settings.
        /// </summary>
        /// <value>
        /// The drift tube settings.
        /// </value>
        protected override IEnumerable<IEnergyFilterDriftTubeSettings> DriftTubeSettings
        {
            get
            {
                var ompDirftTubeSettingsList = new List<IEnergyFilterDriftTubeSettings>();
                // Settings are read fresh on each access; a COM item of another type throws
                // InvalidCastException.
                foreach (IOM.EnergyFilterDriftTubeSetting item in IOMEnergyFilter.DriftTubeSettings)
                {
                    ompDirftTubeSettingsList.Add(item.ToOmpEnergyFilterDriftTubeSettings());
                }
                return ompDirftTubeSettingsList;
            }
        }
        /// <summary>
        /// Gets the supported apertures.
        /// </summary>
        /// <value>
        /// The supported apertures.
        /// </value>
        protected override IEnumerable<string> SupportedApertures => CacheProperty(() =>
            {
                var result = new List<string>();
                foreach (IOM.IEnergyFilterAperture item in IOMEnergyFilter.SupportedApertures)
                {
                    result.Add(item.Name);
                }
                return result;
            });
        /// <summary>
        /// Initializes a new instance of the <see cref="EnergyFilter"/> class.
        /// </summary>
        /// <param name="iomEnergyFilter">The iom energy filter.</param>
        public EnergyFilter(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IOM.IEnergyFilter iomEnergyFilter) : base(disposeStack, platformAccess, instrument, iomEnergyFilter)
        {

        }

        /// <summary>
        /// Assures the slit inserted.
        /// </summary>
        protected override void InsertSlit()
        {
            // Inserting is only requested when the slit is out, so calling this again while it is
            // inserted does nothing.
            if (!IsSlitInserted)
            {
                IOMEnergyFilterSlit.Insert();
            }
        }

        /// <summary>
        /// Assures the slit retracted.
        /// </summary>
        protected override void RetractSlit()
        {
            // Retracting is only requested when the slit is inserted, so calling this again while
            // it is retracted does nothing.
            if (IsSlitInserted)
            {
                IOMEnergyFilterSlit.Retract();
            }
        }

        /// <summary>
        /// Gets the prism energy shift range.
        /// </summary>
        /// <returns>RangeData.</returns>
        protected override RangeData<double> GetPrismEnergyShiftRange()
        {
            return IOMEnergyFilter.PrismEnergyShiftRange.ToRangeData();
        }

        /// <summary>
        /// Determines whether [is property supported] [the specified property].
        /// </summary>
        /// <param name="prop">The property.</param>
        /// <returns>
        ///   <c>true</c> if [is property supported] [the specified property]; otherwise, <c>false</c>.
        /// </returns>
        protected override bool IsPropertySupported(EnergyFilterProperty prop)
        {
            // Whether a property is supported is decided by the platform's provider, not by the
            // IOM filter.
            return PlatformAccess.EnergyFilterSupportProvider.IsPropertySupported(this, prop);
        }

        /// <summary>
        /// Gets the high tension offset range.
        /// </summary>
        /// <returns>RangeData.</returns>
        protected override RangeData<double> GetHighTensionOffsetRange()
        {
            return IOMEnergyFilter.HighTensionEnergyShiftRange.ToRangeData();
        }

        /// <summary>
        /// Gets the width of the slit.
        /// </summary>
        /// <returns>RangeData.</returns>
        protected override RangeData<double> GetSlitWidthRange()
        {
            return IOMEnergyFilterSlit.WidthRange.ToRangeData();
        }

        /// <summary>
        /// Gets the name of the selected aperture.
        /// </summary>
        /// <returns>System.String.</returns>
        protected override string GetSelectedApertureName()
        {
            return IOMEnergyFilter.Aperture.Name;
        }

        /// <summary>
        /// Selects the aperture.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <exception cref="EnergyFilterException"></exception>
        protected override void SelectAperture(string name)
        {
            IOM.IEnergyFilterAperture selected = null;
            // Names are matched exactly and case-sensitively; the first match wins when names
            // repeat.
            foreach (IOM.IEnergyFilterAperture aperture in IOMEnergyFilter.SupportedApertures)
            {
                if (aperture.Name == name)
                {
                    selected = aperture;
                    break;
                }
            }
            // An unknown name throws before anything is assigned, so the current aperture stays
            // selected.
            IOMEnergyFilter.Aperture = selected ??
                 throw new EnergyFilterException(string.Format("Invalid aperture name '{0}'.", name));
        }
    }
}
