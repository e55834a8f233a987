/*
 * Request context for SendEmailValidationData; InstallationPlan is sent as configurationName. The
 * one-argument constructor implicitly runs the base parameterless one, so identity comes from the
 * local machine.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;


namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class EmailValidationRequestDataContext : BaseRequestDataContext
    {
        public EmailValidationRequestDataContext(string installationPlan)
        {
            InstallationPlan = installationPlan;
        }

        public EmailValidationRequestDataContext(ServerInfo serverInfo, string installationPlan) : base(serverInfo)
        {
            InstallationPlan = installationPlan;
        }

        public string InstallationPlan { get; }
    }
}
