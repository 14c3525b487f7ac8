/*
 * Sends one HTTP request at a time (GET, POST or multipart POST) and wraps the outcome in a
 * NetworkResponse, either blocking or asynchronously. Each public call writes its arguments into
 * instance properties. CreateHttpRequestMessage and CreateHttpClient then read those properties to
 * build the request and a fresh client, and Execute or ExecuteAsync sends it and copies the
 * status, content type and body into the result. Properties persist on the instance between calls,
 * so concurrent calls on one instance share them. Exceptions are not thrown to the caller; they
 * come back as Content text.
 */
using ElviDor.Interfaces;
using ElviDor.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElviDor.Services
{
	/// <summary>
	/// INetworkService
	/// </summary>
    public class ANetworkService : INetworkService
    {
        public const int HTTP_OK = 200;
        private const int TIMEOUT = 300000;//5 mints   
        /// <summary>
        /// Set per call from the isBinaryResponse argument; it decides whether the body is read as
        /// bytes into ByteData or as text into Content.
        /// </summary>
        private bool isByteDataResponse;
        /// <summary>
        /// Created once in the constructor and passed to every send; cancelling it cancels the
        /// current request on this instance and, since it is not replaced here, any request sent
        /// afterwards.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;

        /// <summary>
        /// Milliseconds, read by CreateHttpClient each time a client is built, so a change applies
        /// from the next request on.
        /// </summary>
        public int UserTimeOut { get; set; }
        public string URL { get; set; }
        public string Method { get; set; }
        public string ContentType { get; set; }
        public string Cookie { get; set; }
        /// <summary>
        /// Name of the single cookie sent with Cookie; when it is empty, CreateHttpClient fills in
        /// ASessionID and keeps it on this property.
        /// </summary>
        public string CookieName { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Used as an application/json body only when Data is null; no public method here sets it,
        /// so callers assign it directly.
        /// </summary>
        public string JSONValues { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public List<MultipartFormData> MultipartData { get; set; }
        public bool IsByteDataResponse { get { return isByteDataResponse; } }
        public CancellationTokenSource CancellationTokenSource { get { return cancelTokenSource; } }

        public ANetworkService()
        {
            this.cancelTokenSource = new CancellationTokenSource();
            this.UserTimeOut = TIMEOUT;
        }

        #region Async methods
        /// <summary>
        /// Records the request settings on the instance and awaits ExecuteAsync; the Task completes
        /// with a NetworkResponse even when the request fails.
        /// </summary>
        public async Task<NetworkResponse> GetAsync(string url, string cookie, string contentType, bool isBinaryResponse = false)
        {
            this.isByteDataResponse = isBinaryResponse;
            this.Method = "GET";
            this.URL = url;
            this.Cookie = cookie;
            this.ContentType = contentType;
            return await ExecuteAsync();
        }

        /// <summary>
        /// Same as GetAsync but with POST and paramData as the body; a null paramData lets the body
        /// fall through to JSONValues or MultipartData.
        /// </summary>
        public async Task<NetworkResponse> PostAsync(string url, string cookie, string contentType, string paramData = null, bool isBinaryResponse = false)
        {
            this.isByteDataResponse = isBinaryResponse;
            this.Method = "POST";
            this.URL = url;
            this.Cookie = cookie;
            this.ContentType = contentType;
            this.Data = paramData;
            return await ExecuteAsync();
        }

        /// <summary>
        /// Forces the multipart/form-data content type and copies the extra headers; a null or
        /// empty multipartData list leaves the MultipartData property as it was.
        /// </summary>
        public async Task<NetworkResponse> PostMultipartAsync(string url, string cookie, Dictionary<string, string> headers, List<MultipartFormData> multipartData, bool isBinaryResponse = false)
        {
            this.isByteDataResponse = isBinaryResponse;
            this.Method = "POST";
            this.URL = url;
            this.Cookie = cookie;
            this.ContentType = "multipart/form-data";
            this.Headers = headers;
            if (multipartData != null && multipartData.Count > 0)
            {
                this.MultipartData = multipartData;
            }
            return await ExecuteAsync();
        }
        #endregion

        #region Non Async methods
        /// <summary>
        /// Blocking counterpart of GetAsync: the calling thread waits in Execute until the response
        /// body has been read.
        /// </summary>
        public NetworkResponse Get(string url, string cookie, string contentType, bool isBinaryResponse = false)
        {
            this.isByteDataResponse = isBinaryResponse;
            this.Method = "GET";
            this.URL = url;
            this.Cookie = cookie;
            this.ContentType = contentType;
            return Execute();
        }

        public NetworkResponse Post(string url, string cookie, string contentType, string paramData = null, bool isBinaryResponse = false)
        {
            this.isByteDataResponse = isBinaryResponse;
            this.Method = "POST";
            this.URL = url;
            this.Cookie = cookie;
            this.ContentType = contentType;
            this.Data = paramData;
            return Execute();
        }

        public NetworkResponse PostMultipart(string url, string cookie, Dictionary<string, string> headers, List<MultipartFormData> multipartData, bool isBinaryResponse = false)
        {
            this.isByteDataResponse = isBinaryResponse;
            this.Method = "POST";
            this.URL = url;
            this.Cookie = cookie;
            this.ContentType = "multipart/form-data";
            this.Headers = headers;
            if (multipartData != null && multipartData.Count > 0)
            {
                this.MultipartData = multipartData;
            }
            return Execute();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Builds a new handler and client per request, using the system proxy and the default
        /// credentials of the current Windows user, and lets the handler decompress gzip and
        /// deflate responses.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                //Set the proxmy to system proxy
                UseProxy = true,
                Proxy = WebRequest.DefaultWebProxy,

                Credentials = CredentialCache.DefaultCredentials,

                //Enable to automatic decompress default.
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            // A cookie is attached only when Cookie is non-empty and is scoped to the request URL;
            // new Uri throws for a relative or malformed URL, and Execute turns that into an error
            // response.
            if (!string.IsNullOrEmpty(this.Cookie))
            {
                var cookieContainer = new CookieContainer();
                if (string.IsNullOrEmpty(CookieName))
                {
                    CookieName = "ASessionID";
                }
                cookieContainer.Add(new Uri(this.URL), new Cookie(CookieName, this.Cookie));
                handler.CookieContainer = cookieContainer;
            }
            HttpClient client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(this.UserTimeOut)
            };
			return client;
        }

        /// <summary>
        /// Turns the stored properties into a request: Headers entries become request headers, and
        /// at most one body is chosen, with Data first, then JSONValues, then MultipartData.
        /// </summary>
        private HttpRequestMessage CreateHttpRequestMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(this.Method), this.URL);
            if (this.Headers != null && this.Headers.Count > 0)
            {
                foreach (var item in this.Headers)
                {
                    // These are request headers; Headers.Add rejects content headers such as
                    // Content-Type, and the resulting exception ends up as an error response in
                    // Execute.
                    message.Headers.Add(item.Key, item.Value);
                }
            }
            if (this.Data != null)
            {
                if (string.IsNullOrEmpty(this.ContentType))
                {
                    message.Content = new StringContent(this.Data, Encoding.UTF8);
                }
                else
                {
                    message.Content = new StringContent(this.Data, Encoding.UTF8, this.ContentType);
                }
            }
            else if (!string.IsNullOrEmpty(this.JSONValues))
            {
                message.Content = new StringContent(this.JSONValues, Encoding.UTF8, "application/json");
            }
            else if (this.MultipartData?.Count > 0)
            {
                // The boundary is a fixed prefix plus the current tick count in lower-case hex;
                // for example, a tick count of 255 gives ----SeldedexBoundaryff.
                var boundary = "----SeldedexBoundary" + DateTime.Now.Ticks.ToString("x");
                var multipartContent = new MultipartFormDataContent(boundary);
                // The header is replaced so it carries the boundary unquoted, instead of the
                // quoted form that MultipartFormDataContent writes by itself.
                multipartContent.Headers.Remove("Content-Type");
                multipartContent.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
                foreach (MultipartFormData item in this.MultipartData)
                {
                    ByteArrayContent fileContent = null;
                    switch (item.Type)
                    {
                        // File parts read the whole file at FieldValue into memory and send its
                        // name part as the file name; a missing file throws and fails the whole
                        // request.
                        case MultipartFormData.EType.File:
                            fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(item.FieldValue));
                            fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                            {
                                Name = item.FieldName,
                                FileName = System.IO.Path.GetFileName(item.FieldValue)
                            };
                            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(item.FieldName);
                            break;

                        // Byte parts send FieldBytes as they are, still taking the file name from
                        // FieldValue.
                        case MultipartFormData.EType.Bytes:
                            fileContent = new ByteArrayContent(item.FieldBytes);
                            fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                            {
                                Name = item.FieldName,
                                FileName = System.IO.Path.GetFileName(item.FieldValue)
                            };
                            break;

                        case MultipartFormData.EType.String:
                            fileContent = new StringContent(item.FieldValue);
                            fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                            {
                                Name = item.FieldName
                            };
                            break;
                    }
                    // A Type that matches none of the cases leaves the part null, and it is
                    // skipped.
                    if (fileContent != null)
                    {
                        multipartContent.Add(fileContent);
                    }
                }
                message.Content = multipartContent;
            }
            return message;
        }

        /// <summary>
        /// Sends the request built from the current properties and waits for it synchronously; on
        /// any exception only Content is filled, with the prefix Error: and the message, and the
        /// status fields stay unset.
        /// </summary>
        private NetworkResponse Execute()
        {
            var response = new NetworkResponse();
            try
            {
                var message = CreateHttpRequestMessage();
                var client = CreateHttpClient();
                var sendMessage = client.SendAsync(message, this.CancellationTokenSource.Token).GetAwaiter().GetResult();
                response.StatusCode = (int)sendMessage.StatusCode;
                response.StatusDescription = sendMessage.ReasonPhrase;
                response.ContentType = sendMessage.Content.Headers.ContentType?.ToString();
                if (this.IsByteDataResponse)
                {
                    response.ByteData = sendMessage.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
                else
                {
                    var content = sendMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // When the response still declares gzip encoding, the text is re-encoded as
                    // UTF-8 and run through a GZip decompressor before being stored; otherwise it
                    // is stored as read.
                    if (sendMessage.Content.Headers.ContentEncoding.Contains("gzip"))
                    {
                        using (var stream = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content)), System.IO.Compression.CompressionMode.Decompress))
                        {
                            using (var reader = new System.IO.StreamReader(stream))
                            {
                                response.Content = reader.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        response.Content = content;
                    }
                }
            }
            catch (Exception error)
            {
                response.Content = "Error: " + error.Message;
            }
            return response;
        }

        /// <summary>
        /// Asynchronous twin of Execute with the same steps and error handling, awaiting the send
        /// and the body read instead of blocking.
        /// </summary>
        private async Task<NetworkResponse> ExecuteAsync()
        {
            var result = new NetworkResponse();
            try
            {
                var message = CreateHttpRequestMessage();
                var client = CreateHttpClient();
                var response = await client.SendAsync(message, this.CancellationTokenSource.Token);
                result.StatusCode = (int)response.StatusCode;
                result.StatusDescription = response.ReasonPhrase;
                result.ContentType = response.Content.Headers.ContentType?.ToString();
                if (this.IsByteDataResponse)
                {
                    result.ByteData = await response.Content.ReadAsByteArrayAsync();
                }
                else
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                    {
                        using (var stream = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content)), System.IO.Compression.CompressionMode.Decompress))
                        {
                            using (var reader = new System.IO.StreamReader(stream))
                            {
                                result.Content = reader.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        result.Content = content;
                    }
                }
            }
            catch (Exception error)
            {
                result.Content = "Error: " + error.Message;
            }
            return result;
        }
        #endregion Private methods
    }
}
