namespace CameraOffloadService.Interfaces.CameraOffloadJob
{
    /// <summary>
    /// Camera offload job actions
    /// </summary>
    public enum CameraOffloadJobAction
    {
        /// <summary>
        /// Unspecified camera offload action
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Only schedules the job
        /// </summary>
        Schedule,

        /// <summary>
        /// Copy file preserving original
        /// </summary>
        CopyAndSave,

        /// <summary>
        /// Moves file
        /// </summary>
        Move,

        /// <summary>
        /// Deletes file
        /// </summary>
        Delete,

        /// <summary>
        /// Registers the file where it is, without copying it
        /// </summary>
        Register
    }
}
