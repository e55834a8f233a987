/*
 * Defines the analytics categories and actions and an immutable record of one analytics event,
 * with optional browser headers; the three constructors chain, so every field is set through the
 * first one.
 */
namespace OnlineLicenseGeneratorConsumer.DataParameters
{
    /// <summary>
    /// Members take the underlying values 0 to 5 in declaration order, so inserting or reordering
    /// them changes those numbers.
    /// </summary>
    public enum CategoryTypeEnum
    {
        Installer,
        Server,
        Free,
        GA_Pixel,
        InstallerAppBootstrapperRegistration,
        Server_Events
    }

    /// <summary>
    /// Analytics action, sent as its name.
    /// </summary>
    public enum ActionTypeEnum
    {
        Click
    }

    public class GoogleAnalyticsInfo
    {
        /// <summary>
        /// Leaves UserAgent and AcceptLanguage null; only the six-argument overloads below set
        /// them.
        /// </summary>
        public GoogleAnalyticsInfo(CategoryTypeEnum category, bool gaPixel, string action, string label)
        {
            Category = category;
            GaPixel = gaPixel;
            Action = action;
            Label = label;
        }

        public GoogleAnalyticsInfo(CategoryTypeEnum category, bool gaPixel, string action, string label, string userAgent, string acceptLanguage):this(category, gaPixel, action, label)
        {
            UserAgent = userAgent;
            AcceptLanguage = acceptLanguage;
        }

        /// <summary>
        /// The server's form: label before a typed action.
        /// </summary>
        public GoogleAnalyticsInfo(CategoryTypeEnum category, bool gaPixel, string label, ActionTypeEnum action, string userAgent, string acceptLanguage) : this(category, gaPixel, action.ToString(), label, userAgent, acceptLanguage)
        {
        }

        public CategoryTypeEnum Category { get; }

        public bool GaPixel { get; }

        public string Action { get; }

        public string Label { get; }

        public string UserAgent { get; }

        public string AcceptLanguage { get; }
    }
}
