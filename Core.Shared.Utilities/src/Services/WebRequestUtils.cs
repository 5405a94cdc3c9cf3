using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.FileAndDisk;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Services
{
    /// <summary>
    /// Downloads files and content with plain GET requests.
    /// </summary>
    public static class WebRequestUtils
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Saves the response body to targetPath. Returns the full path of the saved file, or an empty
        /// string when the server does not answer with success.
        /// </summary>
        /// <exception cref="ArgumentNullException">targetPath is null or empty.</exception>
        /// <exception cref="InvalidOperationException">The request or the file write failed.</exception>
        public static async Task<string> DownloadFileAsync(string url, string targetPath)
        {
            if (string.IsNullOrEmpty(targetPath))
                throw new ArgumentNullException(nameof(targetPath));

            try
            {
                using (var response = await HttpClient.GetAsync(url).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        return string.Empty;

                    var fullPath = Path.GetFullPath(targetPath);
                    using (var file = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
                    {
                        await response.Content.CopyToAsync(file).ConfigureAwait(false);
                    }

                    return fullPath;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Download of {url} failed. {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the response body with its format read from the content type; (Unknown, null) when
        /// the server does not answer with success.
        /// </summary>
        public static async Task<(FileFormat FileFormat, byte[] Bytes)> DownloadContentAsync(string url)
        {
            using (var response = await HttpClient.GetAsync(url).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    return (FileFormat.Unknown, null);

                var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var contentType = response.Content.Headers.ContentType?.MediaType;
                FileFormat fileFormat;
                try
                {
                    fileFormat = FileFormatExtensions.FromContentType(contentType ?? string.Empty);
                }
                catch (ArgumentException)
                {
                    fileFormat = FileFormat.Unknown;
                }

                return (fileFormat, bytes);
            }
        }
    }
}
