namespace SeltaNo.DbCore.HqlLayer
{
	/// <summary>
	/// Functions a query can call; each summary gives its query spelling.
	/// </summary>
	public enum EHqlFunction
	{
		///<summary>
		/// Avg
		///</summary>
		Average,

		///<summary>
		/// Count
		///</summary>
		Count,

		///<summary>
		/// Max
		///</summary>
		Max,

		///<summary>
		/// Min
		///</summary>
		Min,

		///<summary>
		/// Sum
		///</summary>
		Sum,

		///<summary>
		/// Abs
		///</summary>
		Abs,

		///<summary>
		/// Sqrt
		///</summary>
		Sqrt,

		///<summary>
		/// Str
		///</summary>
		Str,

		///<summary>
		/// Lower
		///</summary>
		Lower,

		///<summary>
		/// Upper
		///</summary>
		Upper,

		///<summary>
		/// Length
		///</summary>
		Length,

		///<summary>
		/// Trim
		///</summary>
		Trim,

		///<summary>
		/// Substring
		///</summary>
		Substring,

		///<summary>
		/// Concat
		///</summary>
		Concat,

		///<summary>
		/// Coalesce
		///</summary>
		Coalesce,

		///<summary>
		/// NullIf
		///</summary>
		NullIf,

		///<summary>
		/// Year
		///</summary>
		Year,

		///<summary>
		/// Month
		///</summary>
		Month,

		///<summary>
		/// Day
		///</summary>
		Day,

		///<summary>
		/// Hour
		///</summary>
		Hour,

		///<summary>
		/// Minute
		///</summary>
		Minute,

		///<summary>
		/// Second
		///</summary>
		Second,

		///<summary>
		/// CurrentDate
		///</summary>
		CurrentDate,

		///<summary>
		/// CurrentTime
		///</summary>
		CurrentTime,

		///<summary>
		/// CurrentTimestamp
		///</summary>
		CurrentTimestamp,

		///<summary>
		/// Size or Size()
		///</summary>
		Size,

		///<summary>
		/// MinElement
		///</summary>
		MinElement,

		///<summary>
		/// MaxElement
		///</summary>
		MaxElement,

		///<summary>
		/// MinIndex
		///</summary>
		MinIndex,

		///<summary>
		/// MaxIndex
		///</summary>
		MaxIndex
	}
}
