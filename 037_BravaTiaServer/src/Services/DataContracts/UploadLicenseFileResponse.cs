/*
 * Returns a TaskID as the result of uploading a license file.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class UploadLicenseFileResponse : BaseResponse
    {
        #region Properties

        public int TaskID { get; set; }

        #endregion
    }
}
