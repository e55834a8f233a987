/*
 * Sends one part of a users file: its FileBinary string, the file's FileId, and this part's number
 * out of TotalFileParts.
 */
using BravaTia.Shared.VO;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.Services.DataContracts
{
	public class ImportUsersRequest : BaseRequest
	{
		public string FileBinary { get; set; }
        public string FileId { get; set; }
        public int FilePartNumber { get; set; }
        public int TotalFileParts { get; set; }
    }
}
