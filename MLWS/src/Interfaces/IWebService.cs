using Newtonsoft.Json;
using System.Collections.Generic;
using System.Drawing;
using MLWS.Models;

namespace MLWS.Interfaces
{
    /// <summary>
    /// Public Interface for accessing data from the WebService Component
    /// </summary>
    public interface IWebService
    {
        #region Infer Data

        /// <summary>
        /// Get DNN Inference result
        /// </summary>
        /// <param name="imageName">Image Name to perform DNN Inference</param>
        /// <param name="pixelSize">Pixel Size of the Image</param>
        /// <param name="model">Which model to use Eg. "Generic", "HalfMoon", "Metrocal"</param>
        /// <param name="genericEndpoint">Generic Device Type Eg. "thin_window","blockface"</param>
        /// <param name="anchorThreshold">Anchor Threshold Eg. 200...500</param>
        /// <param name="direction">Image direction Eg. "up","down","left","right"</param>
        /// <param name="rotation">Image rotation angle in degree</param>
        /// <returns>Inference Data</returns>
        T GetImageInferenceData<T>(string imageName, string model, float pixelSize,
            string genericEndpoint = "", uint anchorThreshold = 0, string direction = "", float? rotation = null, FeatureThresholds featureThresholds = null, float? refineRange = null) where T : IImageData;

        /// <summary>
        /// Get Inference Data for the given bitmap image
        /// </summary>
        /// <param name="bitmap">Image Bitmap of the image to perform inference</param>
        /// <param name="model">Which Model to use Eg. "Generic, "HalfMoon, "Metrocal"</param>
        T GetImageInferenceData<T>(Bitmap bitmap, string model, float pixelSize,
            string genericEndpoint = "", uint anchorThreshold = 0, string direction = "", float? rotation = null, FeatureThresholds featureThresholds = null, float? refineRange = null) where T : IImageData;

        /// <summary>
        /// Get Deviceline Data
        /// </summary>
        /// <param name="imageName">Image Name to perform DNN Inference</param>
        /// <param name="pixelSize">Pixel Size of the Image</param>
        /// <param name="deviceLineROI">Device Line ROI Config for filtering</param>
        /// <returns>Deviceline Data</returns>
        T GetDeviceLineROI<T>(string imageName, float pixelSize, DeviceLineROI deviceLineROI) where T : IImageData;

        /// <summary>
        /// Get Deviceline Data
        /// </summary>
        /// <param name="bitmap">Image Bitmap for performing DeviceLineRoi</param>
        /// <param name="pixelSize">Pixel Size of the Image</param>
        /// <param name="deviceLineROI">Device Line ROI Config for filtering</param>
        /// <returns>Deviceline Data</returns>
        T GetDeviceLineROI<T>(Bitmap bitmap, float pixelSize, DeviceLineROI deviceLineROI) where T : IImageData;

        /// <summary>
        /// Get List of available devices for inference
        /// </summary>
        /// <returns>Available Devices List For Inference</returns>
        List<string> GetAvailableDevicesForInference();

        /// <summary>
        /// Get Particular Device configuration data
        /// </summary>
        /// <returns>Configuration of the trained device</returns>
        TrainedDeviceConfiguration GetDeviceForInferenceConfiguration(string trainedDeviceName);

        /// <summary>
        /// Get All Devices configuration data
        /// </summary>
        /// <returns>Configurations of all trained devices</returns>
        List<TrainedDeviceConfiguration> GetAllDevicesForInferenceConfiguration();

        /// <summary>
        /// Get List of promoted devices for inference
        /// </summary>
        /// <returns>Promoted Devices List For Inference</returns>
        List<string> GetAvailablePromotedDevicesForInference();

        /// <summary>
        /// Get Logs For Inference
        /// </summary>
        List<string> GetLogsForInference();

        #endregion
        #region Train Data
        /// <summary>
        /// Create the project folders using the specified project config
        /// </summary>
        /// <param name="training">TrainingModel containing project config data</param>
        /// <returns>Projects list</returns>
        List<string> CreateProject(Training training);

        /// <summary>
        /// Upload train data to the generated project folders
        /// </summary>
        /// <param name="training">TrainingModel containing Images and XMLArray field</param>
        /// <returns>JSON With upload data</returns>
        List<string> UploadTrainData(Training training);

        /// <summary>
        /// Train DNN for the given train data
        /// </summary>
        /// <param name="training">TrainingModel containing train data</param>
        /// <returns>JSON With train data status</returns>
        bool TrainDnn(Training training);

        /// <summary>
        /// Returns the training status is train is done (or) still not completed
        /// </summary>
        /// <returns>Train status</returns>
        int IsTrainingDone();

        /// <summary>
        /// Get train data status (ETA, Completeness, Logs)
        /// </summary>
        /// <returns>JSON with train status data</returns>
        ProgressData GetTrainingStatus();

        /// <summary>
        /// Promote train job to production level
        /// </summary>
        /// <param name="training">training params</param>
        /// <returns>Success Flag</returns>
        bool PromoteTraining(Training training);

        /// <summary>
        /// Demote train job from production level to model status
        /// </summary>
        /// <param name="training">training params</param>
        /// <returns>Success Flag</returns>
        bool DemoteTraining(Training training);

        /// <summary>
        /// Terminate the ongoing train job
        /// </summary>
        /// <returns>Success Flag</returns>
        bool TerminateTraining();

        /// <summary>
        /// Reset training for the given project
        /// </summary>
        /// <returns>Success Flag</returns>
        bool ResetTraining(ProjectDetails projectDetails);

        /// <summary>
        /// Apply train job
        /// </summary>
        /// <param name="applyDetails">training params</param>
        /// <returns>Success Flag</returns>
        bool ApplyTraining(ApplyParams applyDetails);

        /// <summary>
        /// Delete data from the given project
        /// Ex:Images, XML, 
        /// </summary>
        /// <param name="projectDetails">Details of the projects</param>
        /// <returns>Deleted Data List</returns>
        List<string> DeleteData(ProjectDetails projectDetails);

        /// <summary>
        /// Delete Project given by ProjectDetails
        /// </summary>
        /// <param name="projectDetails">Project (or) Sub Project details to delete</param>
        /// <returns>Success Flag</returns>
        bool DeleteProject(ProjectDetails projectDetails);

        /// <summary>
        /// Delete Model given by ProjectDetails
        /// </summary>
        /// <param name="projectDetails">Project (or) Sub Project details to delete</param>
        /// <returns>Success Flag</returns>
        bool DeleteModel(ProjectDetails projectDetails);

        /// <summary>
        /// List the Data Items (Images, XML) from the trained data set
        /// </summary>
        /// <param name="projectDetails">Project details to get train data details</param>
        /// <returns>List of Images</returns>
        List<string> ListData(ProjectDetails projectDetails);

        /// <summary>
        /// List the supported classes for the current version
        /// </summary>
        /// <returns>List of Classes</returns>
        List<string> ListClasses();

        /// <summary>
        /// List Meta Data Items (Images, XML) from the trained data set
        /// </summary>
        /// <param name="projectDetails">Project details to get train data details</param>
        /// <returns>List of Images</returns>
        List<MetaDataItem> ListMetaData(ProjectDetails projectDetails);

        /// <summary>
        /// Get All Images, XML data of the give project details
        /// </summary>
        /// <param name="projectDetails">Project Details to get image data from dataset</param>
        /// <returns>JSON with Image, XML Data</returns>
        List<DataItem> GetAllData(ProjectDetails projectDetails);

        /// <summary>
        /// Get Image, XML data of the given project details
        /// </summary>
        /// <param name="projectDetails">Project Details to get image data from dataset</param>
        /// <returns>JSON with Image, XML Data</returns>
        DataItem GetData(ProjectDetails projectDetails);

        /// <summary>
        /// Get Device Configuration
        /// </summary>
        /// <returns>List of Device Configuration</returns>
        List<DeviceConfiguration> GetDeviceConfiguration();

        /// <summary>
        /// Create Device Configuration
        /// </summary>
        /// <param name="configuration">Configuration to create new device</param>
        /// <returns>True if the device is created for the given configuration</returns>
        bool CreateDevice(DeviceConfiguration configuration);

        /// <summary>
        /// Deletes Device Configuration for the provided device name
        /// </summary>
        /// <param name="deviceName">Device Name to delete</param>
        bool DeleteDevice(string deviceName);

        /// <summary>
        /// Get AZA Configuration
        /// </summary>
        /// <returns>AZA Configuration</returns>
        AZAConfiguration GetAZAConfiguration();

        /// <summary>
        /// Get Server (WebService) Configuration
        /// </summary>
        /// <returns>Server (WebService) Configuration</returns>
        ServerConfiguration GetServerConfiguration();

        /// <summary>
        /// Get Training Configuration Data
        /// </summary>
        /// <returns>TRaining Configuration</returns>
        TrainingConfiguration GetTrainingConfiguration(string deviceName);

        #endregion
    }
}
