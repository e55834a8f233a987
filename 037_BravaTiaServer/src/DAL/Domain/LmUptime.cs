using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
	/// <summary>
	/// <c>LmUptime</c> entity
	/// </summary>
	public class LmUptime
	{
		#region Private Fields

		private int _iD;
		private DateTime _dateFrom;
		private DateTime? _dateTo;
		/// <summary>
		/// Nullable char flag. Its values are not set in this class.
		/// </summary>
		private char? _missingInfoClosure;
		private LMHost _lmHost;

		#endregion

		#region Public Properties

		/// <summary>
		/// Stored next to the period; nothing here ties it to DateTo.
		/// </summary>
		public virtual LicenseManagerStatus Status { get; set; }

		#region ID

		/// <summary>
		/// Gets or sets the <b>ID</b> column.
		/// </summary>
		public virtual int ID
		{
			get { return _iD; }
			set { _iD = value; }
		}

		#endregion

		#region DateFrom

		/// <summary>
		/// Gets or sets the <b>DateFrom</b> column.
		/// </summary>
		public virtual DateTime DateFrom
		{
			get { return _dateFrom; }
			set { _dateFrom = value; }
		}

		#endregion
		
		#region DateTo

		/// <summary>
		/// Gets or sets the <b>DateTo</b> column.
		/// </summary>
		public virtual DateTime? DateTo
		{
			get { return _dateTo; }
			set { _dateTo = value; }
		}

		#endregion

		#region MissingInfoClosure

		/// <summary>
		/// Gets or sets the <b>MissingInfoClosure</b> column.
		/// </summary>
		public virtual char? MissingInfoClosure
		{
			get { return _missingInfoClosure; }
			set { _missingInfoClosure = value; }
		}

		#endregion

		#region LmHost

		/// <summary>
		/// Gets or sets the <b>LmHost</b> column.
		/// </summary>
		public virtual LMHost LmHost
		{
			get { return _lmHost; }
			set { _lmHost = value; }
		}

		#endregion

		#endregion
	}
}
