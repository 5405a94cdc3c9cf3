/*
 * Adapts an instrument's column and optics interfaces to the shared projection model by forwarding
 * focus, shifts, stigmators and modes, and by translating magnification and camera length between
 * instrument objects and 1-based indices. Magnifications and camera lengths are read from the
 * optics for each objective lens mode and cached in two buffers. Every index-based member first
 * calls InvalidateBuffers with the current column mode, and that call is what puts the buffers
 * into the cache, so the buffer properties throw if read before it. A buffer is rebuilt only when
 * the TEM/EFTEM series changes, or, for magnifications, when the choice between Mag2 and low-mag
 * changes. The constructor subscribes to the optics MagnificationChanged event and registers the
 * unsubscription on the dispose stack.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Common.gen;
using Rendario.SharedObjects;
using IomOpticsRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Generic.Pillar;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using ProjectorMode = Rendario.SharedObjects.ProjectorMode;
using ICameraLength = Rendario.Applications.Common.Omp.Interface.Interface.ICameraLength;
using IMagnification = Rendario.Applications.Common.Omp.Interface.Interface.IMagnification;

namespace TemApp.OneOmp.IOM4.Pillar
{
    public class Projection
        : ProjectionBase<IColumn2_2, IOptics2>
    {
        private const string InvalidateBuffersNotCalled = "InvalidateBuffers needs to be called first.";

        /// <summary>
        /// Records whether the cached magnification buffer was built with Mag2 rather than low-mag
        /// as its second list; BuildMagnificationCollection sets it and
        /// InvalidateMagnificationBuffer compares it against the column's current objective mode.
        /// </summary>
        private bool magnificationBufferIsMag2;

        /// <summary>
        /// The factory only throws. The real buffer is put in the cache under this property's name
        /// by InvalidateMagnificationBuffer, so any read before InvalidateBuffers ends in
        /// InvalidOperationException.
        /// </summary>
        private MagnificationBuffer MagnificationBuffer => CacheProperty<MagnificationBuffer>(() =>
        {
            throw new InvalidOperationException(InvalidateBuffersNotCalled);
        });

        /// <summary>
        /// Same pattern as MagnificationBuffer: InvalidateCameraLengthBuffer fills this cache
        /// entry, and reading it earlier throws.
        /// </summary>
        private CameraLengthBuffer CameraLengthBuffer => CacheProperty<CameraLengthBuffer>(() =>
        {
            throw new InvalidOperationException(InvalidateBuffersNotCalled);
        });

        /// <summary>
        /// Image shift and diffraction shift both go through this deflector; the cast result is
        /// passed through ThrowWhenNull.
        /// </summary>
        protected IImageDcDeflector IOMImageDcDeflector => IOMOptics.Deflectors[enDeflector.DC_Image].As<IImageDcDeflector>().ThrowWhenNull(nameof(Alignments));

        protected ILens IOMObjectiveLens => IOMOptics.Lenses[enLens.Objective];

        /// <summary>
        /// Created once and then served from the cache.
        /// </summary>
        protected sealed override IProjectionAlignments Alignments => CacheProperty(() => new ProjectionAlignments(DisposeStack, PlatformAccess, Instrument, IOMOptics));

        protected sealed override uint MagnificationIndex
        {
            get
            {
                // Outside imaging mode the getter returns 0, while the setter throws.
                var mode = Instrument.Column.Mode;
                if (mode.ProjectorMode != ProjectorMode.ImagingMode)
                {
                    return 0;
                }

                // Update buffer for the series that is currently being used.
                InvalidateBuffers(mode);

                var idx = 0u;
                var magnification = IOMOptics.GetMagnification();
                // A match needs the lens mode, the displayed magnification value and the
                // magnification sub-mode all to agree with a buffer entry.
                var entry = MagnificationBuffer.Find(mode.ObjectiveLensMode, magnification.DisplayValue, magnification.MagnificationSubMode.ToOmpOpticalSubMode());
                if (entry == null)
                {
                    throw new ProjectionException("Could not find index in list of magnifications");
                }

                idx = entry.Index;
                return idx;
            }
            set
            {
                var mode = Instrument.Column.Mode;
                if (mode.ProjectorMode != ProjectorMode.ImagingMode)
                {
                    throw new ProjectionException("MagnificationIndex can only be accessed in imaging mode.");
                }

                // Update buffer for the series that is currently being used.
                InvalidateBuffers(mode);

                // The index is 1-based and spans both lens modes, so one index can select a
                // low-mag or Mag2 entry while the column is in normal mode; a null result means
                // the index is out of range.
                var magnification = MagnificationBuffer[value];
                if (magnification == null)
                {
                    throw new ProjectionException("index is out of range");
                }

                // The column mode is switched before SetMagnification so that the instrument is
                // already in the lens mode the chosen entry belongs to.
                if (mode.ObjectiveLensMode != magnification.ObjectiveLensMode)
                {
                    // Switching objective lens mode will also lead to switching of the entire magnification series.
                    mode.ObjectiveLensMode = magnification.ObjectiveLensMode;
                    Instrument.Column.Mode = mode;
                }

                IOMOptics.SetMagnification((IomOpticsRCW.IMagnification)magnification.IOMSource);
            }
        }

        protected sealed override double Magnification
        {
            get
            {
                var result = IOMOptics.GetMagnification();
                // Returns 0 when the optics report no magnification.
                return result?.DisplayValue ?? 0;
            }
            set
            {
                var mode = Instrument.Column.Mode;

                if (mode.ProjectorMode != ProjectorMode.ImagingMode)
                {
                    throw new ProjectionException("Magnification level can only be accessed in imaging mode.");
                }

                // At most one of these flags is true; when the lens mode is LowMag both are false,
                // and the low-mag list is then used as the non-normal side.
                var normal = mode.ObjectiveLensMode == ObjectiveLensMode.Normal;
                var mag = mode.ObjectiveLensMode == ObjectiveLensMode.Mag2Mode;

                InvalidateBuffers(mode);

                // Each lookup returns the entry nearest to the requested value within one lens
                // mode; the second lens mode is Mag2 or LowMag, depending on the current mode.
                var closestMagnificationInNormalMode = MagnificationBuffer.FindClosestMagnificationForMode(ObjectiveLensMode.Normal, value);
                var closestMagnificationInLowOrMag2Mode = MagnificationBuffer.FindClosestMagnificationForMode(mag ? ObjectiveLensMode.Mag2Mode : ObjectiveLensMode.LowMag, value);

                // Buffers may have matching values (overlap)
                var isOverlappingRangeValue = MagnificationBuffer.IsMagnificationValueInOverlappingRange(value);

                // This value cannot be set in both modes - use the one with the value closest to the target
                if (!isOverlappingRangeValue)
                {
                    // Outside the overlap, the nearer candidate wins and the lens mode may change.
                    // Example: for 1000, a low-mag candidate of 950 (distance 50) beats a normal
                    // candidate of 1100 (distance 100). Ties go to Normal because the comparison
                    // is strict.
                    if (Math.Abs(closestMagnificationInLowOrMag2Mode.NominalMagnification - value) <
                        Math.Abs(closestMagnificationInNormalMode.NominalMagnification - value))
                    {
                        SetClosestMagnification(mode, mag ? ObjectiveLensMode.Mag2Mode : ObjectiveLensMode.LowMag, closestMagnificationInLowOrMag2Mode);
                    }
                    else
                    {
                        SetClosestMagnification(mode, ObjectiveLensMode.Normal, closestMagnificationInNormalMode);
                    }
                    return;
                }

                // Inside the overlapping range the current lens mode is kept and the column mode
                // is not rewritten: the normal candidate is used in normal mode, otherwise the
                // low-mag or Mag2 candidate.
                IOMOptics.SetMagnification((IomOpticsRCW.IMagnification)(normal ? closestMagnificationInNormalMode.IOMSource : closestMagnificationInLowOrMag2Mode.IOMSource));
            }
        }

        protected override double Focus
        {
            get
            {
                return IOMOptics.Focus;
            }
            set
            {
                IOMOptics.Focus = value;
            }
        }

        protected override double DeFocus
        {
            get
            {
                return IOMOptics.Defocus;
            }
            set
            {
                IOMOptics.Defocus = value;
            }
        }

        protected sealed override SizeF ImageBeamShift
        {
            get { return IOMOptics.RawImageBeamShift.ToSizeF(true); }
            // The converted coordinate is disposed by the using block once it has been written to
            // the optics; the other SizeF setters below follow the same pattern.
            set { using (var coordinate = value.ToCoordinateFloat()) { IOMOptics.RawImageBeamShift = coordinate.Object; } }
        }

        protected override SizeF ImageShift
        {
            get { return IOMImageDcDeflector.RawShift.ToSizeF(true); }
            set { using (var coordinate = value.ToCoordinateFloat()) { IOMImageDcDeflector.RawShift = coordinate.Object; } }
        }

        protected override SizeF DiffractionShift
        {
            get { return IOMImageDcDeflector.Tilt.ToSizeF(true); }
            set { using (var coordinate = value.ToCoordinateFloat()) { IOMImageDcDeflector.Tilt = coordinate.Object; } }
        }

        protected override MagnificationSeries MagnificationSeries
        {
            get
            {
                return IOMColumn.GetMode().EftemMode.ToOmpMagnificationSeries();
            }
            // Read-modify-write: the whole column mode is read, only the EFTEM setting is changed,
            // and the mode is written back.
            set
            {
                var columnMode = IOMColumn.GetMode();
                columnMode.EftemMode = value.ToIomEftemMode();
                IOMColumn.SetMode(columnMode);
            }
        }

        /// <summary>
        /// Only the optical mode is needed here, so the sub-mode callback skips the magnification
        /// query.
        /// </summary>
        protected override OpticalMode OpticalMode => GetOpticalModes(SkipOpticalSubMode).Item1;

        /// <summary>
        /// The sub-mode callback queries the current magnification, but GetOpticalModes invokes it
        /// only in imaging mode with low-mag or Mag2.
        /// </summary>
        protected override OpticalSubMode OpticalSubMode => GetOpticalModes(GetOpticalSubModeBasedOnCurrentMagnification).Item2;

        protected override double ObjectiveExcitation => IOMObjectiveLens.OutputValue;

        protected override ProjectionMode Mode
        {
            get
            {
                return IOMColumn.GetMode().ProjectorMode.ToOmpProjectionMode();
            }
            set
            {
                // Read-modify-write of the column mode that changes only the projector mode.
                var columnMode = IOMColumn.GetMode();
                columnMode.ProjectorMode = value.ToIomProjectorMode();

                IOMColumn.SetMode(columnMode);
            }
        }

        protected override double CameraLength
        {
            get
            {
                // Returns 0 outside diffraction mode rather than asking the optics.
                if (Mode != ProjectionMode.Diffraction)
                {
                    return 0;
                }

                return IOMOptics.GetCameraLength().DisplayValue;
            }
        }

        protected override uint CameraLengthIndex
        {
            get
            {
                var mode = Instrument.Column.Mode;
                if (mode.ProjectorMode != ProjectorMode.DiffractionMode)
                {
                    return 0;
                }

                // Update buffer for the series that is currently being used.
                InvalidateBuffers(mode);

                var idx = 0u;
                // The entry is matched by lens mode and the currently displayed camera length.
                var entry = CameraLengthBuffer.Find(mode.ObjectiveLensMode, CameraLength);
                if (entry == null)
                {
                    throw new ProjectionException("Could not find index in list of camera lengths.");
                }

                idx = entry.Index;
                return idx;
            }
            set
            {
                var mode = Instrument.Column.Mode;
                if (mode.ProjectorMode != ProjectorMode.DiffractionMode)
                {
                    throw new ProjectionException("CameraLengthIndex can only be accessed in diffraction mode.");
                }

                // Update buffer for the series that is currently being used.
                InvalidateBuffers(mode);

                // The lookup is done within the current lens mode's list; the entry's own lens
                // mode is then checked, and the column mode is switched first if it differs.
                var cameraLength = CameraLengthBuffer.GetCameraLength(mode.ObjectiveLensMode, value);
                if (cameraLength == null)
                {
                    throw new ProjectionException("index is out of range");
                }

                if (mode.ObjectiveLensMode != cameraLength.ObjectiveLensMode)
                {
                    // Switching objective lens mode will also lead to switching of the entire camera length series.
                    mode.ObjectiveLensMode = cameraLength.ObjectiveLensMode;
                    Instrument.Column.Mode = mode;
                }

                IOMOptics.SetCameraLength((IomOpticsRCW.ICameraLength)cameraLength.IOMSource);

                // Wait for the camera length to stabilize when auto normalization is enabled
                if (((INormalization)IOMColumn.Normalization).AutoNormalizeEnabled)
                {
                    Task.Delay(TimeSpan.FromSeconds(Constants.CameraLengthStabilizationTimeInSeconds)).Wait();
                }
            }
        }

        protected override IEnumerable<ICameraLength> CameraLengths
        {
            get
            {
                // Update buffer for the series that is currently being used.
                var mode = Instrument.Column.Mode;
                if (mode.ProjectorMode != ProjectorMode.DiffractionMode)
                {
                    // Outside diffraction mode an empty sequence is returned and the buffers are
                    // not touched.
                    return Enumerable.Empty<ICameraLength>();
                }

                InvalidateBuffers(mode);

                return CameraLengthBuffer.GetCameraLengths(mode.ObjectiveLensMode);
            }
        }

        protected override double StemFocus
        {
            get
            {
                // Reads the same optics Defocus as DeFocus, but inside StemExtensions.Do with the
                // beam-setup strategy; the setter and ChangeStemFocus wrap their writes the same
                // way.
                return StemExtensions.Do(enStemFocusStrategy.BeamSetupStrategy, IOMColumn, () =>
                {
                    return IOMOptics.Defocus;
                });
            }
            set
            {
                StemExtensions.Do(enStemFocusStrategy.BeamSetupStrategy, IOMColumn, () =>
                {
                    return IOMOptics.Defocus = value;
                });
            }
        }

        protected override SizeF DiffractionStigmator
        {
            get { return IOMOptics.Stigmators[enStigmator.Diffraction].InputValue.ToSizeF(true); }
            set { using (var coordinate = value.ToCoordinateFloat()) { IOMOptics.Stigmators[enStigmator.Diffraction].InputValue = coordinate.Object; } }
        }

        protected override SizeF ObjectiveStigmator
        {
            get { return IOMOptics.Stigmators[enStigmator.Objective].InputValue.ToSizeF(true); }
            set { using (var coordinate = value.ToCoordinateFloat()) { IOMOptics.Stigmators[enStigmator.Objective].InputValue = coordinate.Object; } }
        }

        /// <summary>
        /// Both objective focus and defocus are always reported as available, and they are routed
        /// through the optics StemFocus object.
        /// </summary>
        protected override bool IsObjectiveFocusAvailable => true;

        protected override double ObjectiveFocus
        {
            get => IOMOptics.StemFocus.GetObjectiveFocus();
            set => IOMOptics.StemFocus.SetObjectiveFocus(value);
        }

        protected override bool IsObjectiveDeFocusAvailable => true;

        protected override double ObjectiveDeFocus
        {
            get => IOMOptics.StemFocus.GetObjectiveDefocus();
            set => IOMOptics.StemFocus.SetObjectiveDefocus(value);
        }

        public Projection(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IColumn2_2 iomColumn, IOptics2 iomOptics)
            : base(disposeStack, platformAccess, instrument, iomColumn, iomOptics)
        {
            // The event interface is obtained from the optics object by casting and checked by
            // ThrowWhenNull before subscribing.
            var iomEvents = iomOptics.As<IOptics2Events_Event>().ThrowWhenNull("IOMIOptics2Events");
            SubscribeToEvents(iomEvents);
        }

        protected sealed override IEnumerable<ICameraLength> GetCameraLengths(Rendario.SharedObjects.ProbeMode? probeMode)
        {
            // Update buffer for the series that is currently being used.
            var mode = Instrument.Column.Mode;
            // The mode is adjusted only to choose the lens mode whose list is returned; this
            // method does not write it back to Instrument.Column.Mode. InvalidateBuffers reads
            // only its EFTEM flag, so the projector and probe changes here do not affect which
            // buffer is used.
            mode.ProjectorMode = ProjectorMode.DiffractionMode;
            // With a probe mode the low-mag camera lengths are returned; without one, the normal
            // ones.
            if (probeMode != null)
            {
                mode.ProbeMode = probeMode.Value;
                // Switching objective lens mode will also lead to switching of the entire magnification series.
                mode.ObjectiveLensMode = ObjectiveLensMode.LowMag;
            }
            else
            {
                mode.ObjectiveLensMode = ObjectiveLensMode.Normal;
            }

            InvalidateBuffers(mode);

            return CameraLengthBuffer.GetCameraLengths(mode.ObjectiveLensMode);
        }

        /// <summary>
        /// Indices are sequential within one lens mode, so the Index keys of the dictionary are
        /// distinct.
        /// </summary>
        protected override IReadOnlyDictionary<uint, IMagnification> GetTemMagnifications(ObjectiveLensMode objectiveLensMode)
        {
            // Update buffer for the series that is currently being used.
            var columnMode = Instrument.Column.Mode;
            InvalidateBuffers(columnMode);

            var temMagnifications = MagnificationBuffer.GetTemMagnifications(objectiveLensMode);

            // Explicit cast required
            return temMagnifications.ToDictionary(x => x.Index, x => (IMagnification)x);
        }

        protected override void ChangeStemFocus(double deFocusChange)
        {
            StemExtensions.Do(enStemFocusStrategy.BeamSetupStrategy, IOMColumn, () =>
            {
                // Adds the change to the current defocus instead of setting an absolute value.
                return IOMOptics.Defocus += deFocusChange;
            });
        }

        private void InvalidateBuffers(ColumnMode mode)
        {
            // The series depends only on the EFTEM flag of the given mode.
            var series = mode.Eftem ? MagnificationSeries.Eftem : MagnificationSeries.Tem;
            InvalidateMagnificationBuffer(series);
            InvalidateCameraLengthBuffer(series);
        }

        private void InvalidateMagnificationBuffer(MagnificationSeries series)
        {
            var isCached = this.IsCached(nameof(MagnificationBuffer));
            // The Mag2 state is read straight from the column instead of from the mode passed to
            // InvalidateBuffers.
            var isMag2Mode = IOMColumn.GetMode().ObjectiveMode == enObjectiveMode.Mag2;
            // The buffer is rebuilt only when the series (TEM or EFTEM) or the choice between Mag2
            // and low-mag changes; otherwise it is read from the instrument once and reused.
            if (isCached && MagnificationBuffer.MagnificationModeSeries == series && magnificationBufferIsMag2 == isMag2Mode)
            {
                // No update required
                return;
            }

            // The old buffer is disposed through the dispose stack and its cache entry is cleared,
            // so that the CacheProperty call below runs its factory instead of returning the stale
            // instance.
            if (isCached)
            {
                DisposeStack.DisposeItem(MagnificationBuffer);
                InvalidateCacheProperty(nameof(MagnificationBuffer));
            }

            CacheProperty<MagnificationBuffer>(() =>
            {
                return new MagnificationBuffer(DisposeStack, BuildMagnificationCollection(), series);
            }, nameof(MagnificationBuffer));
        }

        private void InvalidateCameraLengthBuffer(MagnificationSeries series)
        {
            var isCached = IsCached(nameof(CameraLengthBuffer));
            // Camera lengths are always built from the Tem and LowMagMode lists, so only a series
            // change forces a rebuild here.
            if (IsCached(nameof(CameraLengthBuffer)) && CameraLengthBuffer.MagnificationModeSeries == series)
            {
                // No update required
                return;
            }

            if (isCached)
            {
                DisposeStack.DisposeItem(CameraLengthBuffer);
                InvalidateCacheProperty(nameof(CameraLengthBuffer));
            }

            CacheProperty<CameraLengthBuffer>(() =>
            {
                return new CameraLengthBuffer(DisposeStack, BuildCameraLengthCollection(), series);
            }, nameof(CameraLengthBuffer));
        }

        private IDictionary<ObjectiveLensMode, ICollection<Magnification>> BuildMagnificationCollection()
        {
            var result = new Dictionary<ObjectiveLensMode, ICollection<Magnification>>();
            // The mode object is changed locally to query each list and is never passed to
            // SetMode, so the column itself is not switched.
            var columnMode = IOMColumn.GetMode();

            columnMode.ProjectorMode = enProjectorMode.enImagingMode;

            var isMag2Mode = columnMode.ObjectiveMode == enObjectiveMode.Mag2;
            magnificationBufferIsMag2 = isMag2Mode;

            columnMode.ObjectiveMode = enObjectiveMode.Tem;
            // ToList forces the lazy iterator to query the optics now, before columnMode is
            // changed for the second list; without it, both lists would be read with the later
            // objective mode. It also provides the Count used for the next start index.
            var regular = RetrieveMagnifications(columnMode, 1).ToList();
            result.Add(columnMode.ObjectiveMode.ToOmpObjectiveLensMode(), regular);
            // The second list is Mag2 when the column is currently in Mag2, otherwise low-mag. Its
            // indices continue after the normal list: with 30 normal entries, the second list
            // starts at 31.
            if (isMag2Mode)
            {
                columnMode.ObjectiveMode = enObjectiveMode.Mag2;
                var lowmag = RetrieveMagnifications(columnMode, regular.Count + 1).ToList();
                result.Add(columnMode.ObjectiveMode.ToOmpObjectiveLensMode(), lowmag);
            }
            else
            {
                columnMode.ObjectiveMode = enObjectiveMode.LowMagMode;
                var lowmag = RetrieveMagnifications(columnMode, regular.Count + 1).ToList();
                result.Add(columnMode.ObjectiveMode.ToOmpObjectiveLensMode(), lowmag);
            }

            return result;
        }

        private IEnumerable<Magnification> RetrieveMagnifications(IColumnMode2 columnMode, int startIndex)
        {
            var objectiveLensMode = columnMode.ObjectiveMode.ToOmpObjectiveLensMode();
            // Runs lazily. The lens mode and the optics query are evaluated when enumeration
            // starts, and startIndex increases by one for each yielded item.
            foreach (IomOpticsRCW.IMagnification magnification in IOMOptics.GetMagnifications(columnMode))
            {
                var newMagnifiction = magnification.ToOmpMagnification(objectiveLensMode);
                newMagnifiction.Index = (uint)startIndex++; // to be 1 based rather than 0 based indexing
                yield return newMagnifiction;
            }
        }

        private IDictionary<ObjectiveLensMode, ICollection<CameraLength>> BuildCameraLengthCollection()
        {
            var result = new Dictionary<ObjectiveLensMode, ICollection<CameraLength>>();
            var columnMode = IOMColumn.GetMode();

            // Camera lengths are queried in TEM imaging operating mode with the enWelterenProbe
            // probe and the diffraction projector, regardless of the column's current settings.
            columnMode.ColumnOperatingMode = IomOpticsRCW.enColumnOperatingMode.enTEMImaging;
            columnMode.ProbeMode = enProbeMode.enWelterenProbe;
            columnMode.ProjectorMode = enProjectorMode.enDiffractionMode;

            columnMode.ObjectiveMode = enObjectiveMode.Tem;
            var regular = RetrieveCameraLengths(columnMode, 1).ToList();
            result.Add(columnMode.ObjectiveMode.ToOmpObjectiveLensMode(), regular);

            columnMode.ObjectiveMode = enObjectiveMode.LowMagMode;
            // Unlike magnifications, the low-mag camera lengths start again at 1, so an index is
            // only meaningful together with its lens mode.
            var lowmag = RetrieveCameraLengths(columnMode, 1).ToList();
            result.Add(columnMode.ObjectiveMode.ToOmpObjectiveLensMode(), lowmag);

            return result;
        }

        private IEnumerable<CameraLength> RetrieveCameraLengths(IColumnMode2 columnMode, int startIndex)
        {
            var objectiveLensMode = columnMode.ObjectiveMode.ToOmpObjectiveLensMode();
            foreach (IomOpticsRCW.ICameraLength cameraLength in IOMOptics.GetCameraLengths(columnMode))
            {
                var newCameraLength = cameraLength.ToOmpCameraLength(objectiveLensMode);
                newCameraLength.Index = (uint)startIndex++; // to be 1 based rather than 0 based indexing
                yield return newCameraLength;
            }
        }

        private void SetClosestMagnification(ColumnMode mode, ObjectiveLensMode objectiveLensMode, Magnification closestMagnification)
        {
            // The column mode is written before the magnification is set, so the entry is applied
            // in its own lens mode.
            mode.ObjectiveLensMode = objectiveLensMode;
            Instrument.Column.Mode = mode;
            IOMOptics.SetMagnification((IomOpticsRCW.IMagnification)closestMagnification.IOMSource);
        }

        private (OpticalMode, OpticalSubMode) GetOpticalModes(Func<OpticalSubMode> opticalSubModeBasedOnCurrentMagnificationFunc)
        {
            var mode = IOMColumn.GetMode();
            var projectorMode = mode.ProjectorMode;
            var objectiveMode = mode.ObjectiveMode;
            var opticalMode = objectiveMode.ToOmpOpticalMode(projectorMode);
            OpticalSubMode subMode;

            // Diffraction in any of the three objective modes, and imaging in TEM, give
            // TemNormalMag. Only imaging in low-mag or Mag2 uses the callback, and any other
            // combination is reported as STEM.
            if (projectorMode == enProjectorMode.enDiffractionMode && objectiveMode == enObjectiveMode.Tem)
            {
                subMode = OpticalSubMode.TemNormalMag;
            }
            else if (projectorMode == enProjectorMode.enDiffractionMode && (objectiveMode == enObjectiveMode.LowMagMode || objectiveMode == enObjectiveMode.Mag2))
            {
                subMode = OpticalSubMode.TemNormalMag;
            }
            else if (projectorMode == enProjectorMode.enImagingMode && objectiveMode == enObjectiveMode.Tem)
            {
                subMode = OpticalSubMode.TemNormalMag;
            }
            else if (projectorMode == enProjectorMode.enImagingMode && (objectiveMode == enObjectiveMode.LowMagMode || objectiveMode == enObjectiveMode.Mag2))
            {
                subMode = opticalSubModeBasedOnCurrentMagnificationFunc();
            }
            else
            {
                opticalMode = OpticalMode.Stem;
                subMode = OpticalSubMode.Stem;
            }
            
            return (opticalMode, subMode);
        }

        private OpticalSubMode SkipOpticalSubMode()
        {
            // Skip optimizing the machine state - the result
            // is not used. For arguments sake, this should be an empty value.
            return 0;
        }

        private OpticalSubMode GetOpticalSubModeBasedOnCurrentMagnification()
        {
            // The sub-mode comes from the optics' current magnification entry.
            return IOMOptics.GetMagnification().MagnificationSubMode.ToOmpOpticalSubMode();
        }

        private void SubscribeToEvents(IOptics2Events_Event events)
        {
            // The subscribe and unsubscribe actions are paired, and the result is pushed on the
            // dispose stack.
            DisposeStack.Push(events.Associate(tw => tw.MagnificationChanged += OnMagnificationChanged,
                tw => tw.MagnificationChanged -= OnMagnificationChanged));
        }

        private void OnMagnificationChanged(IomOpticsRCW.IMagnification value)
        {
            // The new magnification argument is ignored; the base class raises its own change
            // notification.
            RaiseMagnificationChanged();
        }

        private void OnFullScanFieldOfViewChanged(CoordinateFloat value)
        {
            // The coordinate argument is ignored, and only the base notification is raised.
            RaiseFullScanFieldOfViewChanged();
        }
    }
}
