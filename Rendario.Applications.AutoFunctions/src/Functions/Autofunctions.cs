using System;
using System.Drawing;

namespace Rendario.Applications.Functions.Autofunctions
{
  /// <summary>
  /// The autofunctions a client can start. Undefined means none.
  /// </summary>
  public enum AutofunctionId
  {
    Undefined,
    TemAutoFocus,
    TemAutoEucentricHeight,
    StemAutoFocus,
    StemAutoEucentricHeight
  }

  /// <summary>
  /// The states an autofunction run passes through, as sent with ExecutionStateChanged.
  /// </summary>
  public enum ExecutionState
  {
    ReadyForRunning,
    Running,
    Succeeded,
    Failed,
    Aborted
  }

  public enum FocusMethod
  {
    Rough,
    Precise
  }

  public class ExecutionStateChangedEventArgs : EventArgs
  {
    public ExecutionStateChangedEventArgs(AutofunctionId autofunctionId, ExecutionState executionState, double? progress = null, string message = null)
    {
      AutofunctionId = autofunctionId;
      ExecutionState = executionState;
      Progress = progress;
      Message = message;
    }

    public AutofunctionId AutofunctionId { get; }

    public ExecutionState ExecutionState { get; }

    public double? Progress { get; }

    public string Message { get; }
  }

  /// <summary>
  /// Camera settings of a TEM autofunction. Times are in seconds.
  /// </summary>
  public class TemAcquisitionSettings
  {
    public string Camera { get; set; }

    public int Binning { get; set; } = 1;

    public double ExposureTime { get; set; }

    public double PreExposureTime { get; set; }

    public double PreExposurePauseTime { get; set; }

    public Rectangle ReadOutArea { get; set; }

    public bool NoiseReduction { get; set; }

    public int FramesSummed { get; set; } = 1;
  }

  /// <summary>
  /// Scan settings of a STEM autofunction. The dwell time is in seconds.
  /// </summary>
  public class StemAcquisitionSettings
  {
    public string ScanningDetector { get; set; }

    public Point Resolution { get; set; }

    public double DwellTime { get; set; }
  }

  public interface IExecutionStateEvents
  {
    event EventHandler<ExecutionStateChangedEventArgs> ExecutionStateChanged;
  }

  public interface IAutofunctionsInterface
  {
    void GetRunningAutofunction(out AutofunctionId id, out double progress);

    void StartAutoAlignmentSequence(AutofunctionId[] autoFunctions);

    void UndoLastAlignments();

    void StartStemAutoEucentric(StemAcquisitionSettings acquisitionSettings, double maximumTiltAngleInRadians);

    void StartStemAutoFocus(StemAcquisitionSettings acquisitionSettings, FocusMethod focusMethod);

    void StartTemAutoEucentric(TemAcquisitionSettings acquisitionSettings, double maximumTiltAngleInRadians);

    void StartTemAutoFocus(TemAcquisitionSettings acquisitionSettings);

    void AbortRunningAutofunction();
  }
}
