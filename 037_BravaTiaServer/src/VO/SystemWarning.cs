namespace BravaTia.Server.VO
{
    /// <summary>
    /// One system-wide warning line of the warnings list.
    /// </summary>
    public class SystemWarning
    {
        public SystemWarning()
        {
        }

        public SystemWarning(string warningText)
        {
            WarningText = warningText;
        }

        public string WarningText { get; set; }
    }
}
