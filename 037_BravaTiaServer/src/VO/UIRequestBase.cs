/*
 * Base for UI requests that keeps the header and a logger named after the concrete type.
 */
using log4net;

namespace BravaTia.Server.VO
{
    public abstract class UIRequestBase
    {
        protected ILog _logger = null;
        protected UIRequestHeader _header = null;

        public UIRequestBase(UIRequestHeader header)
        {
            // We add class name to the logger
            _logger = LogManager.GetLogger(GetType());
            _header = header;

            // Runs inside the base constructor, before any derived constructor body has assigned
            // its fields.
            InitBody();
        }

        public UIRequestHeader UIHeader
        {
            get { return _header; }
        }

        protected abstract void InitBody();
    }
}
