/*
 * Checks and creates dose fractionation types on an IDoseFractionation COM object. At most one
 * settings wrapper is kept at a time, in FractionationSettings.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    using Core.Shared.Utilities.Dispatchers;
    using Core.Shared.Utilities.Interfaces.Dispose;
    using Core.Shared.Utilities.Interfaces.Dispatcher;
    using Core.Shared.Utilities.Dispose;
    using Core.Shared.Utilities.Interfaces;
    using TemApp.OneOmp.Base;
    using TemApp.OneOmp.Interfaces;
    using TemApp.OneOmp.Interfaces.CameraCapabilities;
    using TemApp.OneOmp.IOM4.Extensions;
    using Rendario.Applications.Common.Omp.Interface;
    using Iom4AcquisitionRCW;


    using static TemApp.OneOmp.Extensions.CameraCapabilitiesExtensions;

    public class CapDoseFractionationFactory : CapDoseFractionationFactoryBase<IDoseFractionation>
   {
      protected override ICapFractionationSettings FractionationSettings { get; set; }

      public CapDoseFractionationFactory( IDisposeStack disposeStack, IPlatformAccess platformAccess, IDoseFractionation iomDoseFractionation )
         : base( disposeStack, platformAccess, iomDoseFractionation )
      {
      }

      protected override bool SupportsFractionationType( FractionationType type )
      {
         var interfaceId = type.ToIomInterfaceId();
         // The COM call takes the interface id by ref, so a local copy is passed.
         return IOMDoseFractionation.get_SupportsFractionType( ref interfaceId );
      }

      protected override ICapFractionationSettings CreateFractionationSettings( IFractionationType input )
      {
         // The previous settings are disposed and cleared first, even when input is null. In that
         // case, null is returned and nothing is stored.
         ResetFractionationSettings();
         if( input is null ) return null;

         // Creation runs through the platform COM dispatcher at Background priority. The returned
         // object is then wrapped according to the input type and stored.
         object iomFractionationSettings = PlatformAccess.COMDispatcher.Invoke( () => IOMDoseFractionation.CreateFractionType(input.ToIomInterfaceId()),
            DispatcherPriority.Background );
         return ( FractionationSettings = input.ToCapFractionationSettings( iomFractionationSettings ) );
      }

      private void ResetFractionationSettings()
      {
         // TryDispose is applied to the stored value, which is still null on the first call.
         FractionationSettings.TryDispose();
         FractionationSettings = null;
      }
   }
}
