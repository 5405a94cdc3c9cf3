/*
 * Maps the electron counting switch and its optimal conversion range from the IElectronCounting
 * COM object. The range is converted to RangeData<double>.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Extensions;
   using Rendario.Applications.Common.Types;
   using Iom4AcquisitionRCW;

   public class CapElectronCounting : CapElectronCountingBase<IElectronCounting>
   {
      protected override RangeData<double> OptimalConversionRange => IOMElectronCounting.OptimalConversionRange.ToRangeData();
      protected override bool Enabled { get => IOMElectronCounting.ElectronCounting; set => IOMElectronCounting.ElectronCounting = value; }

      public CapElectronCounting( IElectronCounting iomElectronCounting )
         : base( iomElectronCounting )
      {
      }
   }
}
