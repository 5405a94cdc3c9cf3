/*
 * Reports dewar presence, refrigerant levels and whether the system is at nitrogen temperature
 * from an ITemperatureControl3 COM object. It hands dewar filling to a
 * TemperatureControlFillDewars instance built in the constructor. OMP dewar and level identifiers
 * are converted to IOM dewar ids before each lookup in the dewar collection.
 */
using Rendario.Applications.Common.Omp.Interface;
using IomAutoLoaderRCW;
using IomVacuumRCW;
using IDewar = IomVacuumRCW.IDewar;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    public class TemperatureControl : TemperatureControlBase<ITemperatureControl3>
    {
        private IFillDewars TemperatureControlFillDewars { get; }

        protected override bool IsAvailable => true;

        protected override IFillDewars FillDewars => TemperatureControlFillDewars;
        
        public TemperatureControl(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ITemperatureControl3 iomTemperatureControl)
            : base(disposeStack, platformAccess, instrument, iomTemperatureControl)
        {
            // Built on the same COM object and dispose stack, so filling and status reads share
            // one temperature-control connection.
            TemperatureControlFillDewars = new TemperatureControlFillDewars(DisposeStack, PlatformAccess, Instrument, iomTemperatureControl);
        }

        protected override bool IsDewarPresent(DewarId dewarId)
        {
            var dewar = GetDewar(dewarId.ToIomDewarId());
            // A dewar counts as present only when the collection returns a non-null entry for the
            // converted id.
            return dewar == null ? false : true;
        }
       
        protected override double GetRefrigerantLevel(RefrigerantLevels levelIndicator)
        {
            // The level indicator is converted to an IOM dewar id and resolved by the private
            // overload below.
            return GetRefrigerantLevel(levelIndicator.ToIomDewarId());
        }

        protected override bool IsSystemAtNitrogenTemperature()
        {
            return IOMTemperatureControl.CurrentState == enTemperatureStateID.ensteAtLN2;
        }
        
        private IDewar GetDewar(enDewarId dewarId)
        {
            return IOMTemperatureControl.DewarCollection.get_Dewar(dewarId);
        }

        private double GetRefrigerantLevel(enDewarId dewarId)
        {
            var dewar = GetDewar(dewarId);
            // Only a dewar implementing ILevelDewar can report a level. A null lookup result also
            // fails this pattern match, so any other case ends in TemperatureControlException.
            if (dewar is ILevelDewar iLevelDewar)
            {
                return iLevelDewar.GetRefrigerantLevel();
            }
            else
            {
                string message = $"Error while getting the refrigerant level. Cannot cast to ILevelDewar for {dewarId}";
                throw new TemperatureControlException(message);
            }
        }
    }
}
