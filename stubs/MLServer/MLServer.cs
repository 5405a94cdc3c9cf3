// Stand-in for the machine-learning web service (lamella/device inference and DNN training) that part 005
// (MLWS.WebService) calls. A plain HttpListener server on 127.0.0.1: every answer is computed from the request
// (the image's size and pixels, the pixel size, the uploaded data), nothing is canned. No network model runs here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class MLServer : IDisposable
    {
        private const string Prefix = "/api/v1/";
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;
        private readonly object gate = new object();
        private readonly Dictionary<string, Project> projects = new Dictionary<string, Project>();
        private readonly List<string> logs = new List<string>();
        /// <summary>Device definitions (for training), by name.</summary>
        private readonly List<string> devices = new List<string>();
        private string training;
        private DateTime trainingStartedAtUtc;
        private TimeSpan trainingDuration;

        /// <summary>Seconds of simulated training per uploaded data item.</summary>
        public double TrainingSecondsPerItem { get; set; } = 0.5;

        /// <summary>The pixel sizes (m) the AZA inference accepts.</summary>
        public float MinAzaPixelSize { get; set; } = 1e-10f;
        public float MaxAzaPixelSize { get; set; } = 1e-7f;

        public MLServer(string host, int port)
        {
            BaseUrl = $"http://{host}:{port}/";
            listener.Prefixes.Add(BaseUrl);
            thread = new Thread(Serve) { IsBackground = true, Name = "MLServer" };
        }

        public string BaseUrl { get; }

        public void Start()
        {
            listener.Start();
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var route = request.Url.AbsolutePath.StartsWith(Prefix) ? request.Url.AbsolutePath.Substring(Prefix.Length) : string.Empty;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            int status;
            object answer;
            try
            {
                lock (gate)
                {
                    logs.Add($"{DateTime.UtcNow:O} {request.HttpMethod} {request.Url.PathAndQuery}");
                    (status, answer) = Route(request.HttpMethod, route, request.QueryString, body);
                }
            }
            catch (Exception ex)
            {
                (status, answer) = Fail(400, ex.Message);
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            if (status >= 400 && answer is JObject error)
            {
                context.Response.Headers.Add("ErrorMessage", (string)error["message"]);
            }

            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Route(string method, string route, System.Collections.Specialized.NameValueCollection query, string body)
        {
            if (method == "POST" && (route.StartsWith("lamella-pose") || route.StartsWith("lamella-devicelineline") || route.StartsWith("device/")
                                     || route.StartsWith("device-anchors/") || route == "aza"))
            {
                // A device route names the device after the slash: only one the server holds answers.
                var device = route.Contains("/") && route.StartsWith("device") ? route.Substring(route.IndexOf('/') + 1) : null;
                var lamella = JObject.Parse(body);
                if (device != null && !AvailableDevices().Contains(device))
                {
                    return Fail(404, $"Device {device} is not available for inference.");
                }

                var pixelSize = (float)lamella["PixelSize"];
                return route == "aza" && (pixelSize < MinAzaPixelSize || pixelSize > MaxAzaPixelSize)
                    ? Fail(400, $"PixelSize {pixelSize} is outside the AZA range {MinAzaPixelSize}..{MaxAzaPixelSize}.")
                    : Infer(lamella, route);
            }

            switch (method + " " + route)
            {
                case "POST lamella-deviceline-roi": return DeviceLineRoi(JObject.Parse(body));
                case "GET available-devices": return (200, AvailableDevices());
                case "GET available-promoted-devices": return (200, projects.Values.Where(p => p.Promoted).Select(p => p.Name).ToList());
                case "GET logs": return Ok(new JObject { ["logs"] = JArray.FromObject(logs) });
                case "GET server-configuration": return (200, new JObject { ["version"] = typeof(MLServer).Assembly.GetName().Version.ToString(), ["use_gpu"] = false });
                case "GET aza-conditions": return (200, new JObject { ["min_pixel_size"] = MinAzaPixelSize, ["max_pixel_size"] = MaxAzaPixelSize });
                case "GET get-dnn-data": return Model(query["project_name"]);
                case "GET get-all-dnn-data": return (200, projects.Values.Where(p => p.Model).Select(p => new JObject { ["project_name"] = p.Name }).ToList());
                case "GET device-definition": return Ok(new JObject { ["device_list"] = JArray.FromObject(devices.Select(d => new JObject { ["device_name"] = d })) });
                case "POST device-definition": return CreateDevice((string)JObject.Parse(body)["device_name"]);
                case "DELETE device-definition": return devices.Remove(query["device_name"] ?? string.Empty) ? Ok(new JObject()) : Fail(404, $"Device {query["device_name"]} does not exist.");
                case "GET device-train-configuration":
                    return devices.Contains(query["device_name"] ?? string.Empty)
                        ? (200, new JObject { ["device_name"] = query["device_name"] })
                        : Fail(404, $"Device {query["device_name"]} does not exist.");
                case "POST create-project": return CreateProject(JObject.Parse(body));
                case "POST upload-train-data": return Upload(JObject.Parse(body));
                case "POST train-dnn": return Train(JObject.Parse(body));
                case "GET train-is-done": return Ok(new JObject { ["is_done"] = IsDone() ? 1 : 0 });
                case "GET train-get-status": return Status();
                case "POST train-terminate": return Terminate();
                case "POST train-reset": return Lifecycle(body, p => !p.Candidate && training != p.Name ? "has no training to reset" : null, p => { p.Candidate = false; training = training == p.Name ? null : training; });
                case "POST train-apply": return Lifecycle(body, p => p.Candidate ? null : "has no finished training to apply", p => { p.Model = true; p.Candidate = false; });
                case "POST promote-dnn": return Lifecycle(body, p => p.Model ? null : "has no model to promote", p => p.Promoted = true);
                case "POST demote-dnn": return Lifecycle(body, p => p.Promoted ? null : "has no promoted model", p => p.Promoted = false);
                case "POST delete-model": return Lifecycle(body, p => p.Model ? null : "has no model to delete", p => p.Model = p.Promoted = false);
                case "POST eval-dnn": return Evaluate(JObject.Parse(body));
                case "GET list-data": return Ok(new JObject { ["data"] = JArray.FromObject(Get(query["project_name"]).Data.Keys) });
                case "GET list-meta-data": return Ok(new JObject { ["meta_data"] = JArray.FromObject(Get(query["project_name"]).Data.Keys.Select(k => new JObject { ["data_name"] = k })) });
                case "GET list-classes": return Ok(new JObject { ["data"] = JArray.FromObject(projects.Values.Select(p => p.ClassName).Distinct()) });
                case "GET get-data": return GetData(query["project_name"], query["data_name"], RequestedSize(query));
                case "GET get-all-data":
                    return Ok(new JObject { ["data"] = JArray.FromObject(Get(query["project_name"]).Data.Values.Select(item => DataItem(item, RequestedSize(query)))) });
                case "POST delete-data": return DeleteData(JObject.Parse(body));
                case "POST delete-project": return DeleteProject(JObject.Parse(body));
            }

            return Fail(404, $"No route {method} {route}");
        }

        private static (int, object) Ok(JObject data)
        {
            data["Success"] = 1;
            return (200, data);
        }

        private static (int, object) Fail(int status, string message) =>
            (status, new JObject { ["Success"] = 0, ["error"] = status == 404 ? "Not Found" : "Bad Request", ["message"] = message });

        #region Inference

        /// <summary>
        /// Finds the dark object in the image: its pixels are those below the mean grey value; the pose is their centroid,
        /// its width and height their extent in pixels, scaled by the pixel size for the AZA point.
        /// </summary>
        private static (int, object) Infer(JObject lamella, string route)
        {
            var pixelSize = (float)lamella["PixelSize"];
            if (pixelSize <= 0)
            {
                return Fail(400, "PixelSize must be positive.");
            }

            using (var bitmap = Decode((string)lamella["Image"]))
            {
                var grey = Grey(bitmap);
                var mean = grey.Cast<float>().Average();
                long count = 0;
                double sumX = 0, sumY = 0;
                int minX = bitmap.Width, minY = bitmap.Height, maxX = -1, maxY = -1;
                using (var mask = new Bitmap(bitmap.Width, bitmap.Height))
                {
                    for (var y = 0; y < bitmap.Height; y++)
                    {
                        for (var x = 0; x < bitmap.Width; x++)
                        {
                            var inside = grey[x, y] < mean;
                            mask.SetPixel(x, y, inside ? Color.White : Color.Black);
                            if (!inside)
                            {
                                continue;
                            }

                            count++;
                            sumX += x;
                            sumY += y;
                            minX = Math.Min(minX, x);
                            minY = Math.Min(minY, y);
                            maxX = Math.Max(maxX, x);
                            maxY = Math.Max(maxY, y);
                        }
                    }

                    var poses = new JArray();
                    if (count > 0)
                    {
                        float cx = (float)(sumX / count), cy = (float)(sumY / count);
                        poses.Add(new JObject
                        {
                            ["X"] = cx,
                            ["Y"] = cy,
                            ["W"] = maxX - minX + 1,
                            ["H"] = maxY - minY + 1,
                            ["Rotation"] = (float?)lamella["Rotation"] ?? 0f,
                            ["ID"] = 0,
                            ["ConfidenceScore"] = (float)count / (bitmap.Width * bitmap.Height),
                            ["DeviceLineY"] = minY,
                            ["AZA_X"] = cx * pixelSize,
                            ["AZA_Y"] = cy * pixelSize,
                        });
                    }

                    return Ok(new JObject
                    {
                        ["poses"] = poses,
                        ["deviceline_y"] = count > 0 ? minY : 0,
                        ["segmentation_image"] = Encode(mask),
                        ["message"] = $"{route}: {bitmap.Width}x{bitmap.Height} px at {pixelSize} m/px",
                    });
                }
            }
        }

        /// <summary>
        /// The device line is the row of the region with the lowest mean grey value.
        /// </summary>
        private static (int, object) DeviceLineRoi(JObject request)
        {
            using (var bitmap = Decode((string)request["Image"]))
            {
                var grey = Grey(bitmap);
                int x0 = Math.Max(0, (int)request["X"]), y0 = Math.Max(0, (int)request["Y"]);
                var width = (int)request["Width"] > 0 ? Math.Min((int)request["Width"], bitmap.Width - x0) : bitmap.Width - x0;
                var height = (int)request["Height"] > 0 ? Math.Min((int)request["Height"], bitmap.Height - y0) : bitmap.Height - y0;
                var best = y0;
                var bestMean = float.MaxValue;
                for (var y = y0; y < y0 + height; y++)
                {
                    var mean = Enumerable.Range(x0, width).Average(x => grey[x, y]);
                    if (mean < bestMean)
                    {
                        bestMean = (float)mean;
                        best = y;
                    }
                }

                return Ok(new JObject { ["deviceline_y"] = best, ["max_frequency"] = 1f / ((float)request["PixelSize"] * height) });
            }
        }

        private static Bitmap Decode(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                throw new ArgumentException("No image in the request.");
            }

            using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
            using (var image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }

        private static string Encode(Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static float[,] Grey(Bitmap bitmap)
        {
            var grey = new float[bitmap.Width, bitmap.Height];
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var c = bitmap.GetPixel(x, y);
                    grey[x, y] = 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;
                }
            }

            return grey;
        }

        #endregion

        #region Training

        private sealed class Project
        {
            public string Name;
            public string ClassName;
            /// <summary>A finished training not yet applied; the applied model; the model promoted to production.</summary>
            public bool Candidate, Model, Promoted;
            public Dictionary<string, JObject> Data = new Dictionary<string, JObject>();
        }

        private Project Get(string name)
        {
            if (name == null || !projects.TryGetValue(name, out var project))
            {
                throw new ArgumentException($"Project {name} does not exist.");
            }

            return project;
        }

        private (int, object) CreateProject(JObject training)
        {
            var name = (string)training["project_name"];
            if (string.IsNullOrEmpty(name))
            {
                return Fail(400, "project_name is required.");
            }

            if (!projects.ContainsKey(name))
            {
                projects[name] = new Project { Name = name, ClassName = (string)training["class_name"] };
            }

            return Ok(new JObject { ["source_data"] = JArray.FromObject(projects.Keys) });
        }

        private (int, object) Upload(JObject training)
        {
            var project = Get((string)training["project_name"]);
            var uploaded = new List<string>();
            var updated = new List<string>();
            foreach (JObject item in (JArray)training["data_set"] ?? new JArray())
            {
                var name = (string)item["data_name"] ?? $"data{project.Data.Count}";
                // Every image must decode; a broken one fails the whole upload.
                foreach (var key in new[] { "image", "segmentation_image", "keypoint_image" })
                {
                    Decode((string)item[key]).Dispose();
                }

                (project.Data.ContainsKey(name) ? updated : uploaded).Add(name);
                project.Data[name] = item;
            }

            project.Candidate = false;
            return Ok(new JObject { ["uploaded_data"] = JArray.FromObject(uploaded), ["updated_data"] = JArray.FromObject(updated) });
        }

        private (int, object) Train(JObject training)
        {
            var project = Get((string)training["project_name"]);
            if (project.Data.Count == 0)
            {
                return Fail(400, $"Project {project.Name} has no training data.");
            }

            this.training = project.Name;
            trainingStartedAtUtc = DateTime.UtcNow;
            trainingDuration = TimeSpan.FromSeconds(TrainingSecondsPerItem * project.Data.Count);
            return Ok(new JObject());
        }

        private bool IsDone()
        {
            if (training == null || DateTime.UtcNow - trainingStartedAtUtc < trainingDuration)
            {
                return false;
            }

            projects[training].Candidate = true;
            return true;
        }

        private (int, object) Status()
        {
            if (training == null)
            {
                return Ok(new JObject { ["progress"] = new JArray(), ["messages"] = new JArray("No training is running.") });
            }

            var elapsed = DateTime.UtcNow - trainingStartedAtUtc;
            var completeness = Math.Min(1.0, elapsed.TotalSeconds / Math.Max(trainingDuration.TotalSeconds, 1e-3));
            var eta = Math.Max(0, (trainingDuration - elapsed).TotalSeconds);
            return Ok(new JObject
            {
                ["progress"] = new JArray(new JObject { ["name"] = training, ["completeness"] = completeness, ["eta"] = eta }),
                ["messages"] = new JArray($"{training}: {projects[training].Data.Count} items, {completeness:P0} done"),
            });
        }

        private (int, object) GetData(string projectName, string dataName, Size? size)
        {
            var project = Get(projectName);
            if (dataName == null || !project.Data.TryGetValue(dataName, out var item))
            {
                return Fail(404, $"Data {dataName} does not exist in {projectName}.");
            }

            var data = DataItem(item, size);
            data["Success"] = 1;
            return (200, data);
        }

        /// <summary>The requested size (resize_x, resize_y; a missing one keeps the image's own), or null.</summary>
        private static Size? RequestedSize(System.Collections.Specialized.NameValueCollection query) =>
            query["resize_x"] == null && query["resize_y"] == null ? (Size?)null : new Size(int.Parse(query["resize_x"] ?? "0"), int.Parse(query["resize_y"] ?? "0"));

        /// <summary>A data item's three images (resized when asked) and user tag.</summary>
        private static JObject DataItem(JObject item, Size? size)
        {
            var data = new JObject { ["user_tag"] = item["user_tag"] };
            foreach (var key in new[] { "image", "segmentation_image", "keypoint_image" })
            {
                if (size == null)
                {
                    data[key] = item[key];
                    continue;
                }

                using (var image = Decode((string)item[key]))
                using (var resized = new Bitmap(image, size.Value.Width > 0 ? size.Value.Width : image.Width, size.Value.Height > 0 ? size.Value.Height : image.Height))
                {
                    data[key] = Encode(resized);
                }
            }

            return data;
        }

        private (int, object) DeleteData(JObject details)
        {
            var project = Get((string)details["project_name"]);
            var name = (string)details["data_name"];
            var deleted = name == null ? project.Data.Keys.ToList() : project.Data.Keys.Where(k => k == name).ToList();
            deleted.ForEach(k => project.Data.Remove(k));
            return Ok(new JObject { ["deleted_data"] = JArray.FromObject(deleted) });
        }

        private (int, object) DeleteProject(JObject details)
        {
            var project = Get((string)details["project_name"]);
            projects.Remove(project.Name);
            if (training == project.Name)
            {
                training = null;
            }

            return Ok(new JObject());
        }

        private (int, object) Terminate()
        {
            // Only a training still running can be terminated; its project keeps no result.
            var running = training != null && !IsDone();
            training = running ? null : training;
            return (200, new JObject { ["Success"] = running ? 1 : 0, ["message"] = running ? "Training terminated." : "No training is running." });
        }

        /// <summary>A step of a project's training life cycle: refused (400) with the reason the check gives, else done.</summary>
        private (int, object) Lifecycle(string body, Func<Project, string> refusal, Action<Project> step)
        {
            var project = Get((string)JObject.Parse(body)["project_name"]);
            IsDone();
            var reason = refusal(project);
            if (reason != null)
            {
                return Fail(400, $"Project {project.Name} {reason}.");
            }

            step(project);
            return Ok(new JObject());
        }

        /// <summary>
        /// Scores the project's model on each data item: the overlap (intersection over union) of the object it finds
        /// (the pixels darker than the mean) with the item's segmentation image (its bright pixels).
        /// </summary>
        private (int, object) Evaluate(JObject training)
        {
            var project = Get((string)training["project_name"]);
            IsDone();
            if (!project.Model && !project.Candidate)
            {
                return Fail(400, $"Project {project.Name} has no trained model.");
            }

            var results = new JArray();
            foreach (var item in project.Data)
            {
                using (var image = Decode((string)item.Value["image"]))
                using (var segmentation = Decode((string)item.Value["segmentation_image"]))
                {
                    var grey = Grey(image);
                    var truth = Grey(segmentation);
                    var mean = grey.Cast<float>().Average();
                    int both = 0, either = 0;
                    for (var y = 0; y < image.Height; y++)
                    {
                        for (var x = 0; x < image.Width; x++)
                        {
                            bool found = grey[x, y] < mean, marked = x < segmentation.Width && y < segmentation.Height && truth[x, y] >= 128;
                            both += found && marked ? 1 : 0;
                            either += found || marked ? 1 : 0;
                        }
                    }

                    results.Add(new JObject { ["data_name"] = item.Key, ["score"] = either == 0 ? 1f : (float)both / either });
                }
            }

            return Ok(new JObject { ["evaluation_results"] = results });
        }

        /// <summary>The built-in models and the projects with an applied model.</summary>
        private List<string> AvailableDevices() =>
            new[] { "lamella-pose", "lamella-devicelineline", "Metrocal" }.Concat(projects.Values.Where(p => p.Model).Select(p => p.Name)).ToList();

        private (int, object) Model(string projectName) =>
            projectName != null && projects.TryGetValue(projectName, out var project) && project.Model
                ? (200, new JObject { ["project_name"] = project.Name })
                : Fail(404, $"Project {projectName} has no model.");

        private (int, object) CreateDevice(string name)
        {
            if (string.IsNullOrEmpty(name) || devices.Contains(name))
            {
                return Fail(400, string.IsNullOrEmpty(name) ? "device_name is required." : $"Device {name} exists.");
            }

            devices.Add(name);
            return Ok(new JObject());
        }

        #endregion
    }
}
