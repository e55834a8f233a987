/*
 * Answers a request with a reply holding one SRV_UDM_ADD_PROCESS_ACK message whose inner text is
 * the token given at construction. A null token is rejected there, an empty one is not, and
 * Dispose has nothing to release.
 */
using BravaTia.Shared.Enums;
using BravaTia.Shared.XML;
using System;

namespace BravaTia.Server.Listeners {
    sealed class AsyncTokenHandler: IRequestHandler<XmlUlmContext> {
        public AsyncTokenHandler(String token) {
            if (token == null) {
                throw new ArgumentNullException(nameof(token));
            }

            Token = token;
        }

        private String Token { get; }

        public XmlUlmContext HandleRequest() {
            var context = XmlUlmContext.Create();
            var tokenMsg = context.Ulm.AddMessage(MessageTypes.SRV_UDM_ADD_PROCESS_ACK);
            tokenMsg.Element.InnerText = Token;

            return context;
        }

        #region IDisposable

        void IDisposable.Dispose() {
        }

        #endregion
    }
}
