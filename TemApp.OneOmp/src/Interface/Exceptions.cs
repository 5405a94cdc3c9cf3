// The OMP interface layer: the exceptions the instrument subsystems throw, one per subsystem.
using System;

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>
    /// Each class here derives from OmpException and offers two constructors: message only, or
    /// message plus inner exception, which keeps the cause in InnerException.
    /// </summary>
    public class AcquisitionException : OmpException
    {
        public AcquisitionException(string message) : base(message) { }
        public AcquisitionException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// A sibling of AcquisitionException, not a subclass, so catch (AcquisitionException) does not
    /// catch it.
    /// </summary>
    public class AcquisitionImageAlignmentException : OmpException
    {
        public AcquisitionImageAlignmentException(string message) : base(message) { }
        public AcquisitionImageAlignmentException(string message, Exception inner) : base(message, inner) { }
    }

    public class ApertureMechanismException : OmpException
    {
        public ApertureMechanismException(string message) : base(message) { }
        public ApertureMechanismException(string message, Exception inner) : base(message, inner) { }
    }

    public class BeamStopperException : OmpException
    {
        public BeamStopperException(string message) : base(message) { }
        public BeamStopperException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// The camera exceptions are separate siblings: catching CameraDetectorException does not catch
    /// the parameter exceptions around it.
    /// </summary>
    public class CameraAcqParamsException : OmpException
    {
        public CameraAcqParamsException(string message) : base(message) { }
        public CameraAcqParamsException(string message, Exception inner) : base(message, inner) { }
    }

    public class CameraDetectorException : OmpException
    {
        public CameraDetectorException(string message) : base(message) { }
        public CameraDetectorException(string message, Exception inner) : base(message, inner) { }
    }

    public class CameraExposureParamsException : OmpException
    {
        public CameraExposureParamsException(string message) : base(message) { }
        public CameraExposureParamsException(string message, Exception inner) : base(message, inner) { }
    }

    public class CameraShutteringParamsException : OmpException
    {
        public CameraShutteringParamsException(string message) : base(message) { }
        public CameraShutteringParamsException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Not tied to one subsystem; it is caught only by a handler for itself or for OmpException.
    /// </summary>
    public class DeviceOperationFailedException : OmpException
    {
        public DeviceOperationFailedException(string message) : base(message) { }
        public DeviceOperationFailedException(string message, Exception inner) : base(message, inner) { }
    }

    public class DewarException : OmpException
    {
        public DewarException(string message) : base(message) { }
        public DewarException(string message, Exception inner) : base(message, inner) { }
    }

    public class DistortionException : OmpException
    {
        public DistortionException(string message) : base(message) { }
        public DistortionException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Only the message or inner-exception constructors exist, so a throw site must always supply a
    /// message.
    /// </summary>
    public class EdxDetectorException : OmpException
    {
        public EdxDetectorException(string message) : base(message) { }
        public EdxDetectorException(string message, Exception inner) : base(message, inner) { }
    }

    public class EnergyFilterException : OmpException
    {
        public EnergyFilterException(string message) : base(message) { }
        public EnergyFilterException(string message, Exception inner) : base(message, inner) { }
    }

    public class FluCamException : OmpException
    {
        public FluCamException(string message) : base(message) { }
        public FluCamException(string message, Exception inner) : base(message, inner) { }
    }

    public class HealthMonitoringException : OmpException
    {
        public HealthMonitoringException(string message) : base(message) { }
        public HealthMonitoringException(string message, Exception inner) : base(message, inner) { }
    }

    public class IlluminationException : OmpException
    {
        public IlluminationException(string message) : base(message) { }
        public IlluminationException(string message, Exception inner) : base(message, inner) { }
    }

    public class MonochromatorException : OmpException
    {
        public MonochromatorException(string message) : base(message) { }
        public MonochromatorException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Optics, illumination, projection and source failures each have a type of their own, so a
    /// handler for one does not see the others.
    /// </summary>
    public class OpticsException : OmpException
    {
        public OpticsException(string message) : base(message) { }
        public OpticsException(string message, Exception inner) : base(message, inner) { }
    }

    public class PiezoStageException : OmpException
    {
        public PiezoStageException(string message) : base(message) { }
        public PiezoStageException(string message, Exception inner) : base(message, inner) { }
    }

    public class ProbeCorrectorException : OmpException
    {
        public ProbeCorrectorException(string message) : base(message) { }
        public ProbeCorrectorException(string message, Exception inner) : base(message, inner) { }
    }

    public class ProjectionException : OmpException
    {
        public ProjectionException(string message) : base(message) { }
        public ProjectionException(string message, Exception inner) : base(message, inner) { }
    }

    public class ScanningDetectorException : OmpException
    {
        public ScanningDetectorException(string message) : base(message) { }
        public ScanningDetectorException(string message, Exception inner) : base(message, inner) { }
    }

    public class SourceException : OmpException
    {
        public SourceException(string message) : base(message) { }
        public SourceException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Besides its own throws, this is the base of StageMoveException, so catch (StageException)
    /// also catches stage move failures.
    /// </summary>
    public class StageException : OmpException
    {
        public StageException(string message) : base(message) { }
        public StageException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// The one derived exception here. When both are caught, catch StageMoveException first; the
    /// compiler rejects a StageException clause placed before it.
    /// </summary>
    public class StageMoveException : StageException
    {
        public StageMoveException(string message) : base(message) { }
        public StageMoveException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Like the others, it carries no extra data; details belong in the message or the inner
    /// exception.
    /// </summary>
    public class TemperatureControlException : OmpException
    {
        public TemperatureControlException(string message) : base(message) { }
        public TemperatureControlException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Autoloader, screen and vacuum failures each have their own type; all three derive only from
    /// OmpException.
    /// </summary>
    public class AutoloaderException : OmpException
    {
        public AutoloaderException(string message) : base(message) { }
        public AutoloaderException(string message, Exception inner) : base(message, inner) { }
    }

    public class ScreenException : OmpException
    {
        public ScreenException(string message) : base(message) { }
        public ScreenException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Catch a failure under its own type to handle it, or under OmpException to handle any
    /// subsystem failure.
    /// </summary>
    public class VacuumException : OmpException
    {
        public VacuumException(string message) : base(message) { }
        public VacuumException(string message, Exception inner) : base(message, inner) { }
    }
}
