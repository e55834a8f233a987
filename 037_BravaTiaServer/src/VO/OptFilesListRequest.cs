namespace BravaTia.Server.VO
{
    /// <summary>
    /// The REQ_FULL_OPTFILES_LIST request: whether disabled option files are listed too.
    /// </summary>
    public class OptFilesListRequest
    {
        public bool BShowDisabled { get; set; }
    }
}
