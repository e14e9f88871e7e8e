/*
 * Fetches a description of the newest firmware build from a server and downloads image files to
 * local storage. GetLatestVersion builds the request URL from an environment variable or a
 * built-in fallback and turns the JSON reply into a FirmwareVersion, whose two image entries carry
 * download URLs. GetImageAPath and GetImageBPath name the local files those images are stored
 * under. DownloadFile writes a response body to such a path. Both requests share one HttpClient,
 * and errors raised during a request are caught and logged to the console rather than passed to
 * the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dallatia
{
    [Serializable]
    public class FirmwareImage
    {
        public string url;
    }
    [Serializable]
    public class FirmwareVersion
    {
        public int id;
        public string release_date;
        public int hardware_revision;
        public int software_revision;
        public string created_at;
        public string updated_at;
        public FirmwareImage image_a;
        public FirmwareImage image_b;

        public string GetImageAPath()
        {
            // Images go into the user's personal folder and are keyed by build id, so id 7 gives
            // ImageA7.bin and ImageB7.bin, and each build gets its own pair of files.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ImageA" + id + ".bin");
        }
        public string GetImageBPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ImageB" + id + ".bin");
        }
    }

    public class FirmwareService
    {
        public FirmwareService()
        {
            client = new HttpClient();
            // Responses are buffered in memory, and a body larger than 256000 bytes makes the
            // request fail into the catch blocks below, so an image must stay within this size.
            client.MaxResponseContentBufferSize = 256000;
        }

        /// <summary>
        /// Returns null when the status is not a success or when the request or parsing throws, so
        /// callers must check for null.
        /// </summary>
        public async Task<FirmwareVersion> GetLatestVersion()
        {
            var url = (Environment.GetEnvironmentVariable("DALLATIA_FIRMWARE_SERVER") ?? "https://firmware-server.example") + "/v1/firmware_builds/latest";
           Uri uri = new Uri(url);

            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);
                Console.WriteLine("request {0}, status: {1}", url, response.StatusCode);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("response: " + content);

                    // Newtonsoft.Json matches the JSON keys to the public fields above, so those
                    // field names must follow the server's key names.
                    return JsonConvert.DeserializeObject<FirmwareVersion>(content);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("get latest version failed with exception: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Nothing is written when the status is not a success, and a cancelled request is caught
        /// like any other error, so the caller finds no new file.
        /// </summary>
        public async Task DownloadFile(string url, string path, CancellationToken cancellationToken)
        {
            Uri uri = new Uri(url);
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsByteArrayAsync();

                    // FileMode.Create replaces an existing file at the path.
                    using (FileStream stream = new FileStream(path, FileMode.Create))
                    {
                        await stream.WriteAsync(content, 0, content.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Download file failed with exception:" + ex.Message);
                // A file that failed while being written is partial: it is removed, so the caller finds
                // the image missing.
                if (ex is IOException) File.Delete(path);
            }
        }

        private HttpClient client;
    }
}
