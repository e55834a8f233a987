namespace BravaTia.Server.Properties {
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The strings of Resources.resx; the logo is the embedded file Properties/BRAVATIA_LOGO.png.
    /// </summary>
    internal class Resources {

        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new ResourceManager("BravaTia.Server.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>The logo of the PDF reports, as PNG bytes.</summary>
        internal static byte[] BRAVATIA_LOGO {
            get {
                return global::BravaTia.Server.Utils.ServerTools.ExtractResource("BravaTia.Server.Properties.BRAVATIA_LOGO.png");
            }
        }

        /// <summary>"{0} request received"</summary>
        internal static string request_received_msg {
            get {
                return ResourceManager.GetString("request_received_msg", Culture);
            }
        }

        /// <summary>"{0} request received for {1}:{2}"</summary>
        internal static string request_received_msg_host_port {
            get {
                return ResourceManager.GetString("request_received_msg_host_port", Culture);
            }
        }
    }
}
