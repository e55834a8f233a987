/*
 * Immutable pair of a validation code and an installation plan string, kept exactly as the
 * constructor receives them.
 */
namespace OnlineLicenseGeneratorConsumer.DataParameters
{
    public class ValidationInfo
    {
        public ValidationInfo(string validationCode, string installationPlan)
        {
            ValidationCode = validationCode;
            InstallationPlan = installationPlan;
        }

        public string ValidationCode { get; }

        public string InstallationPlan { get; }
    }
}
