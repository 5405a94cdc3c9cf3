/*
 * Client for a remote HTTP server that sends requests to its training endpoints (projects, data
 * upload, training runs, device configuration) and its inference endpoints (one image in, results
 * out), using RestSharp and Json.NET. Each public method builds a new RestClient from ServerName
 * and ServerPort and a RestRequest through one of the Initialize helpers. A Request or GetResults
 * helper then runs the request, turns failures into JsonException and deserializes the reply, and
 * the method returns one field of it. Images travel as base64 TIFF in both directions: files are
 * validated and loaded into BitmapImage, Bitmaps are converted first, and returned base64 images
 * are decoded into System.Drawing images. No state is kept between calls apart from the two server
 * properties.
 */
using MLWS.Interfaces;
using MLWS.Models;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace MLWS
{
    public class WebService : IWebService
    {
        /// <summary>
        /// Extensions that ValidateImage accepts. List.Contains compares case-sensitively, so
        /// "photo.png" passes while "photo.PNG" is rejected.
        /// </summary>
        private readonly List<string> validImageExtensions = new List<string> { ".bmp", ".tif", ".png", ".tiff", ".jpg", ".jpeg" };
        /// <summary>
        /// Only stores the address parts and opens no connection, because every call builds its own
        /// RestClient from these two values.
        /// </summary>
        public WebService(string serverName, long serverPort)
        {
            this.ServerName = serverName;
            this.ServerPort = serverPort;
        }

        public string ServerName { get; set; }
        public long ServerPort { get; set; }

        /// <summary>
        /// Posts the whole Training object as JSON and returns the reply's SourceData list.
        /// </summary>
        public List<string> CreateProject(Training training)
        {
            RestClient client = InitializeTrainClient(TrainApiEnum.CreateProject, training, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.SourceData;
        }

        public List<string> UploadTrainData(Training training)
        {
            // Before posting, InitializeTrainClient validates and base64-encodes every image,
            // segmentation and keypoint file listed in training.DataSetList. It writes those
            // encodings back into the items, so this call changes the caller's Training object.
            RestClient client = InitializeTrainClient(TrainApiEnum.UploadTrainData, training, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);

            // The result lists the UploadedData entries first, then the UpdatedData entries, each
            // in server order; nothing is deduplicated, so a name reported in both lists appears
            // twice.
            var allUploadedImages = new List<string>();
            foreach(var uploadedImage in resultData.UploadedData)
            {
                allUploadedImages.Add(uploadedImage);
            }
            foreach (var updatedData in resultData.UpdatedData)
            {
                allUploadedImages.Add(updatedData);
            }

            return allUploadedImages;
        }

        public bool TrainDnn(Training training)
        {
            RestClient client = InitializeTrainClient(TrainApiEnum.TrainDnn, training, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            // The server reports success as an integer; only exactly 1 maps to true, and any other
            // value gives false.
            return resultData.Success == 1;
        }

        /// <summary>
        /// Plain GET with no query parameters; the server's integer flag is passed through
        /// unchanged rather than mapped to bool.
        /// </summary>
        public int IsTrainingDone()
        {
            RestClient client = InitializeTrainClientGet(TrainApiEnum.TrainIsDone, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.IsTrainingDone;
        }

        public ProgressData GetTrainingStatus()
        {
            RestClient client = InitializeTrainClientGet(TrainApiEnum.TrainGetStatus, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);

            // Meant to be polled during training: the two lists are copied from the reply into a
            // ProgressData as they arrive, with no null check.
            var progressData = new ProgressData { ProgressList = resultData.TrainingProgressList, StatusMessages = resultData.TrainingStatusMessages };
            return progressData;
        }

        public bool TerminateTraining()
        {
            // With all payload objects null, InitializeTrainClient reaches its default case and
            // posts an empty body, so the nulls are never dereferenced.
            RestClient client = InitializeTrainClient(TrainApiEnum.TrainTerminate, null, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public bool ResetTraining(ProjectDetails projectDetails)
        {
            // For TrainReset, only the ProjectDetails is serialized into the body.
            RestClient client = InitializeTrainClient(TrainApiEnum.TrainReset, null, projectDetails, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public bool ApplyTraining(ApplyParams applyParams)
        {
            // The params are wrapped in a Training only so they can pass through
            // InitializeTrainClient, which for TrainApply serializes DataApplyParams alone and not
            // the wrapper.
            var training = new Training { DataApplyParams = applyParams };
            RestClient client = InitializeTrainClient(TrainApiEnum.TrainApply, training, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public bool PromoteTraining(Training training)
        {
            RestClient client = InitializeTrainClient(TrainApiEnum.PromoteDnn, training, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public bool DemoteTraining(Training training)
        {
            // Identical to PromoteTraining apart from the endpoint; the full Training is posted.
            RestClient client = InitializeTrainClient(TrainApiEnum.DemoteDnn, training, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public List<string> DeleteData(ProjectDetails projectDetails)
        {
            RestClient client = InitializeTrainClient(TrainApiEnum.DeleteData, null, projectDetails, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            // Returns the names that the server reports as deleted.
            return resultData.DeletedData;
        }

        public bool DeleteProject(ProjectDetails projectDetails)
        {
            RestClient client = InitializeTrainClient(TrainApiEnum.DeleteProject, null, projectDetails, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public bool DeleteModel(ProjectDetails projectDetails)
        {
            RestClient client = InitializeTrainClient(TrainApiEnum.DeleteModel, null, projectDetails, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public List<string> ListData(ProjectDetails projectDetails)
        {
            // ProjectName, ClassName, DataName and any nonzero resize sizes in projectDetails
            // become query parameters, and null fields are left off the URL.
            RestClient client = InitializeTrainClientGet(TrainApiEnum.ListData, projectDetails, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Images;
        }

        public List<string> ListClasses()
        {
            RestClient client = InitializeTrainClientGet(TrainApiEnum.ListClasses, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Images;
        }

        public List<MetaDataItem> ListMetaData(ProjectDetails projectDetails)
        {
            RestClient client = InitializeTrainClientGet(TrainApiEnum.ListMetaData, projectDetails, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.MetaDataList;
        }

        public List<EvalDnnItem> EvalDnn(Training training)
        {
            // Posts the full Training and returns the per-item evaluation results unchanged.
            RestClient client = InitializeTrainClient(TrainApiEnum.EvalDnn, training, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.EvalDnn;
        }

        public List<DataItem> GetAllData(ProjectDetails projectDetails)
        {
            RestClient client = InitializeTrainClientGet(TrainApiEnum.GetAllData, projectDetails, null, out var request);

            // This reply is parsed as DataList rather than Data, and its ImageList is returned as
            // is, with no base64 decoding here.
            var resultData = this.RequestData<DataList>(client, request);
            return resultData.ImageList;
        }

        public DataItem GetData(ProjectDetails projectDetails)
        {
            RestClient client = InitializeTrainClientGet(TrainApiEnum.GetData, projectDetails, null, out var request);

            var resultData = this.RequestData<Data>(client, request);

            // Each of the three base64 fields is decoded separately. A null or empty field yields
            // a null image rather than an exception, so a reply without a segmentation or keypoint
            // image still produces a DataItem.
            var baseimage = Base64ToImage(resultData.ImageBase64);
            var segmentation = Base64ToImage(resultData.SegmentationImageBase64);
            var keyPoint = Base64ToImage(resultData.KeyPointImageBase64);

            var dataItem = new DataItem { Image = baseimage, SegmentationImage = segmentation, KeyPointImage = keyPoint, UserTag = resultData.UserTag };
            return dataItem;
        }

        /// <summary>
        /// Shared response handling for training calls. A transport failure such as a timeout shows
        /// up as RestSharp's ErrorMessage and is rethrown. Otherwise the error body is parsed as T
        /// to read the server's Error and ErrorMessage fields: a body with Error "ValueError" and
        /// ErrorMessage "bad name" throws "ValueError : bad name". An empty body leaves data null
        /// and throws "HTML status: " plus the status description, such as "HTML status: Not
        /// Found". Every failure becomes a JsonException.
        /// </summary>
        private T RequestData<T>(RestClient client, RestRequest request) where T : IData
        {
            var response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                if (response.ErrorMessage != null)
                {
                    throw new JsonException(response.ErrorMessage);
                }

                var data = GetDataFromJson<T>(response.Content);
                throw new JsonException(data == null ? "HTML status: " + response.StatusDescription : data.Error + " : " + data.ErrorMessage);
            }

            // An empty successful body returns default(T), which callers then dereference when
            // reading a field.
            return GetDataFromJson<T>(response.Content);
        }

        /// <summary>
        /// For reply types that carry no error fields, such as plain lists and configuration
        /// objects. The message is taken first from a response header named exactly "ErrorMessage"
        /// (the first such header is used), then from RestSharp's transport error, and last from
        /// the status description. A successful body is deserialized straight into T.
        /// </summary>
        private T RequestJsonData<T>(RestClient client, RestRequest request) where T : class
        {
            var response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                if (response.Headers.Where(x => x.Name == "ErrorMessage").Any())
                {
                    throw new JsonException((string)response.Headers.Where(x => x.Name == "ErrorMessage").First().Value);
                }

                if (response.ErrorMessage != null)
                {
                    throw new JsonException(response.ErrorMessage);
                }

                throw new JsonException("HTML status: " + response.StatusDescription);
            }

            return GetDataFromJson<T>(response.Content);
        }


        #region Chip Device For Inference
        public List<string> GetAvailableDevicesForInference()
        {
            // Inference-side GETs use InitializeClientGet with ApiEnum endpoints and expect a bare
            // JSON array of strings.
            RestClient client = InitializeClientGet(ApiEnum.AvailableDevices, out var request);
            return this.RequestJsonData<List<string>>(client, request);
        }

        public List<string> GetAvailablePromotedDevicesForInference()
        {
            RestClient client = InitializeClientGet(ApiEnum.AvailablePromotedDevices, out var request);
            return this.RequestJsonData<List<string>>(client, request);
        }

        public List<string> GetLogsForInference()
        {
            RestClient client = InitializeClientGet(ApiEnum.Logs, out var request);

            // Logs are read through the IImageData-constrained helper, which applies the same
            // error rules as RequestData.
            var resultData = this.RequestInferenceData<Data>(client, request);
            return resultData.Logs;
        }

        /// <summary>
        /// Same error handling as RequestData, but constrained to IImageData so that Error and
        /// ErrorMessage can be read from inference reply types.
        /// </summary>
        private T RequestInferenceData<T>(RestClient client, RestRequest request) where T : IImageData
        {
            var response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                if (response.ErrorMessage != null)
                {
                    throw new JsonException(response.ErrorMessage);
                }

                var data = GetDataFromJson<T>(response.Content);
                throw new JsonException(data == null ? "HTML status: " + response.StatusDescription : data.Error + " : " + data.ErrorMessage);
            }

            return GetDataFromJson<T>(response.Content);
        }

        public T GetImageInferenceData<T>(
            string imageName,
            string model,
            float pixelSize,
            string genericEndpoint = "",
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null,
            FeatureThresholds featureThresholds = null,
            float? refineRange = null
        ) where T : IImageData
        {
            try
            {
                // The file must exist and carry an accepted extension; ValidateImage throws
                // FileNotFoundException in both failure cases, even for a wrong extension.
                ValidateImage(imageName);

                // The path is resolved to a full file path, so ValidateImage and image loading both
                // work from the same file.
                var currentImage = new BitmapImage(new Uri(Path.GetFullPath(imageName), UriKind.Absolute));

                // Joins the BitmapImage overload shared with the Bitmap entry point, so both
                // inputs follow one encoding and parsing path.
                return GetImageInferenceData<T>(currentImage, model, pixelSize, genericEndpoint, anchorThreshold, direction, rotation, featureThresholds, refineRange);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public T GetImageInferenceData<T>(
            Bitmap bitmap,
            string model,
            float pixelSize,
            string genericEndpoint = "",
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null,
            FeatureThresholds featureThresholds = null,
            float? refineRange = null
        ) where T : IImageData
        {
            try
            {
                // The Bitmap is round-tripped through an in-memory TIFF into a BitmapImage,
                // because the upload encoder works on BitmapImage.
                var currentImage = GetBitmapImage(bitmap);

                return GetImageInferenceData<T>(currentImage, model, pixelSize, genericEndpoint, anchorThreshold, direction, rotation, featureThresholds, refineRange);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public T GetDeviceLineROI<T>(
            string imageName,
            float pixelSize,
            DeviceLineROI deviceLineROI
        ) where T : IImageData
        {
            // Validated and loaded like the inference overloads, but the payload is a
            // DeviceLineROIRequest instead of the shared Lamella shape.
            ValidateImage(imageName);
            var currentImage = new BitmapImage(new Uri(Path.GetFullPath(imageName), UriKind.Absolute));
            return GetDeviceLineROI<T>(currentImage, pixelSize, deviceLineROI);
        }

        public T GetDeviceLineROI<T>(
            Bitmap imageName,
            float pixelSize,
            DeviceLineROI deviceLineROI
        ) where T : IImageData
        {
            var currentImage = GetBitmapImage(imageName);
            return GetDeviceLineROI<T>(currentImage, pixelSize, deviceLineROI);
        }

        /// <summary>
        /// Builds its own JSON from the DeviceLineROI settings plus the image and pixel size, and
        /// posts it to the DeviceLineRoi endpoint. Passing "deviceline-roi" as the model makes
        /// GetDataBasedOnModel deserialize the reply without decoding any segmentation or keypoint
        /// images.
        /// </summary>
        private T GetDeviceLineROI<T>(
            BitmapImage currentImage,
            float pixelSize,
            DeviceLineROI deviceLineROI
        ) where T : IImageData
        {
            // The file name is always "image.tif", whatever the source was called, which matches
            // the TIFF bytes that ImageToBase64 produces.
            var deviceLineROIRequest = new DeviceLineROIRequest(deviceLineROI)
            {
                FileName = Path.GetFileName("image.tif"),
                Image = ImageToBase64(currentImage),
                PixelSize = pixelSize
            };
            string jsonRequest = JsonConvert.SerializeObject(deviceLineROIRequest);

            var client = new RestClient(ServerName + ":" + ServerPort);
            var request = this.GetPostRequest(ApiEnum.DeviceLineRoi.Endpoint(), jsonRequest);
            return this.GetResults<T>(client, request, "deviceline-roi"); ;
        }

        private T GetImageInferenceData<T>(
            BitmapImage currentImage,
            string model,
            float pixelSize,
            string genericEndpoint = "",
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null,
            FeatureThresholds featureThresholds = null,
            float? refineRange = null
        ) where T : IImageData
        {
            try
            {
                // The model string picks both the endpoint and which optional settings go into the
                // body, and the same string later picks how the reply is parsed. A model handled
                // in InitializeClient but not in GetDataBasedOnModel therefore returns default(T).
                var client = InitializeClient(currentImage, model, pixelSize, out var request, genericEndpoint, anchorThreshold, direction, rotation, featureThresholds, refineRange);
                return this.GetResults<T>(client, request, model);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private T GetResults<T>(RestClient client, RestRequest request, string model) where T : IImageData
        {
            var response = client.Execute(request);
            if (!response.IsSuccessful)
            {
                if (response.ErrorMessage != null)
                {
                    throw new JsonException(response.ErrorMessage);
                }

                var data = GetDataFromJson<T>(response.Content);
                throw new JsonException(data == null ? "HTML status: " + response.StatusDescription : data.Error + " : " + data.ErrorMessage);
            }

            string jsonResponse = response.Content;
            // Reached only for successful replies; the body is parsed according to the model.
            return GetDataBasedOnModel<T>(model, jsonResponse); ;
        }

        /// <summary>
        /// Async variant that takes no featureThresholds or refineRange, so both stay null in the
        /// body sent.
        /// </summary>
        public async Task<T> GetImageInferenceDataAsync<T>(
            string imageName,
            string model,
            float pixelSize,
            string genericEndpoint = "",
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null
        ) where T : IImageData
        {
            try
            {
                ValidateImage(imageName);

                var currentImage = new BitmapImage(new Uri(Path.GetFullPath(imageName), UriKind.Absolute));

                return await GetImageInferenceDataAsync<T>(currentImage, model, pixelSize, genericEndpoint, anchorThreshold, direction, rotation);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<T> GetImageInferenceDataAsync<T>(
            Bitmap bitmap,
            string model,
            float pixelSize,
            string genericEndpoint = "",
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null
        ) where T : IImageData
        {
            try
            {
                var currentImage = GetBitmapImage(bitmap);

                return await GetImageInferenceDataAsync<T>(currentImage, model, pixelSize, genericEndpoint, anchorThreshold, direction, rotation);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private async Task<T> GetImageInferenceDataAsync<T>(
            BitmapImage currentImage,
            string model,
            float pixelSize,
            string genericEndpoint = "",
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null
        ) where T : IImageData
        {
            try
            {
                var client = InitializeClient(currentImage, model, pixelSize, out var request, genericEndpoint, anchorThreshold, direction, rotation);

                // The token cancels the request after 20000 ms, that is 20 seconds, independent of
                // the 600-second Keep-Alive header.
                var cancellationTokenSource = new CancellationTokenSource(20000);

                var response = await client.ExecuteTaskAsync(request, cancellationTokenSource.Token);
                // Unlike GetResults, this path does not check the HTTP status: the body is parsed
                // by model, and an empty body yields default(T).
                var jsonResponse = response.Content;

                return GetDataBasedOnModel<T>(model, jsonResponse);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Inference Configuration
        public AZAConfiguration GetAZAConfiguration()
        {
            // Configuration readers GET training-side endpoints and deserialize the reply straight
            // into the configuration type; errors come through RequestJsonData's header-first
            // rules.
            var client = InitializeTrainClientGet(TrainApiEnum.AZAConfiguration, null, null, out var request);
            return this.RequestJsonData<AZAConfiguration>(client, request);
        }

        public ServerConfiguration GetServerConfiguration()
        {
            var client = InitializeTrainClientGet(TrainApiEnum.ServerConfiguration, null, null, out var request);
            return this.RequestJsonData<ServerConfiguration>(client, request);
        }

        public TrainedDeviceConfiguration GetDeviceForInferenceConfiguration(string trainedDeviceName)
        {
            // The device name is carried as ProjectName, so it is sent as the project_name query
            // parameter.
            var projectDetails = new ProjectDetails() { ProjectName = trainedDeviceName };
            var client = InitializeTrainClientGet(TrainApiEnum.TrainedDeviceConfiguration, projectDetails, null, out var request);
            return this.RequestJsonData<TrainedDeviceConfiguration>(client, request);
        }

        public List<TrainedDeviceConfiguration> GetAllDevicesForInferenceConfiguration()
        {
            var client = InitializeTrainClientGet(TrainApiEnum.AllTrainedDeviceConfigurations, null, null, out var request);
            return this.RequestJsonData<List<TrainedDeviceConfiguration>>(client, request);
        }
        #endregion

        #region Configuration
        public List<DeviceConfiguration> GetDeviceConfiguration()
        {
            // The DeviceConfiguration endpoint serves three verbs: this GET lists devices, the
            // POST in CreateDevice adds one, and the DELETE in DeleteDevice removes one.
            var client = InitializeTrainClientGet(TrainApiEnum.DeviceConfiguration, null, null, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.DeviceConfigurationList;
        }

        public TrainingConfiguration GetTrainingConfiguration(string deviceName)
        {
            var deviceConfig = new DeviceConfiguration { DeviceName = deviceName };
            // The name goes out as the device_name query parameter, and the reply is deserialized
            // directly into TrainingConfiguration.
            var client = InitializeTrainClientGet(TrainApiEnum.TrainingConfiguration, null, deviceConfig, out var request);
            return this.RequestJsonData<TrainingConfiguration>(client, request);
        }

        public bool CreateDevice(DeviceConfiguration configuration)
        {
            // The whole configuration is serialized as the JSON body.
            var client = InitializeTrainClient(TrainApiEnum.DeviceConfiguration, null, null, configuration, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }

        public bool DeleteDevice(string deviceName)
        {
            var deviceConfig = new DeviceConfiguration { DeviceName = deviceName };
            // The name is sent as the device_name query parameter; a null name sends a DELETE with
            // no parameter.
            var client = InitializeTrainClientDelete(TrainApiEnum.DeviceConfiguration, deviceConfig, out var request);

            var resultData = this.RequestData<Data>(client, request);
            return resultData.Success == 1;
        }
        #endregion        

        private BitmapImage GetBitmapImage(Bitmap bitmap)
        {
            using (var memory = new MemoryStream())
            {
                // TIFF gives a lossless in-memory copy, and rewinding to position 0 lets the WPF
                // decoder read it from the start.
                bitmap.Save(memory, ImageFormat.Tiff);
                memory.Position = 0;

                var bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream into memory. This is required because
                // the using block disposes the MemoryStream before the returned image is used.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }

        /// <summary>
        /// Turns a successful body into T. ObjectCreationHandling.Replace makes Json.NET build new
        /// collections instead of adding to any that T's constructor already created, so lists are
        /// not doubled. For the image-producing models, the base64 segmentation and keypoint fields
        /// are decoded into images; "deviceline-roi" is only deserialized. Any other model string,
        /// or an empty body, returns default(T), which is null for reference types.
        /// </summary>
        private static T GetDataBasedOnModel<T>(string model, string jsonResponse) where T : IImageData
        {
            T data = default(T);

            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.ObjectCreationHandling = ObjectCreationHandling.Replace;

            switch (model)
            {
                case "lamella-pose":
                case "thin-window-line":
                case "half-moon-lamella-pose":
                case "half-moon-thin-window-line":
                case "Metrocal":
                case "GenericDevice":
                case "GenericDeviceAnchors":
                case "aza":
                case "planar-3DNand-thin-window":
                    if (!string.IsNullOrEmpty(jsonResponse))
                    {
                        data = JsonConvert.DeserializeObject<T>(jsonResponse, settings);
                        if (data != null)
                        {
                            data.SegmentationImage = Base64ToImage(data.SegmentationImageBase64);
                            data.KeyPointImage = Base64ToImage(data.KeyPointImageBase64);
                        }
                    }
                    break;
                case "deviceline-roi":
                    if (!string.IsNullOrEmpty(jsonResponse))
                    {
                        data = JsonConvert.DeserializeObject<T>(jsonResponse, settings);
                    }
                    break;
            }

            return data;
        }

        /// <summary>
        /// Plain deserialization with the same Replace setting. A null or empty body returns
        /// default(T), which RequestData uses to detect an error reply that carries no JSON.
        /// </summary>
        private static T GetDataFromJson<T>(string jsonResponse)
        {
            T data = default(T);
            if (!string.IsNullOrEmpty(jsonResponse))
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.ObjectCreationHandling = ObjectCreationHandling.Replace;

                data = JsonConvert.DeserializeObject<T>(jsonResponse, settings);
            }

            return data;
        }

        private RestClient InitializeClient(
            BitmapImage currentImage,
            string model,
            float pixelSize,
            out RestRequest request,
            string genericEndpoint = "",
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null,
            FeatureThresholds featureThresholds = null,
            float? refineRange = null
        )
        {
            var client = new RestClient(ServerName + ":" + ServerPort);

            string url = string.Empty;
            string jsonToSend = string.Empty;
            // The image is encoded before the switch, so every model, even an unrecognized one,
            // pays for the TIFF encoding.
            string base64Image = ImageToBase64(currentImage);
            string filename = Path.GetFileName("image.tif");

            // Model names match exactly and case-sensitively. Only Metrocal, GenericDevice and
            // GenericDeviceAnchors send direction, rotation and featureThresholds, while "aza" and
            // "deviceline-roi" send just pixel size, file name and image. An unknown model leaves
            // both url and body empty.
            switch (model)
            {
                case "lamella-pose":
                    url = ApiEnum.LamellaPose.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, refineRange: refineRange);
                    break;
                case "half-moon-lamella-pose":
                    url = ApiEnum.HalfMoonLamellaPose.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, refineRange: refineRange);
                    break;
                case "thin-window-line":
                    url = ApiEnum.ThinWindowLine.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, refineRange: refineRange);
                    break;
                case "half-moon-thin-window-line":
                    url = ApiEnum.HalfMoonThinWindowLine.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, refineRange: refineRange);
                    break;
                case "deviceline-roi":
                    url = ApiEnum.DeviceLineRoi.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image);
                    break;
                case "Metrocal":
                    url = ApiEnum.Metrocal.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, direction, rotation, featureThresholds, refineRange: refineRange);
                    break;
                case "GenericDevice":
                    // genericEndpoint is appended with no separator, so any slash it needs must
                    // come from one of the two strings; the default empty string leaves the base
                    // endpoint unchanged.
                    url = ApiEnum.GenericDevice.Endpoint() + genericEndpoint;
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, direction, rotation, featureThresholds, refineRange: refineRange);
                    break;
                case "GenericDeviceAnchors":
                    url = ApiEnum.GenericDeviceAnchors.Endpoint() + genericEndpoint;
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, direction, rotation, featureThresholds, refineRange: refineRange);
                    break;
                case "aza":
                    url = ApiEnum.AZA.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image);
                    break;
                case "planar-3DNand-thin-window":
                    url = ApiEnum.Planar3DNandThinWindow.Endpoint();
                    jsonToSend = JsonToSend(pixelSize, filename, base64Image, anchorThreshold, refineRange: refineRange);
                    break;
            }

            request = GetPostRequest(url, jsonToSend);
            return client;
        }

        private RestRequest GetPostRequest(string endpoint, string jsonToSend)
        {
            // RestSharp uses a RequestBody parameter's name as the Content-Type, so the already
            // serialized JSON goes out unchanged as "application/json; charset=utf-8".
            var request = new RestRequest(endpoint, Method.POST, DataFormat.Json);
            // The Keep-Alive headers ask the server to hold the connection open for up to 600
            // seconds between requests.
            request.AddHeader("Connection", "Keep-Alive");
            request.AddHeader("Keep-Alive", "timeout=600");
            request.AddParameter("application/json; charset=utf-8", jsonToSend, ParameterType.RequestBody);
            request.RequestFormat = DataFormat.None;

            return request;
        }

        /// <summary>
        /// A GET with no body and no query parameters, used by the inference-side list endpoints.
        /// </summary>
        private RestClient InitializeClientGet(ApiEnum apiMethod, out RestRequest request)
        {
            try
            {
                var client = new RestClient(ServerName + ":" + ServerPort);

                request = new RestRequest(apiMethod.Endpoint(), Method.GET, DataFormat.Json);
                request.AddHeader("Connection", "Keep-Alive");
                request.AddHeader("Keep-Alive", "timeout=600");
                request.RequestFormat = DataFormat.None;

                return client;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a POST whose JSON body depends on the endpoint. Only the object that the endpoint
        /// needs is read, so callers pass null for the others. Endpoints not listed, such as
        /// TrainTerminate, post an empty string body.
        /// </summary>
        private RestClient InitializeTrainClient(
            TrainApiEnum apiMethod,
            Training training,
            ProjectDetails projectDetails,
            DeviceConfiguration deviceConfiguration,
            out RestRequest request)
        {
            try
            {
                var client = new RestClient(ServerName + ":" + ServerPort);

                string jsonBody = string.Empty;
                switch (apiMethod)
                {
                    case TrainApiEnum.UploadTrainData:
                        // Each item's three files are checked and encoded in turn. The first
                        // missing or wrongly named file throws FileNotFoundException before any
                        // request is sent, but items already handled keep their filled-in base64
                        // fields.
                        foreach (var dataSetItem in training.DataSetList)
                        {
                            ValidateImage(dataSetItem.ImageFileName);
                            dataSetItem.Image = ImageToBase64(new BitmapImage(new Uri(Path.GetFullPath(dataSetItem.ImageFileName), UriKind.Absolute)));

                            ValidateImage(dataSetItem.SegmentationFileName);
                            dataSetItem.Segmentation = ImageToBase64(new BitmapImage(new Uri(Path.GetFullPath(dataSetItem.SegmentationFileName), UriKind.Absolute)));

                            ValidateImage(dataSetItem.KeypointFileName);
                            dataSetItem.Keypoint = ImageToBase64(new BitmapImage(new Uri(Path.GetFullPath(dataSetItem.KeypointFileName), UriKind.Absolute)));
                        }
                        // Serialized after the loop, so the base64 Image, Segmentation and
                        // Keypoint fields become part of the body.
                        jsonBody = JsonConvert.SerializeObject(training);
                        break;
                    case TrainApiEnum.DeleteData:
                    case TrainApiEnum.DeleteProject:
                    case TrainApiEnum.DeleteModel:
                    case TrainApiEnum.TrainReset:
                        jsonBody = JsonConvert.SerializeObject(projectDetails);
                        break;
                    case TrainApiEnum.TrainApply:
                        jsonBody = JsonConvert.SerializeObject(training.DataApplyParams);
                        break;
                    case TrainApiEnum.CreateProject:
                    case TrainApiEnum.TrainDnn:
                    case TrainApiEnum.EvalDnn:
                    case TrainApiEnum.PromoteDnn:
                    case TrainApiEnum.DemoteDnn:
                        jsonBody = JsonConvert.SerializeObject(training);
                        break;
                    case TrainApiEnum.DeviceConfiguration:
                        jsonBody = JsonConvert.SerializeObject(deviceConfiguration);
                        break;
                    default:
                        break;
                }

                request = new RestRequest(apiMethod.Endpoint(), Method.POST, DataFormat.Json);
                request.AddHeader("Connection", "Keep-Alive");
                request.AddHeader("Keep-Alive", "timeout=600");
                request.AddParameter("application/json; charset=utf-8", jsonBody, ParameterType.RequestBody);
                request.RequestFormat = DataFormat.None;

                return client;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private RestClient InitializeTrainClientDelete(TrainApiEnum apiMethod, DeviceConfiguration deviceName, out RestRequest request)
        {
            try
            {
                var client = new RestClient(ServerName + ":" + ServerPort);

                request = new RestRequest(apiMethod.Endpoint(), Method.DELETE, DataFormat.Json);
                request.AddHeader("Connection", "Keep-Alive");
                request.AddHeader("Keep-Alive", "timeout=600");

                // The name is added as a query parameter only when present, so a DELETE without a
                // name carries no device_name.
                if (deviceName?.DeviceName != null)
                {
                    request.AddQueryParameter("device_name", deviceName?.DeviceName.ToString());
                }
                request.RequestFormat = DataFormat.None;

                return client;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a GET whose query parameters are each added only when set. Strings count as set
        /// when non-null, so an empty string is still sent; sizes count as set when nonzero. For
        /// example, DesiredSizeX 512 with DesiredSizeY 0 adds only resize_x=512.
        /// </summary>
        private RestClient InitializeTrainClientGet(TrainApiEnum apiMethod, ProjectDetails projectDetails, DeviceConfiguration deviceConfig, out RestRequest request)
        {
            try
            {
                var client = new RestClient(ServerName + ":" + ServerPort);

                request = new RestRequest(apiMethod.Endpoint(), Method.GET, DataFormat.Json);
                request.AddHeader("Connection", "Keep-Alive");
                request.AddHeader("Keep-Alive", "timeout=600");

                if (deviceConfig?.DeviceName != null)
                {
                    request.AddQueryParameter("device_name", deviceConfig.DeviceName);
                }

                if (projectDetails?.ProjectName != null)
                {
                    request.AddQueryParameter("project_name", projectDetails.ProjectName);
                }

                if (projectDetails?.ClassName != null)
                {
                    request.AddQueryParameter("class_name", projectDetails.ClassName);
                }

                if (projectDetails?.DataName != null)
                {
                    request.AddQueryParameter("data_name", projectDetails.DataName);
                }

                if (projectDetails != null && projectDetails.DesiredSizeX != 0)
                {
                    request.AddQueryParameter("resize_x", projectDetails?.DesiredSizeX.ToString());
                }

                if (projectDetails != null && projectDetails.DesiredSizeY != 0)
                {
                    request.AddQueryParameter("resize_y", projectDetails?.DesiredSizeY.ToString());
                }

                request.RequestFormat = DataFormat.None;

                return client;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Every inference model shares the Lamella payload shape, and fields a model does not use
        /// keep the defaults passed in here: 0, an empty string or null.
        /// </summary>
        private static string JsonToSend(
            float pixelSize,
            string filename,
            string base64Image,
            uint anchorThreshold = 0,
            string direction = "",
            float? rotation = null,
            FeatureThresholds featureThresholds = null,
            float? refineRange = null
        )
        {
            return JsonConvert.SerializeObject(new Lamella
            {
                FileName = filename,
                PixelSize = pixelSize,
                Image = base64Image,
                AnchorThreshold = anchorThreshold,
                Direction = direction,
                Rotation = rotation,
                FeatureThresholds = featureThresholds,
                RefineRange = refineRange,
            });
        }

        private void ValidateImage(string imageFilename)
        {
            // Validate file is an image type and exists
            if (!File.Exists(imageFilename))
            {
                throw new FileNotFoundException(string.Format("Could not find file: {0}.", imageFilename));
            }

            // Path.GetExtension includes the leading dot and returns an empty string for a name
            // without one, which never matches the list.
            string extension = Path.GetExtension(imageFilename);
            if (!validImageExtensions.Contains(extension))
            {
                throw new FileNotFoundException(string.Format("File: {0} is not a valid image format.", imageFilename));
            }
        }

        /// <summary>
        /// Re-encodes any loaded image as a single-frame TIFF, whatever its source format, and
        /// base64-encodes the resulting bytes for the JSON body.
        /// </summary>
        private string ImageToBase64(BitmapImage currentImage)
        {
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(currentImage));
            using (MemoryStream memoryStream = new MemoryStream())
            {
                encoder.Save(memoryStream);
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        private static System.Drawing.Image Base64ToImage(string base64String)
        {
            // A null or empty field means the server sent no image, so null is returned instead of
            // throwing.
            if (string.IsNullOrEmpty(base64String))
            {
                return null;
            }

            // Malformed base64 makes Convert.FromBase64String throw FormatException. The second
            // argument of FromStream applies the image's embedded color management.
            byte[] imageBytes = Convert.FromBase64String(base64String);
            // The stream stays open for the lifetime of the image, as GDI+ reads from it on demand.
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
            return System.Drawing.Image.FromStream(ms, true);
        }
    }
}
