/*
 * Lists the training and configuration endpoints of the web service, which are kept apart from the
 * inference routes in ApiEnum. As there, each member's relative route is held in its Description
 * attribute.
 */
using System.ComponentModel;

namespace MLWS.Models
{
    public enum TrainApiEnum
    {
        [Description("api/v1/upload-train-data")] UploadTrainData,
        [Description("api/v1/list-data")] ListData,
        [Description("api/v1/list-meta-data")] ListMetaData,
        [Description("api/v1/list-classes")] ListClasses,
        [Description("api/v1/create-project")] CreateProject,
        [Description("api/v1/get-data")] GetData,
        [Description("api/v1/get-all-data")] GetAllData,
        [Description("api/v1/delete-data")] DeleteData,
        [Description("api/v1/delete-project")] DeleteProject,
        [Description("api/v1/delete-model")] DeleteModel,
        [Description("api/v1/train-dnn")] TrainDnn,
        /// <summary>
        /// These status and control routes take no project in their path; IWebService's
        /// IsTrainingDone, GetTrainingStatus and TerminateTraining likewise take no arguments.
        /// </summary>
        [Description("api/v1/train-get-status")] TrainGetStatus,
        [Description("api/v1/train-is-done")] TrainIsDone,
        [Description("api/v1/train-terminate")] TrainTerminate,
        [Description("api/v1/train-reset")] TrainReset,
        [Description("api/v1/train-apply")] TrainApply,
        [Description("api/v1/eval-dnn")] EvalDnn,
        [Description("api/v1/promote-dnn")] PromoteDnn,
        [Description("api/v1/demote-dnn")] DemoteDnn,
        /// <summary>
        /// From here on, several routes differ from their member names: DeviceConfiguration maps to
        /// device-definition and AZAConfiguration to aza-conditions. The get-dnn-data and
        /// get-all-dnn-data routes sit under the TrainedDeviceConfiguration names, so the path must
        /// always be read from the attribute and not from the name.
        /// </summary>
        [Description("api/v1/device-definition")] DeviceConfiguration,
        [Description("api/v1/aza-conditions")] AZAConfiguration,
        [Description("api/v1/server-configuration")] ServerConfiguration,
        [Description("api/v1/get-dnn-data")] TrainedDeviceConfiguration,
        [Description("api/v1/get-all-dnn-data")] AllTrainedDeviceConfigurations,
        [Description("api/v1/device-train-configuration")] TrainingConfiguration
    }
}
