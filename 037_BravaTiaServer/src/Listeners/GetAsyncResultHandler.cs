/*
 * Answers a request for the result of an asynchronous job, identified by a token. The token is
 * read from the SRV_UDM_GET_PROCESS_ACK message of the request document. A missing or empty token
 * gives an error reply, logged as a warning only when a logger was given.
 */
using log4net;
using BravaTia.Server.Logic;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.XML;
using System;

namespace BravaTia.Server.Listeners
{
    sealed class GetAsyncResultHandler: IRequestHandler<XmlUlmContext> {
        public GetAsyncResultHandler(AgentListenerRequestContext context, AgentsListenerAsyncHandler asyncHandler,
            ILog logger = null) {
            if (context == null) {
                throw new ArgumentNullException(nameof(context));
            }
            if (asyncHandler == null) {
                throw new ArgumentNullException(nameof(asyncHandler));
            }
            Context = context;
            AsyncHandler = asyncHandler;
            Logger = logger;
        }

        private AgentListenerRequestContext Context { get; }

        private AgentsListenerAsyncHandler AsyncHandler { get; }

        private ILog Logger { get; }

        public XmlUlmContext HandleRequest() {
            var reqContext = XmlUlmContext.Create(Context.Analyzer.XmlDoc);
            var token =
                ((XmlUlmContext.XmlItem)reqContext.Ulm.GetMessage(MessageTypes.SRV_UDM_GET_PROCESS_ACK))
                    .GetInnerValueOrDefault(null);

            if (String.IsNullOrEmpty(token)) {
                var errorMsg = $"Bad {MessageTypes.SRV_UDM_GET_PROCESS_ACK} request. Token is not defined.";
                Logger?.Warn(errorMsg);
                return XMLBuilder.BuildErrorMessageContext(errorMsg);
            }

            var processState = AsyncHandler.TryTakeResult(token, out var result);
            // A successful lookup returns the stored result as the reply itself; any other state
            // becomes a SRV_UDM_PROCESS_STATE_RESPONSE with two params, so token t1 in a state
            // named X gives token=t1 and state=X.
            if (processState == Enums.RequestProcessingState.Success) {
                return result;
            }

            var stateContext = XmlUlmContext.Create();
            var stateMsg = stateContext.Ulm.AddMessage(MessageTypes.SRV_UDM_PROCESS_STATE_RESPONSE);
            stateMsg.AddParam("token", token);
            stateMsg.AddParam("state", processState.ToString());

            return stateContext;
        }

        #region IDisposable


        /// <summary>
        /// Nothing is owned here to release; the request context and async handler stay with
        /// whoever passed them in.
        /// </summary>
        void IDisposable.Dispose() {
        }

        #endregion
    }
}
