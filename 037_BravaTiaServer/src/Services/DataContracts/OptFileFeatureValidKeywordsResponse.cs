using System.Collections.Generic;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	/// <summary>
	/// Holds keyword - string pairs for valid key words and their validity strings
	/// </summary>
	public class OptFileFeatureValidKeywordsResponse : BaseResponse
	{
		/// <summary>
		/// Each keyword maps to the set of values valid for it.
		/// </summary>
		public Dictionary<string, HashSet<string>> Keywords { get; set; }

		public bool IsCustomValuesEnabled { get; set; }
	}
}
