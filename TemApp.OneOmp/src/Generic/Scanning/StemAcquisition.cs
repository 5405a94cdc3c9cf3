/*
 * Runs one STEM scan acquisition through a scan task. Prepare picks the named detectors, builds
 * and configures a raster scan pattern, and connects each detector context's pipeline output to a
 * filter through the output connector. Start, Continue, Wait, Synchronize and Abort forward to
 * that task, and CollectImages turns each connected filter into an image. Release disconnects
 * filters, disposes the task, clears detectors and releases the raster scan. The constructor also
 * pushes Release onto the dispose stack, and Prepare must run before Start and the other task
 * calls because ScanTask is null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Types;
using Rendario.Common.gen;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Imaging.gen.Scanning;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Interfaces;
using Constants = TemApp.OneOmp.Constants;

namespace TemApp.OneOmp.Generic.Scanning
{
  /// <summary>
  /// Generic over the filter type made by the output connector and the image type made in
  /// CollectImages, so the same acquisition steps serve different pipeline consumers.
  /// </summary>
  public sealed class StemAcquisition<TOutputFilter, TImage> : DisposableObjectBase,
    IStemAcquisition<TOutputFilter, TImage>
  {
    public StemAcquisition(
      IDisposeStack disposeStack,
      IDetectors detectors,
      IScan scan,
      string id,
      Func<IPipelineSource, TOutputFilter> outputConnector,
      Action<TOutputFilter> outputDisConnector)
      : base(disposeStack)
    {
      Detectors = detectors;
      Scan = scan;
      Id = id;
      OutputConnector = outputConnector;
      OutputDisConnector = outputDisConnector;
      // With Release on the dispose stack, disposing the stack disconnects filters and frees the
      // task even if the caller never calls Release. Release also copes with state it already
      // cleared, so a second call does nothing harmful.
      DisposeStack.Push(new DisposableAction(Release));
    }

    private LogMessage Log { get; } = new LogMessage(Constants.LogOriginator, typeof(StemAcquisition<,>));

    private IDetectors Detectors { get; }
    private IScan Scan { get; }

    private Dictionary<String, IStemDetector> StemDetectors { get; } = new Dictionary<String, IStemDetector>();
    /// <summary>
    /// Keyed by detector name, or by a segment context id for multi-segment detectors, with one
    /// entry per scanning detector context.
    /// </summary>
    private Dictionary<String, TOutputFilter> OutputFilters { get; } = new Dictionary<String, TOutputFilter>();

    private Func<IPipelineSource, TOutputFilter> OutputConnector { get; }
    private Action<TOutputFilter> OutputDisConnector { get; }
    private IScanTask ScanTask { get; set; }
    private IRasterScan RasterScan { get; set; }

    public string Id { get; }

    /// <summary>
    /// With no task, as before Prepare or after Release, the acquisition counts as idle.
    /// </summary>
    public bool IsIdle => ScanTask?.IsIdle() ?? true;

    public double FrameTime { get; private set; }

    public void Prepare(IEnumerable<string> detectorNames, IRasterScanParams rasterScanParams,
      uint patternRepeatCycle, StemDetectorBitDepth stemDetectorBitDepth, Action<IRasterScan> rasterScanOverride = null)
    {
      // Only detectors whose Name matches one of detectorNames are kept, and unknown names are
      // skipped without error. ToDictionary throws if two available detectors share a name.
      StemDetectors.AddRange(
        Detectors.StemDetectors.Where(candidate => detectorNames.Any(detectorName => detectorName == candidate.Name))
          .ToDictionary(detector => detector.Name, detector => detector));

      // This check runs before any scan task is created, so nothing needs releasing when it
      // throws.
      if (!StemDetectors.Any())
      {
        throw new AcquisitionException(String.Format("No detectors to Acquire with, input: {0}.",
          detectorNames.ToDelimitedString()));
      }

      Log.Developer2.Information($"StemDetectors in use: {StemDetectors.Keys.ToDelimitedString()}.");

      // The task has to exist before SetupScanTask and PrepareStemDetectors, which both write into
      // it.
      ScanTask = Scan.CreateTask();
      RasterScan = SetupScanTask(rasterScanParams, patternRepeatCycle, rasterScanOverride);

      OutputFilters.AddRange(PrepareStemDetectors(rasterScanParams, stemDetectorBitDepth));
    }

    public void Start()
    {
      ScanTask.Start();
      // FrameTime is read only after the task has started, and Release resets it to 0.
      FrameTime = Scan.GetFrameTime(RasterScan);
    }

    public void Continue()
    {
      ScanTask.Continue();
    }

    public void Wait()
    {
      ScanTask.Wait();
    }

    public void Synchronize()
    {
      ScanTask.Synchronize();
    }

    public void Abort()
    {
      // Returns early when there is no task or the task is already idle or stopping, so repeated
      // Abort calls do nothing.
      if (ScanTask == null || ScanTask.IsIdle() || ScanTask.IsStopping())
      {
        return;
      }

      Log.Developer2.Information("Abort scan task requested.");
      ScanTask.Abort();
    }

    /// <summary>
    /// The result uses the same keys as OutputFilters, so a multi-segment detector yields one image
    /// per enabled segment.
    /// </summary>
    public IDictionary<string, TImage> CollectImages(Func<string, TOutputFilter, TImage> imageTransformFunc)
    {
      var result = new Dictionary<string, TImage>();

      foreach (var outputFilterPair in OutputFilters)
      {
        var detectorName = outputFilterPair.Key;
        var outputFilter = outputFilterPair.Value;

        result.Add(detectorName, imageTransformFunc(detectorName, outputFilter));
      }

      return result;
    }

    public void Release()
    {
      foreach (var outputFilter in OutputFilters.Values)
      {
        OutputDisConnector(outputFilter);
      }

      OutputFilters.Clear();

      if (ScanTask != null)
      {
        ScanTask.Dispose();
        ScanTask = null;
      }

      StemDetectors.Clear();

      // RasterScan is released only when Prepare created it.
      RasterScan?.ReleaseCOMInstance();
      RasterScan = null;

      FrameTime = 0.0;
    }

    private IRasterScan SetupScanTask(IRasterScanParams rasterScanParams, uint patternRepeatCycle,
      Action<IRasterScan> rasterScanOverride)
    {
      // Size, dwell time and selected area are set first. The sync method and the caller's
      // override come afterwards, so the override sees and can change the finished raster before
      // it is given to the task.
      var rasterScan = GetRasterScan(rasterScanParams);

      if (rasterScanParams.SelectedScanSyncMethod != null)
      {
        ApplySelectedScanSyncMethod(rasterScanParams.SelectedScanSyncMethod.Value, rasterScan);
        Log.Developer2.Information("SetupScanTask",
          $"ScanSynchronizationSource used: {rasterScan.ScanSynchronizationSource} and ScanSynchronization {rasterScan.ScanSynchronization}.");
      }

      if (rasterScanOverride != null)
      {
        rasterScanOverride(rasterScan);
      }

      ScanTask.SetScanPattern(rasterScan);
      ScanPosition endPosition = new ScanPositionClass();
      // The end position carries only patternRepeatCycle.
      endPosition.PatternRepeatCycle = patternRepeatCycle;
      ScanTask.SetEndPosition(endPosition);
      return rasterScan;
    }

    private RasterScan GetRasterScan(IRasterScanParams scanParams)
    {
      var dwellTimeRange = Scan.GetDwellTimeRange();

      // Dwell time must lie inside the scanner's range, with both limits allowed, and it is
      // checked before any COM object is created.
      if (scanParams.DwellTime < dwellTimeRange.Minimum || scanParams.DwellTime > dwellTimeRange.Maximum)
      {
        throw new AcquisitionException("Dwell time out of range.");
      }

      PatternFactory pf = null;
      Size2DInt rasterSize = null;
      RasterScan rasterScan;
      try
      {
        pf = new PatternFactoryClass();
        // The largest supported resolution, ordered by X, is the base for the raster size. First
        // throws if the scanner reports no resolutions.
        var maxRes = Scan.GetSupportedScanningResolutions().OrderByDescending(res => res.X).First();
        rasterSize = GetRasterSize(scanParams, maxRes);
        rasterScan = pf.CreateRaster(rasterSize, scanParams.DwellTime);
      }
      finally
      {
        // The factory and size objects are released even if the resolution lookup or CreateRaster
        // throws. The raster itself is returned and is released later in Release.
        if (pf != null)
        {
          pf.ReleaseCOMInstance();
        }

        if (rasterSize != null)
        {
          rasterSize.ReleaseCOMInstance();
        }
      }

      if (scanParams.SelectedScanArea != null)
      {
        var rectClass = new RectangleFloatClass
        {
          left = scanParams.SelectedScanArea.Value.Left,
          right = scanParams.SelectedScanArea.Value.Right,
          top = scanParams.SelectedScanArea.Value.Top,
          bottom = scanParams.SelectedScanArea.Value.Bottom,
        };
        var rectFloat = rectClass;
        rasterScan.SelectedArea = rectFloat;
        rectFloat.ReleaseCOMInstance();
      }

      return rasterScan;
    }

    private static Size2DInt GetRasterSize(IRasterScanParams scanParams, IResolution maxRes)
    {
      // Binning divides both axes first. For example, with a maximum X of 4096 and Binning 2,
      // maxResX is 2048, and Half then gives (int)(0.5 * 2048) = 1024. The casts drop any
      // fraction.
      var maxResX = maxRes.X / scanParams.Binning;
      var maxResY = maxRes.Y / scanParams.Binning;

      Size2DInt rasterSize = new Size2DIntClass();
      switch (scanParams.Size)
      {
        case RasterScanImageSize.Quarter:
          rasterSize.width = (int)(0.25 * maxResX);
          rasterSize.height = (int)(0.25 * maxResY);
          break;

        case RasterScanImageSize.Half:
          rasterSize.width = (int)(0.5 * maxResX);
          rasterSize.height = (int)(0.5 * maxResY);
          break;

        case RasterScanImageSize.Full:
          rasterSize.width = (int)maxResX;
          rasterSize.height = (int)maxResY;
          break;

        default:
          throw new AcquisitionException("The requested raster scan image size is not supported.");
      }

      return rasterSize;
    }

    private void ApplySelectedScanSyncMethod(SynchronizationSourceType synchronizationSourceType,
      IRasterScan rasterScan)
    {
      // Only VGUN sets a sync source, paired with AC synchronization. Other defined values leave
      // the raster unchanged without logging, and only values outside the enum log a warning.
      switch (synchronizationSourceType)
      {
        case SynchronizationSourceType.VGUN:
          rasterScan.ScanSynchronizationSource = synchronizationSourceType;
          rasterScan.ScanSynchronization = ScanSynchronizationType.Ac;
          break;
        default:
          if (!Enum.IsDefined(typeof(SynchronizationSourceType), synchronizationSourceType))
          {
            Log.Developer2.Warning($"SetupScanTask - Case {synchronizationSourceType} not implemented.");
          }
          break;
      }
    }

    private IDictionary<string, TOutputFilter> PrepareStemDetectors(IRasterScanParams rasterScanParams,
      StemDetectorBitDepth stemDetectorBitDepth)
    {
      var result = new Dictionary<string, TOutputFilter>();
      // Each detector is enabled before its contexts are created. Every context is added to the
      // task, and its Output goes through OutputConnector, which gives one filter per context.
      foreach (var stemDetectorPair in StemDetectors)
      {
        var stemDetector = stemDetectorPair.Value;
        stemDetector.Enable();
        var detectorContexts = CreateStemDetectorContexts(stemDetector, rasterScanParams, stemDetectorBitDepth);
        foreach (var stemDetectorContextPair in detectorContexts)
        {
          var stemDetectorContext = stemDetectorContextPair.Value;
          ScanTask.ScanningDetectorContexts.Add(stemDetectorContext);
          result.Add(stemDetectorContextPair.Key, OutputConnector(stemDetectorContext.Output));
        }
      }

      return result;
    }

    private Dictionary<string, IScanningDetectorContext> CreateStemDetectorContexts(IStemDetector stemDetector,
      IRasterScanParams rasterScanParams, StemDetectorBitDepth stemDetectorBitDepth)
    {
      var result = new Dictionary<string, IScanningDetectorContext>();
      // A detector gets per-segment contexts only when it supports segments and rasterScanParams
      // lists segment names under its name. Otherwise it gets one plain context keyed by its name,
      // even if it is multi-segment. An empty segment list yields no contexts for that detector.
      if (stemDetector is IMultiSegmentStemDetector multiSegmentStemDetector
          && rasterScanParams.EnabledSegmentNames != null
          && rasterScanParams.EnabledSegmentNames.TryGetValue(stemDetector.Name, out var segmentNames))
      {
        foreach (var segmentName in segmentNames)
        {
          var multiSegmentContext = CreateMultiSegmentStemDetectorContext(multiSegmentStemDetector, segmentName);
          multiSegmentContext.BitDepth = stemDetectorBitDepth;
          // Segment keys come from MultiSegmentUtils, so OutputFilters and CollectImages use this
          // combined id rather than the bare detector name.
          var contextId = MultiSegmentUtils.GenerateContextId(stemDetector.Name, segmentName);
          result.Add(contextId, multiSegmentContext);
        }
      }
      else
      {
        var detectorContext = stemDetector.CreateContext();
        detectorContext.BitDepth = stemDetectorBitDepth;
        result.Add(stemDetector.Name, detectorContext);
      }

      return result;
    }

    private static IMultiSegmentStemDetectorContext CreateMultiSegmentStemDetectorContext(
      IMultiSegmentStemDetector multiSegmentStemDetector, string segmentName)
    {
      // Each segment name gets its own new multi-segment context in which only the matching
      // segment is enabled. A name that matches no segment leaves every segment in that context
      // disabled.
      var multiSegmentContext = multiSegmentStemDetector.CreateMultiSegmentContext();

      foreach (var segmentContext in multiSegmentContext.SegmentContexts)
      {
        if (segmentContext.Name == segmentName)
        {
          segmentContext.Enable();
        }
        else
        {
          segmentContext.Disable();
        }
      }

      return multiSegmentContext;
    }
  }
}
