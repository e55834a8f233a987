/*
 * Sends the HTTP requests: GETs through HttpWebRequest asking for JSON, and file uploads as
 * multipart form data through HttpClient; both hand the raw response back to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using log4net;

namespace OnlineLicenseGeneratorConsumer.RequestController
{
    public class RequestExecutor : IRequestExecutor
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RequestExecutor));

        public WebResponse ExecuteGetRequest(Uri uri)
        {
            // Empty strings make the other overload skip both optional headers.
            return ExecuteGetRequest(uri, string.Empty, string.Empty);
        }

        public WebResponse ExecuteGetRequest(Uri uri, string userAgent, string acceptLanguage)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.Method = "GET";
            httpWebRequest.Accept = "application/json";
            if (!string.IsNullOrEmpty(userAgent))
            {
                httpWebRequest.UserAgent = userAgent;
            }
            if (!string.IsNullOrEmpty(acceptLanguage))
            {
                httpWebRequest.Headers.Add(HttpRequestHeader.AcceptLanguage, acceptLanguage);
            }

            // The response is returned undisposed, so the caller must close it; for an error
            // status GetResponse throws WebException instead.
            return httpWebRequest.GetResponse();
        }

        public HttpResponseMessage ExecuteUploadFileRequest(Uri uri, FileInfo fileInfo)
        {
            // Not closed directly; it is disposed together with the multipart content that wraps
            // it.
            FileStream fileStream = File.OpenRead(fileInfo.FullName);

            using (var client = new HttpClient())
            {
                using (var content = new MultipartFormDataContent())
                {
                    string fileName = Path.GetFileName(fileInfo.FullName);
                    content.Add(CreateFileContent(fileStream, fileName));

                    // .Result blocks until the upload ends and wraps failures in
                    // AggregateException; PostAsync buffers the body by default, so the response
                    // stays readable after the client is disposed.
                    return client.PostAsync(uri, content).Result;
                }
            }
        }

        private static StreamContent CreateFileContent(Stream stream, string fileName)
        {
            var fileContent = new StreamContent(stream);
            // Two filename forms: FileNameStar is sent UTF-8 encoded as filename*, while FileName
            // gets URL-encoded text, e.g. my lic.lic becomes my+lic.lic.
            string encodedFileName = HttpUtility.UrlEncode(fileName, System.Text.Encoding.UTF8);
            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"file\"",
                FileNameStar = fileName,
                FileName = encodedFileName
            };

            return fileContent;
        }
    }
}
