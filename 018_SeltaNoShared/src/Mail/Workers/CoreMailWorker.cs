/*
 * Sends mail by POSTing the JSON from CoreServiceRequestBuilder to the configured core mail
 * service, with the auth token in the query string. SendMail blocks on SendMailAsync.
 * SendMailAsync clears the previous outcome and calls SendMailWithOperationResultAsync. That
 * method maps the HTTP status to an OperationResult and raises the base class success or error
 * event. A correlation id from the current async flow goes out in a request header.
 */
using System;
using System.Diagnostics;
using SeltaNo.Shared.Mail.Enums;
using SeltaNo.Shared.Mail.Models;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SeltaNo.Shared.AppConfig;

namespace SeltaNo.Shared.Mail.Workers
{
    public class CoreMailWorker : MailWorker
    {
        /// <summary>
        /// AsyncLocal holds one value per async flow, so concurrent sends on different flows do not
        /// see each other's id.
        /// </summary>
        private static readonly AsyncLocal<string> LogContextId = new AsyncLocal<string>();
        /// <summary>
        /// Guards the check-then-set in GetContextId.
        /// </summary>
        private static readonly object Locker = new object();

        public CoreMailWorker(IAppConfigMail appConfig = null) : base(appConfig)
        {
        }

        public override void SendMail(MailParameters parameters)
        {
            // Wait blocks the calling thread, and any failure reaches the caller wrapped in an
            // AggregateException.
            SendMailAsync(parameters).Wait();
        }

        public override async Task SendMailAsync(MailParameters parameters)
        {
            // Clears the last outcome so that LastSentFailed and LastSentSuccessful describe only
            // this send; the returned OperationResult is discarded.
            ResetLastSent();
            // A thrown exception, such as a missing To or a network failure, propagates without
            // ErrorAction, so the last-sent state stays unset rather than failed.
            await SendMailWithOperationResultAsync(parameters).ConfigureAwait(false);
        }

        public async Task<OperationResult> SendMailWithOperationResultAsync(MailParameters parameters)
        {
            // The token travels in the query string; the debug log below prints the URL without
            // it.
            var coreMailServiceUrl = $"{MailAppConfig.MailServerUrl}/email/send?token={MailAppConfig.CoreServerAuthToken}";
            // Overwrites the caller's From in place, so the caller's object keeps the chosen
            // sender afterward.
            parameters.From = GetFromAddress(parameters);
            var requestBuilder = new CoreServiceRequestBuilder(parameters, Logger);
            var requestBody = requestBuilder.GetRequestJsonString();
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"Sending request with body: {requestBody} to url: {MailAppConfig.MailServerUrl}/email/send");
            }

            using (var httpClient = new System.Net.Http.HttpClient())
            {
                var messageRequest = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, coreMailServiceUrl)
                {
                    Content = new System.Net.Http.StringContent(requestBody, Encoding.UTF8, "application/json")
                };
                messageRequest.Headers.Add("X-BRAVATIA-LOG", GetContextId());

                var stopwatch = Stopwatch.StartNew();
                var response = await httpClient.SendAsync(messageRequest).ConfigureAwait(false);
                stopwatch.Stop();

                // The body is read before the status is checked so that it can be logged and
                // searched for an error message.
                var responseRawBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug($"response finished with http code:{response.StatusCode} body: {responseRawBody} elapsed time:{stopwatch.Elapsed}");
                }

                // Only 200 counts as success; other 2xx codes such as 201 or 204 fall into the
                // error branch as ValidationError.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    SuccessAction();
                    return OperationResult.Success();
                }
                else
                {
                    // For example, 503 gives ServerError, 401 gives AuthorizationError, and 400 or
                    // 404 stay ValidationError.
                    var operationType = OperationResultType.ValidationError;
                    if (response.StatusCode >= System.Net.HttpStatusCode.InternalServerError)
                    {
                        operationType = OperationResultType.ServerError;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        operationType = OperationResultType.AuthorizationError;
                    }
                    // Expects a JSON body with a top-level message field. A non-JSON body, or one
                    // without that field, gives an empty string instead of throwing.
                    var message = SafeExecute(() =>
                    {
                        dynamic result = JsonConvert.DeserializeObject<object>(responseRawBody);
                        return result?.message.ToString();
                    });
                    ErrorAction("Error sending mail. " + message);
                    return OperationResult.Fail(operationType, message);
                }
            }
        }

        /// <summary>
        /// Returns the id already set in this async flow, or creates a 32-character hex id ("N"
        /// format) and stores it.
        /// </summary>
        private static string GetContextId()
        {
            if (!string.IsNullOrWhiteSpace(LogContextId.Value))
            {
                return LogContextId.Value;
            }
            lock (Locker)
            {
                // Checked again under the lock so that two callers racing past the first check
                // create only one id.
                if (string.IsNullOrWhiteSpace(LogContextId.Value))
                {
                    LogContextId.Value = Guid.NewGuid().ToString("N");
                }
            }
            return LogContextId.Value;
        }

        /// <summary>
        /// Any exception from the delegate is swallowed, and an empty string is returned.
        /// </summary>
        private static string SafeExecute(Func<string> getErrorMessage)
        {
            try
            {
                return getErrorMessage();
            }
            catch (Exception)
            {
                // ignored
            }
            return string.Empty;
        }
    }
}
