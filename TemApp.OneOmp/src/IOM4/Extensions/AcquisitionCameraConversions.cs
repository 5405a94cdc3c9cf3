/*
 * Converts camera settings between the IOM COM interop types and the OMP interface types, mostly
 * in matched To-Omp/To-Iom pairs of stateless extension methods. Most conversions are switch
 * statements that map enum values by case and throw ArgumentOutOfRangeException for any value
 * without a counterpart. Several mappings lose information, so a round trip does not always return
 * the input. Fractionation and storage conversions build new objects: the OMP-bound ones can hand
 * the source to ReleaseCOMInstance, and the IOM-bound ones return the new COM object wrapped as an
 * IDisposable that the caller disposes. Dose-fraction frame ranges are shifted between OMP's
 * 1-based and IOM's 0-based numbering, in opposite directions, in ToOmpFractionationType and
 * ApplyFractionationTypeToIOM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Common.gen;
using Rendario.SharedObjects;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using CameraAcquisitionMode = Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode;
using EquidistantFractionation = Rendario.Applications.Common.Omp.Interface.EquidistantFractionation;
using Detector = Rendario.Applications.Common.Omp.Interface.Detector;
using ShutteringMode = Rendario.Applications.Common.Omp.Interface.ShutteringMode;
using VaridistantFractionation = Rendario.Applications.Common.Omp.Interface.VaridistantFractionation;
using ImageFileFormat = Rendario.Applications.Common.Types.ImageFileFormat;
using IOM = IomAcquisitionCameraRCW;

namespace TemApp.OneOmp.IOM4.Extensions
{
    public static class AcquisitionCameraConversions
    {
        
        /// <summary>
        /// Maps the IOM camera location to an OMP detector. Primary, LDC and BottomMount map by
        /// name, Unknown maps to Detector.Third, and any other value throws.
        /// </summary>
        public static Detector ToOmpDetector(this IOM.enCameraLocation location)
        {
            switch (location)
            {
                case IOM.enCameraLocation.Primary:
                    return Detector.Primary;

                case IOM.enCameraLocation.LDC:
                    return Detector.Ldc;

                case IOM.enCameraLocation.BottomMount:
                    return Detector.BottomMount;

                // ToOmpCameraLocation throws for Unknown, so only this method accepts it.
                case IOM.enCameraLocation.Unknown:
                    return Detector.Third;

                default:
                    throw new ArgumentOutOfRangeException(nameof(location), location, null);
            }
        }

        /// <summary>
        /// Maps the IOM camera location to an OMP CameraLocation. LDC becomes LocalDetectorChamber
        /// and Primary becomes Normal.
        /// </summary>
        public static CameraLocation ToOmpCameraLocation(this IOM.enCameraLocation location)
        {
            switch (location)
            {
                case IOM.enCameraLocation.LDC:
                    return CameraLocation.LocalDetectorChamber;

                case IOM.enCameraLocation.BottomMount:
                    return CameraLocation.BottomMount;

                case IOM.enCameraLocation.Primary:
                    return CameraLocation.Normal;
                // Unknown falls through to the default branch, so it throws here rather than
                // getting a location.
                case IOM.enCameraLocation.Unknown:
                default:
                    throw new ArgumentOutOfRangeException(nameof(location), location, null);
            }
        }

        /// <summary>
        /// One-way mapping from OMP shuttering modes to IOM shutter values. The four shared modes
        /// map by name, and the two pre-exposure modes have no IOM value.
        /// </summary>
        public static IOM.CameraShutter ToIomCameraShutter(this ShutteringMode shutteringMode)
        {
            switch (shutteringMode)
            {
                case ShutteringMode.Global:
                    return IOM.CameraShutter.Global;

                case ShutteringMode.Rolling:
                    return IOM.CameraShutter.Rolling;

                case ShutteringMode.NoShutter:
                    return IOM.CameraShutter.NoShutter;

                case ShutteringMode.Electronic:
                    return IOM.CameraShutter.Electronic;

                // The pre-exposure modes throw ArgumentException, not ArgumentOutOfRangeException,
                // so callers that catch only the out-of-range type will not catch them.
                case ShutteringMode.PreExposure:
                    throw new ArgumentException("PreExposure functionality is not supported by Win7 cameras");

                case ShutteringMode.PreExposureWithPause:
                    throw new ArgumentException("PreExposureWithPause functionality is not supported by Win7 cameras");

                default:
                    throw new ArgumentOutOfRangeException(nameof(shutteringMode), shutteringMode, null);
            }
        }

        /// <summary>
        /// Inverse of ToIomCameraAcquisitionMode. Only the continuous and snapshot modes exist on
        /// either side, and anything else throws.
        /// </summary>
        public static CameraAcquisitionMode ToOmpCameraAcquisitionMode(this IOM.CameraAcquisitionMode cameraAcquisitionMode)
        {
            switch (cameraAcquisitionMode)
            {
                case IOM.CameraAcquisitionMode.ContinuousAcquisition:
                    return CameraAcquisitionMode.Continuous;

                case IOM.CameraAcquisitionMode.Snapshot:
                    return CameraAcquisitionMode.SnapShot;

                default:
                    throw new ArgumentOutOfRangeException(nameof(cameraAcquisitionMode), cameraAcquisitionMode, null);
            }
        }

        /// <summary>
        /// Inverse of ToOmpCameraAcquisitionMode. Converting Continuous to IOM and back returns
        /// Continuous.
        /// </summary>
        public static IOM.CameraAcquisitionMode ToIomCameraAcquisitionMode(this CameraAcquisitionMode cameraAcquisitionMode)
        {
            switch (cameraAcquisitionMode)
            {
                case CameraAcquisitionMode.Continuous:
                    return IOM.CameraAcquisitionMode.ContinuousAcquisition;

                case CameraAcquisitionMode.SnapShot:
                    return IOM.CameraAcquisitionMode.Snapshot;

                default:
                    throw new ArgumentOutOfRangeException(nameof(cameraAcquisitionMode), cameraAcquisitionMode, null);
            }
        }


        /// <summary>
        /// One-to-one mapping of the three correction modes, None, Dark and DarkAndGain. It is
        /// exactly reversed by ToIomCorrectionMode.
        /// </summary>
        public static CorrectionMode ToOmpCorrectionMode( this IOM.CameraCorrectionMode correctionMode)
        {
            switch (correctionMode)
            {
                case IOM.CameraCorrectionMode.None:
                    return CorrectionMode.None;

                case IOM.CameraCorrectionMode.Dark:
                    return CorrectionMode.Dark;

                case IOM.CameraCorrectionMode.DarkAndGain:
                    return CorrectionMode.DarkAndGain;

                default:
                    throw new ArgumentOutOfRangeException(nameof(correctionMode), correctionMode, null);
            }
        }

        /// <summary>
        /// Reverse of ToOmpCorrectionMode, so any of the three modes survives a round trip
        /// unchanged.
        /// </summary>
        public static IOM.CameraCorrectionMode ToIomCorrectionMode(this CorrectionMode correctionMode)
        {
            switch (correctionMode)
            {
                case CorrectionMode.None:
                    return IOM.CameraCorrectionMode.None;
                case CorrectionMode.Dark:
                    return IOM.CameraCorrectionMode.Dark;
                case CorrectionMode.DarkAndGain:
                    return IOM.CameraCorrectionMode.DarkAndGain;
                default:
                    throw new ArgumentOutOfRangeException(nameof(correctionMode), correctionMode, null);
            }
        }

        /// <summary>
        /// Reverse of ToIomCameraShutter for the four values both sides share. A round trip of
        /// Global, Rolling, NoShutter or Electronic returns the original value.
        /// </summary>
        public static ShutteringMode ToOmpShutteringMode(this IOM.CameraShutter cameraShutter)
        {
            switch (cameraShutter)
            {
                case IOM.CameraShutter.Global:
                    return ShutteringMode.Global;

                case IOM.CameraShutter.NoShutter:
                    return ShutteringMode.NoShutter;

                case IOM.CameraShutter.Electronic:
                    return ShutteringMode.Electronic;

                case IOM.CameraShutter.Rolling:
                    return ShutteringMode.Rolling;

                default:
                    throw new ArgumentOutOfRangeException(nameof(cameraShutter), cameraShutter, null);
            }
        }

        /// <summary>
        /// Lossy mapping: MrcStack collapses to MRC and TiffCompression collapses to TIF, so the
        /// stacking and compression choices cannot be recovered from the result.
        /// </summary>
        public static ImageFileFormat ToOmpImageFormat(this IOM.ImageFileFormat imageFileFormat)
        {
            switch (imageFileFormat)
            {
                case IOM.ImageFileFormat.Emi:
                    return ImageFileFormat.EMI;

                case IOM.ImageFileFormat.Mrc:
                case IOM.ImageFileFormat.MrcStack:
                    return ImageFileFormat.MRC;

                case IOM.ImageFileFormat.Tiff:
                case IOM.ImageFileFormat.TiffCompression:
                    return ImageFileFormat.TIF;
                default:
                    throw new ArgumentOutOfRangeException(nameof(imageFileFormat), imageFileFormat, null);
            }
        }

        /// <summary>
        /// Needs the two flags to rebuild what ToOmpImageFormat drops. For example, (MRC, stacked:
        /// true) gives MrcStack and (TIF, compression: true) gives TiffCompression. EMI ignores
        /// both flags, stacked only affects MRC, and compression only affects TIF.
        /// </summary>
        public static IOM.ImageFileFormat ToIomImageFileFormat(this ImageFileFormat imageFileFormat, bool stacked, bool compression)
        {
            var fileFormat = imageFileFormat;
            switch (fileFormat)
            {
                case ImageFileFormat.EMI:
                    return IOM.ImageFileFormat.Emi;

                case ImageFileFormat.MRC:
                    return stacked ? IOM.ImageFileFormat.MrcStack : IOM.ImageFileFormat.Mrc;

                case ImageFileFormat.TIF:
                    return compression ? IOM.ImageFileFormat.TiffCompression : IOM.ImageFileFormat.Tiff;
                default:
                    throw new ArgumentOutOfRangeException(nameof(imageFileFormat), imageFileFormat, null);
            }
        }

        /// <summary>
        /// Builds a new OMP fractionation object from the runtime type of the IOM object.
        /// Equidistant copies the fraction count, varidistant copies each frame range, and EER
        /// copies nothing. Any other type throws before the release step runs, so the source is not
        /// released on that path.
        /// </summary>
        public static IFractionationType ToOmpFractionationType(this IOM.IFractionationType fractionationType, bool releaseSource = true)
        {
            // A null source returns null, and releaseSource is not consulted.
            if (fractionationType == null) return null;

            IFractionationType result;
            switch (fractionationType)
            {
                case IOM.IEquidistantFractionation equidistantFractionation:
                    var equidistant = new EquidistantFractionation();
                    equidistant.SetNumberOfFractions(equidistantFractionation.NumberOfFractions);
                    result = equidistant;
                    break;

                case IOM.IVaridistantFractionation varidistantFractionation:
                    var doseFractions = new List<IDoseFractionDefinition>();
                    // Each element of Fractions is cast to RangeInt as it is enumerated.
                    foreach (RangeInt fraction in varidistantFractionation.Fractions)
                    {
                        // Adding 1 to begin turns IOM's 0-based start into OMP's 1-based start,
                        // while end is kept unchanged. For example, IOM {begin 0, end 10} becomes
                        // frames 1 to 10, and {10, 20} becomes 11 to 20.
                        doseFractions.Add(new DoseFractionDefinition(fraction.begin + 1, fraction.end));
                    }
                    result = new VaridistantFractionation
                    {
                        DoseFractions = doseFractions
                    };
                    break;

                // The EER variant carries no settings, so only the type is carried over.
                case IOM.IEerFractionation _:
                    result = new EerFractionation();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(fractionationType), fractionationType, null);
            }

            // The source is released only after the OMP object has been fully built from it.
            // Passing false leaves the COM object with the caller.
            if (releaseSource)
            {
                fractionationType.ReleaseCOMInstance();
            }
            return result;
        }

        
        /// <summary>
        /// Creates a new IOM fractionation object matching the OMP type and fills it through the
        /// ApplyFractionationTypeToIOM overloads. A null input returns null rather than an empty
        /// disposable, so callers must check before disposing.
        /// </summary>
        public static IDisposable<IOM.IFractionationType> ToIomFractionationType(this Rendario.Applications.Common.Omp.Interface.IFractionationType fractionationType)
        {
            if (fractionationType == null) return null;

            IOM.IFractionationType iomFractionationType;
            switch (fractionationType)
            {
                case IEquidistantFractionation equidistantFractionation:
                    var equidistant = new IOM.EquidistantFractionation();
                    equidistant.ApplyFractionationTypeToIOM(equidistantFractionation);

                    iomFractionationType = equidistant;
                    break;

                case IVaridistantFractionation varidistantFractionation:
                    var varidistant = new IOM.VaridistantFractionation();
                    varidistant.ApplyFractionationTypeToIOM(varidistantFractionation);

                    iomFractionationType = varidistant;
                    break;

                // The IOM EER object is created with no settings applied.
                case IEerFractionation _:
                    iomFractionationType = new IOM.EerFractionation();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(fractionationType), fractionationType, null);
            }

            // The identity selector means the disposable wraps the new COM object itself.
            return iomFractionationType.ToDisposableCOMInstance(x => x);
        }

        /// <summary>
        /// Builds OMP storage parameters from the Gatan COM object's path, prefix, file format and
        /// data format. ImageFileFormat collapses stacked and compressed variants, and Aligned
        /// becomes None. releaseSource is passed through to ReleaseCOMInstance along with the
        /// selector.
        /// </summary>
        public static IImageStorageParameters ToOmpImageStorageParameters(this IOM.IGatanDoseFractionsStorageParameters gatanDoseFractionsStorageParameters, bool releaseSource = true)
        {
            if (gatanDoseFractionsStorageParameters == null) return null;

            return gatanDoseFractionsStorageParameters.ReleaseCOMInstance(source => new ImageStorageParameters(source.Path, source.FileNamePrefix, source.FileFormat.ToOmpImageFormat(), source.DataFormat.ToOmpDoseFractionOutputFormat()),
                                                                          releaseSource);
        }

        /// <summary>
        /// Builds the IOM storage parameters inside a disposable wrapper. The stored relative Path
        /// is joined under rootStoragePath, although Path.Combine returns source.Path alone if that
        /// path is rooted.
        /// </summary>
        public static IDisposable<IOM.GatanDoseFractionsStorageParameters> ToIomGatanDoseFractionsStorageParameters(this IImageStorageParameters imageStorageParameters, string rootStoragePath)
        {
            return imageStorageParameters.ToDisposableCOMInstance(source => new IOM.GatanDoseFractionsStorageParameters
                                                                  {
                                                                      Path = System.IO.Path.Combine(rootStoragePath, source.Path),
                                                                      FileNamePrefix = source.FileNamePrefix,
                                                                      FileFormat = source.FileFormat.ToIomImageFileFormat(true, source.FileFormat == ImageFileFormat.TIF),
                                                                      DataFormat = source.DoseFractionationOutputFormat.ToIomGatanDoseFractionsDataFormat(),
                                                                      SaveReferenceImages = source.DoseFractionationOutputFormat != DoseFractionationOutputFormat.None
                                                                  });
        }

        /// <summary>
        /// None maps to Aligned, and ToOmpDoseFractionOutputFormat maps Aligned back to None, so
        /// all three values round-trip.
        /// </summary>
        public static IOM.GatanDoseFractionsDataFormat ToIomGatanDoseFractionsDataFormat(this DoseFractionationOutputFormat doseFractionationOutputFormat)
        {
            switch (doseFractionationOutputFormat)
            {
                case DoseFractionationOutputFormat.Individual:
                    return IOM.GatanDoseFractionsDataFormat.Individual;
                case DoseFractionationOutputFormat.Summed:
                    return IOM.GatanDoseFractionsDataFormat.Summed;
                case DoseFractionationOutputFormat.None:
                    return IOM.GatanDoseFractionsDataFormat.Aligned;
                default:
                    throw new ArgumentOutOfRangeException(nameof(doseFractionationOutputFormat), doseFractionationOutputFormat, null);
            }
        }

        /// <summary>
        /// Reverse of ToIomGatanDoseFractionsDataFormat. Individual and Summed keep their names,
        /// and Aligned becomes None.
        /// </summary>
        public static DoseFractionationOutputFormat ToOmpDoseFractionOutputFormat(this IOM.GatanDoseFractionsDataFormat gatanDoseFractionsDataFormat)
        {
            switch (gatanDoseFractionsDataFormat)
            {
                case IOM.GatanDoseFractionsDataFormat.Individual:
                    return DoseFractionationOutputFormat.Individual;

                case IOM.GatanDoseFractionsDataFormat.Summed:
                    return DoseFractionationOutputFormat.Summed;

                case IOM.GatanDoseFractionsDataFormat.Aligned:
                    return DoseFractionationOutputFormat.None;

                default:
                    throw new ArgumentOutOfRangeException(nameof(gatanDoseFractionsDataFormat), gatanDoseFractionsDataFormat, null);
            }
        }

        /// <summary>
        /// Copies the four dark and gain acquire/store flags into a new OMP settings object. Null
        /// maps to null.
        /// </summary>
        public static Rendario.Applications.Common.Omp.Interface.Interface.IReferenceImageSettings ToOmpReferenceImageSettings(this IOM.IReferenceImageSettings referenceImageSettings)
        {
            if (referenceImageSettings == null) return null;

            return new Rendario.Applications.Common.Omp.Interface.Types.ReferenceImageSettings
                   {
                       AcquireDarkReferenceImage = referenceImageSettings.AcquireDarkReferenceImage,
                       AcquireGainReferenceImage = referenceImageSettings.AcquireGainReferenceImage,
                       StoreDarkReferenceImage = referenceImageSettings.StoreDarkReferenceImage,
                       StoreGainReferenceImage = referenceImageSettings.StoreGainReferenceImage,
                   };
        }

        /// <summary>
        /// Mirror of ToOmpReferenceImageSettings. It copies the same four flags into a new IOM
        /// object, and null maps to null.
        /// </summary>
        public static IOM.ReferenceImageSettings ToIomReferenceImageSettings(this Rendario.Applications.Common.Omp.Interface.Interface.IReferenceImageSettings referenceImageSettings)
        {
            if (referenceImageSettings == null) return null;

            return new IOM.ReferenceImageSettings
                   {
                       AcquireDarkReferenceImage = referenceImageSettings.AcquireDarkReferenceImage,
                       AcquireGainReferenceImage = referenceImageSettings.AcquireGainReferenceImage,
                       StoreDarkReferenceImage = referenceImageSettings.StoreDarkReferenceImage,
                       StoreGainReferenceImage = referenceImageSettings.StoreGainReferenceImage,
                   };
        }

        /// <summary>
        /// One-way mapping of the CMOS protector state. IOM Closed becomes MechanicalClosed, and
        /// Open, Closing and Opening keep their names.
        /// </summary>
        public static CmosProtectorState ToOmpCmosProtectorState(this IOM.enCmosProtectorState cmosProtectorState)
        {
            switch (cmosProtectorState)
            {
                case IOM.enCmosProtectorState.Closed:
                    return CmosProtectorState.MechanicalClosed;
                case IOM.enCmosProtectorState.Open:
                    return CmosProtectorState.Open;
                case IOM.enCmosProtectorState.Closing:
                    return CmosProtectorState.Closing;
                case IOM.enCmosProtectorState.Opening:
                    return CmosProtectorState.Opening;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cmosProtectorState), cmosProtectorState, null);
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of the IOM object and casts the OMP object to the
        /// matching interface. If the two kinds differ, the cast throws InvalidCastException. An
        /// IOM EER object falls to the default branch and throws, because EER has no settings to
        /// apply.
        /// </summary>
        public static void ApplyFractionationTypeToIOM(this IOM.IFractionationType iomFractionationType, Rendario.Applications.Common.Omp.Interface.IFractionationType ompFractionationType)
        {
            switch (iomFractionationType)
            {
                case IOM.IEquidistantFractionation equidistantFractionation:
                    equidistantFractionation.ApplyFractionationTypeToIOM((IEquidistantFractionation)ompFractionationType);
                    break;
                case IOM.IVaridistantFractionation varidistantFractionation:
                    varidistantFractionation.ApplyFractionationTypeToIOM((IVaridistantFractionation)ompFractionationType);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(iomFractionationType), iomFractionationType, null);
            }
        }

        /// <summary>
        /// Appends one IOM range per OMP dose fraction to the IOM object's existing Fractions
        /// collection. Nothing is cleared first, so any ranges already present stay ahead of the
        /// new ones.
        /// </summary>
        public static void ApplyFractionationTypeToIOM(this IOM.IVaridistantFractionation iomVaridistantFractionation,
                                                       IVaridistantFractionation varidistantFractionation)
        {
            // Snapshots the OMP fractions into a list so the sequence is enumerated only once.
            var fractions = varidistantFractionation.DoseFractions.ToList();

            foreach (var fraction in fractions)
            {
                var iomFractions = iomVaridistantFractionation.Fractions;
                // Example: an OMP fraction of frames 1 to 10 becomes begin 0, end 10, which is the
                // inverse of the conversion in ToOmpFractionationType.
                iomFractions.Add(new RangeIntClass
                                 {
                                     begin = fraction.StartFrameNumber - 1, //OMP is 1-based and IOM is 0-based
                                     end = fraction.EndFrameNumber         //Note, looks odd but the 2 definitions are slightly different - IOM defines end as one past the actual end
                                 });
            }
        }

        /// <summary>
        /// Only the fraction count is copied, because the equidistant type has no other settings.
        /// </summary>
        public static void ApplyFractionationTypeToIOM(this IOM.IEquidistantFractionation iomEquidistantFractionation, IEquidistantFractionation equidistantFractionation)
        {
            iomEquidistantFractionation.NumberOfFractions = equidistantFractionation.NumberOfFractions;
        }
    }
}
