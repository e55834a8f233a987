/*
 * Abstracts the HTTP calls: a GET with optional User-Agent and Accept-Language headers, and a
 * multipart file upload.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace OnlineLicenseGeneratorConsumer.RequestController
{
    public interface IRequestExecutor
    {
        WebResponse ExecuteGetRequest(Uri uri);

        WebResponse ExecuteGetRequest(Uri uri, string userAgent, string acceptLanguage);

        HttpResponseMessage ExecuteUploadFileRequest(Uri uri, FileInfo fileInfo);

    }
}
