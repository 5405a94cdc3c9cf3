/*
 * Converts commercial-info COM interop enums about the microscope configuration into OMP values.
 * These cover product family, field emission source type, condenser lens system, CompuStage piezo
 * configuration and objective lens type. Every method goes only toward OMP and is a stateless
 * switch. Each throws ArgumentOutOfRangeException carrying the offending value when no case
 * matches.
 */
using Rendario.Applications.Common.Omp.Interface;
using IomComercialInfoRCW;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversion methods for the Commercial Info module.
    /// </summary>
    public static class CommercialInfoConversions
    {
        public static MicroscopeType ToOmpMicroscopeType(this enProductFamily productFamily)
        {
            // Three product families map to three microscope types; any other family throws.
            switch (productFamily)
            {
                case enProductFamily.ePF1990S:
                    return MicroscopeType.MicroscopeF20;
                case enProductFamily.ePF2000S:
                    return MicroscopeType.MicroscopeF30;
                case enProductFamily.ePFProSpot:
                    return MicroscopeType.MicroscopeF50;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(productFamily), productFamily, null);
            }
        }

        public static FegType ToOmpFegType(this enFieldEmissionSourceType fieldEmissionSourceType)
        {
            // Only cold and Schottky sources convert; any other source type throws.
            switch (fieldEmissionSourceType)
            {
                case enFieldEmissionSourceType.eESTCold:
                    return FegType.Cold;
                case enFieldEmissionSourceType.eESTSchottky:
                    return FegType.Schottky;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(fieldEmissionSourceType), fieldEmissionSourceType, null);
            }
        }

        public static CondenserLensSystem ToOmpCondenserLensSystem(this enCondenserLensSystem condenserLensSystem)
        {
            switch (condenserLensSystem)
            {
                case enCondenserLensSystem.eCLS1:
                    return CondenserLensSystem.Cls1;
                case enCondenserLensSystem.eCLS2:
                    return CondenserLensSystem.Cls2;
                // eCLSNone has no OMP counterpart here and is listed only to reach the throw, so
                // only CLS1 and CLS2 convert.
                case enCondenserLensSystem.eCLSNone:
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(condenserLensSystem), condenserLensSystem, null);
            }
        }

        public static CompuStagePiezoConfiguration ToOmpCompuStagePiezoConfiguration(this enCompuStagePiezoConfiguration compuStagePiezoConfiguration)
        {
            switch (compuStagePiezoConfiguration)
            {
                case enCompuStagePiezoConfiguration.eCompuStagePiezoConfigAbove:
                    return CompuStagePiezoConfiguration.CompustageAboveEucentricXy;
                case enCompuStagePiezoConfiguration.eCompuStagePiezoConfigBelow:
                    return CompuStagePiezoConfiguration.CompuStageBelowEucentricXy;
                // The at-XY configuration becomes CompuStageSymmetrical, whose OMP name is not
                // derived from the IOM one. The above and below configurations map to the two
                // eucentric XY values.
                case enCompuStagePiezoConfiguration.eCompuStagePiezoConfigAtXY:
                    return CompuStagePiezoConfiguration.CompuStageSymmetrical;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(compuStagePiezoConfiguration), compuStagePiezoConfiguration, null);
            }
        }

        public static ObjectiveLensType ToOmpObjectiveLensType(this enLensType objectiveLensType)
        {
            // Ten lens types, including eOLT_USER, map one-to-one. Unlike the user-defined readout
            // area and the none condenser system, the user value converts rather than throws.
            switch (objectiveLensType)
            {
                case enLensType.eOLT_CLA:
                    return ObjectiveLensType.Cla;
                case enLensType.eOLT_LOSB25:
                    return ObjectiveLensType.Losb25;
                case enLensType.eOLT_LOSB27:
                    return ObjectiveLensType.Losb27;
                case enLensType.eOLT_LOSB32:
                    return ObjectiveLensType.Losb32;
                case enLensType.eOLT_LOSV12:
                    return ObjectiveLensType.Losv12;
                case enLensType.eOLT_LOSV18:
                    return ObjectiveLensType.Losv18;
                case enLensType.eOLT_LOSV24:
                    return ObjectiveLensType.Losv24;
                case enLensType.eOLT_STD_ISOMETRIC:
                    return ObjectiveLensType.StdIsometric;
                case enLensType.eOLT_STD_NONISOMETRIC:
                    return ObjectiveLensType.StdNonisometric;
                case enLensType.eOLT_USER:
                    return ObjectiveLensType.User;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(objectiveLensType), objectiveLensType, null);
            }
        }
    }
}
