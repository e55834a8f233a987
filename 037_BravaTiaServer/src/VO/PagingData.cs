/*
 * Describes one page request: the first record, the record count, sort and search columns, search
 * text and direction.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
	[DataContract]
	public class PagingData
	{
		public const string DirectionDesc = "desc";
		public const string DirectionAsc = "asc";

		[DataMember]
		public int StartRecord { get; set; }

		[DataMember]
		public int NumOfRecord { get; set; }

		[DataMember]
		public List<string> Sort { get; set; }

		[DataMember]
		public string Search { get; set; }

		[DataMember]
		public List<string> SearchColumns { get; set; }

		[DataMember]
		public string Direction { get; set; }

		[DataMember]
		public bool ExcludeTotalCount { get; set; }

		public bool SortByAscending => !this.SortByDescending;
		/// <summary>
		/// Case-insensitive match on "desc"; a null Direction or any other text means ascending.
		/// </summary>
		public bool SortByDescending => string.Compare(this.Direction, DirectionDesc, true) == 0;
		/// <summary>
		/// Zero counts as valid, so StartRecord 0 with NumOfRecord 0 still reports paging.
		/// </summary>
		public bool HasPaging => this.StartRecord >= 0 && this.NumOfRecord >= 0;
	}
}
