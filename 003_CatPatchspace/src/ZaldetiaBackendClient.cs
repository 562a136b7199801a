/*
 * Talks to the spray HTTP service: it uploads an image as base64 inside a JSON body and downloads
 * a stored image by id. Both public calls block the calling thread on a shared HttpClient with a
 * 10-second timeout. They report failure through a bool plus an error string instead of throwing.
 * The base URL is read from the client settings on every request, so a changed setting applies to
 * the next call. Error text comes from the service's JSON error body when present, otherwise from
 * the raw body or the status code, and network failures get a backend_unreachable prefix.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace CatPatchspace
{
    internal static class ZaldetiaBackendClient
    {
        internal const string DefaultBackendBaseUrl = "https://api.spray-service.example";
        /// <summary>
        /// One client is shared by every request, and the 10-second timeout applies to each send.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10d)
        };

        internal static bool UploadSpray(byte[] imageBytes, out ZaldetiaSprayUploadResponse response, out string error)
        {
            ZaldetiaSprayUploadRequest request = new ZaldetiaSprayUploadRequest
            {
                png_base64 = Convert.ToBase64String(imageBytes ?? Array.Empty<byte>())
            };
            return TryRequest(HttpMethod.Post, "/sprays/upload", request, out response, out error);
        }

        internal static bool DownloadSpray(string sprayId, out byte[] imageBytes, out string error)
        {
            string id = (sprayId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                imageBytes = null;
                error = "spray_id_missing";
                return false;
            }
            // The id is trimmed and escaped, so an id such as " a b " becomes the path
            // /sprays/a%20b.
            return TryRequestBytes(HttpMethod.Get, "/sprays/" + Uri.EscapeDataString(id), out imageBytes, out error);
        }

        private static bool TryRequest<T>(HttpMethod method, string path, object payload, out T response, out string error)
        {
            response = default(T);
            error = null;

            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(method, BuildUrl(path)))
                {
                    if (payload != null)
                    {
                        string json = JsonConvert.SerializeObject(payload);
                        message.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }

                    using (HttpResponseMessage httpResponse = Http.SendAsync(message).GetAwaiter().GetResult())
                    {
                        string body = httpResponse.Content == null ? "" : httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            error = ExtractError(body, (int)httpResponse.StatusCode);
                            return false;
                        }

                        // A successful empty body counts as success, with response left at its
                        // default, which is null for reference types.
                        if (string.IsNullOrWhiteSpace(body))
                            return true;

                        T parsed = JsonConvert.DeserializeObject<T>(body);
                        if (parsed == null)
                        {
                            error = "empty_response";
                            return false;
                        }
                        response = parsed;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches JSON parse failures of a success body, which get the bare
                // exception message with no prefix.
                error = IsConnectivityFailure(ex) ? "backend_unreachable: " + ex.Message : ex.Message;
                return false;
            }
        }

        private static bool TryRequestBytes(HttpMethod method, string path, out byte[] response, out string error)
        {
            response = null;
            error = null;

            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(method, BuildUrl(path)))
                using (HttpResponseMessage httpResponse = Http.SendAsync(message).GetAwaiter().GetResult())
                {
                    byte[] body = httpResponse.Content == null ? Array.Empty<byte>() : httpResponse.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        string bodyText = Encoding.UTF8.GetString(body ?? Array.Empty<byte>());
                        error = ExtractError(bodyText, (int)httpResponse.StatusCode);
                        return false;
                    }

                    response = body ?? Array.Empty<byte>();
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = IsConnectivityFailure(ex) ? "backend_unreachable: " + ex.Message : ex.Message;
                return false;
            }
        }

        private static string BuildUrl(string path)
        {
            // Trailing slashes on the base and a missing leading slash on the path are both
            // normalised, so base "X/" with path "sprays" gives "X/sprays".
            string baseUrl = CatPatchClientSettings.SprayBackendUrl.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(path))
                return baseUrl;
            if (!path.StartsWith("/", StringComparison.Ordinal))
                path = "/" + path;
            return baseUrl + path;
        }

        private static bool IsConnectivityFailure(Exception ex)
        {
            // Walks the InnerException chain, so a wrapped socket or IO error still counts, and
            // recursion stops at a null exception. HttpClient's timeout typically surfaces as
            // TaskCanceledException, which is listed here.
            return ex is TimeoutException ||
                   ex is HttpRequestException ||
                   ex is SocketException ||
                   ex is IOException ||
                   ex is System.Threading.Tasks.TaskCanceledException ||
                   (ex != null && IsConnectivityFailure(ex.InnerException));
        }

        private static string ExtractError(string body, int statusCode)
        {
            try
            {
                ZaldetiaBackendError parsed = JsonConvert.DeserializeObject<ZaldetiaBackendError>(body);
                if (parsed != null)
                {
                    // details wins over error when both have text; for
                    // {"error":"bad","details":""} the result is "bad".
                    string value = string.IsNullOrWhiteSpace(parsed.details) ? parsed.error : parsed.details;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }
            }
            catch
            {
                // Keep the raw body/status fallback below.
            }

            if (!string.IsNullOrWhiteSpace(body))
                return body.Trim();
            // An empty body with status 404 yields "HTTP 404".
            return "HTTP " + statusCode.ToString();
        }
    }

    internal sealed class ZaldetiaBackendError
    {
        /// <summary>
        /// Defaults to empty, so a field missing from the JSON reads as blank and ExtractError
        /// skips it.
        /// </summary>
        public string error = "";
        public string details = "";
    }
}
