/*
 * Returns an import's Result, Message and Rows as strings, plus a FileId matching the one that
 * ImportUsersRequest carries.
 */
using System.Runtime.Serialization;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class ImportUsersResponse : BaseResponse
	{
		[DataMember]
		public string Result { get; set; }

        [DataMember]
        public string FileId { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Rows { get; set; }
    }
}
