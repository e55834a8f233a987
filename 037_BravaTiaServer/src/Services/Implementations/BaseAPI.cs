/*
 * Runs service operations through one pipeline. It stamps the message type on the request and has
 * UIService.AnalyzeRequest check the customer, session and licensing. It then builds the handler's
 * argument array from the analyzer plus the requested server values, invokes the handler, and
 * turns any failure into a response carrying an Error. The two-type-argument PerformRequest does
 * the work. The dynamic overloads find the response type from the calling operation's return type
 * by reflection and reach it through PerformOperation. PerformRequestAsync follows the same steps
 * for handlers that return a Task.
 */
using log4net;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading.Tasks;

namespace BravaTia.Server.Services.Implementations
{
    public abstract class BaseAPI
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BaseAPI));

        /// <summary>
        /// No exception escapes: each failure leaves the fresh TResponse with Code 2. The delegate
        /// is called with DynamicInvoke, so its parameter count and types must match the array
        /// CreateParamsArray builds, or the call throws and ends in the same generic error.
        /// </summary>
        protected TResponse PerformRequest<TRequest, TResponse>(TRequest request, MessageTypes messageType, Delegate d, List<RequestProcessFuncParamType> processFuncParams = null) where TRequest : BaseRequest, new() where TResponse : BaseResponse, new()
        {
            TResponse response = new TResponse();
            // A null request is replaced by an empty one so the message type can still be stamped
            // and analysis can run.
            if (request == null)
            {
                request = new TRequest();
            }
            request.MessageType = messageType;

            try
            {
                var result = UIService.AnalyzeRequest(request, CurrentAuthenticationData());

                if (result.Response.Error == null)
                {
                    // request.BaseInfo.CustomerId matters only when DenyServersList is among the
                    // requested parameters.
                    var requestProcessParams = CreateParamsArray(processFuncParams, result, request.BaseInfo.CustomerId);
                    var settingResponse = d.DynamicInvoke(requestProcessParams);
                    // A result of another BaseResponse type passes only its Error on to the new
                    // TResponse; a null result fails the Error read and lands in the catch.
                    if (settingResponse is TResponse)
                    {
                        response = ((TResponse)settingResponse);
                        // RefreshACL is set by AnalyzeRequest when a security-settings update
                        // changes UseACL; RefreshUseAcl runs only after the handler returned the
                        // expected response type.
                        if (result.RefreshACL)
                        {
                            ServiceBase.RefreshUseAcl();
                        }
                    }
                    else
                    {
                        response.Error = ((BaseResponse)settingResponse).Error;
                    }
                }
                else
                {
                    // Analysis failures (unknown customer, invalid session, licensing, server
                    // error) are returned without running the handler.
                    response.Error = result.Response.Error;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to run PerformRequest", ex);
                response.Error = new Error() { Code = 2, Message = "Unexpected server error" };
            }

            return response;
        }

        /// <summary>
        /// The forms the service operations call: the handler as a lambda taking the analyzer and
        /// then one value per listed RequestProcessFuncParamType, in that order. The handlers
        /// return object, so the response type is the calling operation's return type, and the
        /// result is typed at the caller's return.
        /// </summary>
        protected dynamic PerformRequest<TRequest>(TRequest request, MessageTypes messageType, Func<SoapAnalyzer, object> d,
            [CallerMemberName] string operation = null) where TRequest : BaseRequest, new()
        {
            return PerformOperation(request, messageType, d, null, operation);
        }

        protected dynamic PerformRequest<TRequest>(TRequest request, MessageTypes messageType, Func<SoapAnalyzer, object> d,
            List<RequestProcessFuncParamType> processFuncParams, [CallerMemberName] string operation = null) where TRequest : BaseRequest, new()
        {
            return PerformOperation(request, messageType, d, processFuncParams, operation);
        }

        protected dynamic PerformRequest<TRequest>(TRequest request, MessageTypes messageType, Func<SoapAnalyzer, dynamic, object> d,
            RequestProcessFuncParamType p1, [CallerMemberName] string operation = null) where TRequest : BaseRequest, new()
        {
            return PerformOperation(request, messageType, d, new List<RequestProcessFuncParamType> { p1 }, operation);
        }

        protected dynamic PerformRequest<TRequest>(TRequest request, MessageTypes messageType, Func<SoapAnalyzer, dynamic, dynamic, object> d,
            RequestProcessFuncParamType p1, RequestProcessFuncParamType p2, [CallerMemberName] string operation = null) where TRequest : BaseRequest, new()
        {
            return PerformOperation(request, messageType, d, new List<RequestProcessFuncParamType> { p1, p2 }, operation);
        }

        protected dynamic PerformRequest<TRequest>(TRequest request, MessageTypes messageType, Func<SoapAnalyzer, dynamic, dynamic, dynamic, object> d,
            RequestProcessFuncParamType p1, RequestProcessFuncParamType p2, RequestProcessFuncParamType p3,
            [CallerMemberName] string operation = null) where TRequest : BaseRequest, new()
        {
            return PerformOperation(request, messageType, d, new List<RequestProcessFuncParamType> { p1, p2, p3 }, operation);
        }

        protected dynamic PerformRequest<TRequest>(TRequest request, MessageTypes messageType, Func<SoapAnalyzer, dynamic, dynamic, dynamic, dynamic, object> d,
            RequestProcessFuncParamType p1, RequestProcessFuncParamType p2, RequestProcessFuncParamType p3, RequestProcessFuncParamType p4,
            [CallerMemberName] string operation = null) where TRequest : BaseRequest, new()
        {
            return PerformOperation(request, messageType, d, new List<RequestProcessFuncParamType> { p1, p2, p3, p4 }, operation);
        }

        /// <summary>
        /// Resolved once at type initialization: Single needs exactly one non-public instance
        /// method named PerformRequest with two generic arguments, or the type initializer throws.
        /// PerformRequestAsync has a different name and does not compete.
        /// </summary>
        private static readonly MethodInfo _performRequestDefinition = typeof(BaseAPI)
            .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(m => m.Name == nameof(PerformRequest) && m.GetGenericArguments().Length == 2);

        /// <summary>
        /// Runs PerformRequest&lt;TRequest, TResponse&gt; with TResponse the return type of the
        /// operation (of a Task's result for async ones); BaseResponse when it is not a response.
        /// </summary>
        private object PerformOperation<TRequest>(TRequest request, MessageTypes messageType, Delegate d,
            List<RequestProcessFuncParamType> processFuncParams, string operation) where TRequest : BaseRequest, new()
        {
            var responseType = ResponseTypeOf(operation);
            try
            {
                // ResponseTypeOf returns only BaseResponse or a non-abstract subclass with a
                // public parameterless constructor, so the BaseResponse and new() constraints of
                // the definition are met.
                return _performRequestDefinition.MakeGenericMethod(typeof(TRequest), responseType)
                    .Invoke(this, new object[] { request, messageType, d, processFuncParams });
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps anything the invoked method throws in
                // TargetInvocationException; the inner exception is logged, and a response of the
                // operation's own type carries the same Code 2 error.
                _logger.Error("Failed to run PerformRequest", ex.InnerException ?? ex);
                var response = (BaseResponse)Activator.CreateInstance(responseType);
                response.Error = new Error() { Code = 2, Message = "Unexpected server error" };
                return response;
            }
        }

        private Type ResponseTypeOf(string operation)
        {
            // operation comes from CallerMemberName, so it names the public service method that
            // called PerformRequest; the lookup uses the runtime type and takes the first method
            // with that name.
            var method = operation == null ? null : GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(m => m.Name == operation);
            var type = method?.ReturnType;
            // Example: an operation declared as Task<SomeResponse> yields SomeResponse.
            if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                type = type.GetGenericArguments()[0];
            }
            // An operation returning void or string, or a null operation name, falls back to
            // BaseResponse.
            return type != null && typeof(BaseResponse).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null
                ? type
                : typeof(BaseResponse);
        }

        /// <summary>
        /// Same steps as PerformRequest, except the handler receives the argument array as one
        /// object[] and is awaited. Its result is already TResponse, so the is-check fails only for
        /// null, whose Error read throws into the catch.
        /// </summary>
        protected async Task<TResponse> PerformRequestAsync<TRequest, TResponse>(TRequest request, MessageTypes messageType, Func<object[], Task<TResponse>> d, List<RequestProcessFuncParamType> processFuncParams = null) where TRequest : BaseRequest, new() where TResponse : BaseResponse, new()
        {
            TResponse response = new TResponse();
            if (request == null)
            {
                request = new TRequest();
            }
            request.MessageType = messageType;

            try
            {
                var result = UIService.AnalyzeRequest(request, CurrentAuthenticationData());

                if (result.Response.Error == null)
                {
                    var requestProcessParams = CreateParamsArray(processFuncParams, result, request.BaseInfo.CustomerId);
                    // Awaiting inside the try turns exceptions from the handler's Task into the
                    // Code 2 error as well.
                    var settingResponse = await d.Invoke(requestProcessParams);
                    if (settingResponse is TResponse)
                    {
                        response = settingResponse;
                    }
                    else
                    {
                        response.Error = settingResponse.Error;
                    }
                }
                else
                {
                    response.Error = result.Response.Error;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to run PerformRequest", ex);
                response.Error = new Error() { Code = 2, Message = "Unexpected server error" };
            }

            return response;
        }

        /// <summary>
        /// Pairs the caller's Windows identity, null without a WCF security context, with the
        /// trusted-authentication flag for SoapAnalyzer.
        /// </summary>
        private AuthenticationDto CurrentAuthenticationData()
        {
            var window = ServiceSecurityContext.Current != null ? ServiceSecurityContext.Current.WindowsIdentity : null;
            var ad = IsClientSupportTrustedAuthentication();
            return new AuthenticationDto(window, ad);
        }

        private bool IsClientSupportTrustedAuthentication()
        {
            // True only inside a web operation whose x-trusted-authentication-support header
            // parses as true. Boolean.TryParse ignores case, so True and true both count; a
            // missing header or a value such as 1 gives false.
            return WebOperationContext.Current != null && Boolean.TryParse(WebOperationContext.Current.IncomingRequest.Headers["x-trusted-authentication-support"], out var res) && res;
        }

        /// <summary>
        /// Builds the handler's positional arguments: the analyzer first, then one value per listed
        /// type in list order, so the list must follow the lambda's parameter order. Example:
        /// [UseACL, LoginSession] yields [analyzer, UseACL, loginSession]. Duplicates add a value
        /// twice, a null list yields [analyzer], and a null result yields an empty array.
        /// </summary>
        private object[] CreateParamsArray(List<RequestProcessFuncParamType> processFuncParams, SoapAnalyzerResponse result, string custName)
        {
            List<object> paramsList = new List<object>();
            if (result != null)
            {
                paramsList.Add(result.Analyzer);

                if (processFuncParams != null)
                {
                    foreach (var item in processFuncParams)
                    {
                        // An enum value without a case here adds nothing and shifts every later
                        // argument one position left.
                        switch (item)
                        {
                            case RequestProcessFuncParamType.UseACL:
                                paramsList.Add(ServiceBase.UseACL);
                                break;
                            case RequestProcessFuncParamType.IsLightVersion:
                                paramsList.Add(ServiceBase.IsLightVersion);
                                break;
                            case RequestProcessFuncParamType.IsLiveMonitoringVersion:
                                paramsList.Add(ServiceBase.IsLiveMonitoringVersion);
                                break;
                            case RequestProcessFuncParamType.Response:
                                paramsList.Add(result.Response);
                                break;
                            case RequestProcessFuncParamType.ClientIPAddress:
                                paramsList.Add(result.ClientIPAddress);
                                break;
                            case RequestProcessFuncParamType.LoginSession:
                                paramsList.Add(result.LoginSession);
                                break;
                            case RequestProcessFuncParamType.DenyServersList:
                                // custName is the request's customer id and is used only for the
                                // deny list.
                                paramsList.Add(Utils.ServerTools.GetDenyServersList(result.LoginSession, ServiceBase.UseACL, custName));
                                break;
                        }
                    }
                }
            }

            return paramsList.ToArray();
        }
    }
}
