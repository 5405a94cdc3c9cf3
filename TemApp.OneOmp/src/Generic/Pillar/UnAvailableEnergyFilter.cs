/*
 * Stands in for a microscope without an energy filter: only IsSlitAvailable, which reports false,
 * and Type, which reports NoEnergyFilter, return values, while every other property read or write
 * and every method throws EnergyFilterException with one shared message. Callers can check one of
 * those two members first to avoid the exception.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;

namespace TemApp.OneOmp.Generic.Pillar
{
    public sealed class UnAvailableEnergyFilter : IEnergyFilter
    {
        private const string EnergyFilterNotAvailableMessage = "Energy filter is not available.";

        // non supported energy filter

        public bool IsSlitAvailable => false;

        /// <summary>
        /// Throws even though IsSlitAvailable already reports false, so a caller must consult that
        /// flag first instead of asking whether the slit is inserted.
        /// </summary>
        public bool IsSlitInserted => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

        public bool IsDriftTubeSupported => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

        /// <summary>
        /// Both accessors throw, so assigning a width fails just as reading one does.
        /// </summary>
        public double SlitWidth
        {
            get => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

            set => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public EnergyFilterMode[] SupportedModes => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

        public EnergyFilterMode Mode
        {
            get => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

            set => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public double PrismEnergyShift
        {
            get => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

            set => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public double HighTensionOffset
        {
            get => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

            set => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public double DriftTubeVoltage
        {
            get => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

            set => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public double AdjustVoltage
        {
            get => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

            set => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        /// <summary>
        /// Besides IsSlitAvailable, this is the only member that answers without throwing.
        /// </summary>
        public EnergyFilterType Type => EnergyFilterType.NoEnergyFilter;

        public EnergyFilterStatus Status => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

        public IEnergyFilterDriftTubeSettings[] DriftTubeSettings => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

        public string[] SupportedApertures => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

        /// <summary>
        /// Even the name throws, so display code cannot read it to label the missing filter.
        /// </summary>
        public string Name => throw new EnergyFilterException(EnergyFilterNotAvailableMessage);

        public void InsertSlit()
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public void RetractSlit()
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public RangeData<double> GetPrismEnergyShiftRange()
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        /// <summary>
        /// Capability queries throw as well, so IsPropertySupported cannot be used to probe for
        /// features here.
        /// </summary>
        public bool IsPropertySupported(EnergyFilterProperty prop)
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        /// <summary>
        /// Throws before the out values are assigned, so callers get no range at all; the RangeData
        /// overload behaves the same.
        /// </summary>
        public void GetHighTensionOffsetRange(out double min, out double max)
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public RangeData<double> GetHighTensionOffsetRange()
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        /// <summary>
        /// Like the high tension overloads, both slit width range forms throw rather than returning
        /// an empty range.
        /// </summary>
        public void GetSlitWidthRange(out double min, out double max)
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public RangeData<double> GetSlitWidthRange()
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        public string GetSelectedApertureName()
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }

        /// <summary>
        /// Throws for any aperture name, null included, since the argument is never examined.
        /// </summary>
        public void SelectAperture(string name)
        {
            throw new EnergyFilterException(EnergyFilterNotAvailableMessage);
        }
    }
}
