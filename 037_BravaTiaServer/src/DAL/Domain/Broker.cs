/*
 * Holds the latest known state of a broker host, with each property backed by a private field.
 * Init refreshes most of those fields from a BrokerKeepAliveMessage, and stamps
 * LatestStatusDatetime with the current UTC time rather than a time from the message. ID and State
 * are not touched by Init and keep whatever values they had.
 */
using System;
using BravaTia.Server.VO.BrokerMessages;

namespace BravaTia.Server.DAL.Domain
{
	public class Broker
	{
		private int _iD;
		private string _hostname;
	  	private string _ip;
		private DateTime _latestStatusDatetime;
		private DateTime? _localTime;
		private string _timeZone;
		private string _installationPath;
		private string _brokerVersion;
	  	private string _javaVersion;
		private string _state;

		#region ID

		public virtual int ID
		{
			get { return _iD; }
			set { _iD = value; }
		}

		#endregion

		#region Hostname

		public virtual string Hostname
		{
			get { return _hostname; }
			set { _hostname = value; }
		}

		#endregion
	  
		#region IP

		public virtual string Ip
		{
			get { return _ip; }
			set { _ip = value; }
		}

		#endregion

		#region LatestStatusDatetime

		public virtual DateTime LatestStatusDatetime
		{
			get { return _latestStatusDatetime; }
			set { _latestStatusDatetime = value; }
		}

		#endregion

		#region LocalTime

		/// <summary>
		/// Nullable, and Init copies it straight from the keep-alive message, so it can stay null
		/// when the message carries no local time.
		/// </summary>
		public virtual DateTime? LocalTime
		{
			get { return _localTime; }
			set { _localTime = value; }
		}

		#endregion

		#region TimeZone

		public virtual string TimeZone
		{
			get { return _timeZone; }
			set { _timeZone = value; }
		}

		#endregion

		#region InstallationPath

		public virtual string InstallationPath
		{
			get { return _installationPath; }
			set { _installationPath = value; }
		}

		#endregion

		#region BrokerVersion

		public virtual string BrokerVersion
		{
			get { return _brokerVersion; }
			set { _brokerVersion = value; }
		}

		#endregion

		#region JavaVersion

		public virtual string JavaVersion
		{
			get { return _javaVersion; }
			set { _javaVersion = value; }
		}

		#endregion

		#region State

		public virtual string State
		{
			get { return _state; }
			set { _state = value; }
		}

		#endregion

		/// <summary>
		/// Writes the backing fields directly, so any override of the virtual property setters is
		/// not invoked by this method.
		/// </summary>
		public virtual void Init(BrokerKeepAliveMessage brokerKeepAliveMessage)
		{
			_hostname = brokerKeepAliveMessage.SendingHost;
			_ip = brokerKeepAliveMessage.IP;
			_brokerVersion = brokerKeepAliveMessage.BrokerVersion;
			_installationPath = brokerKeepAliveMessage.BrokerInstallationPath;
			_javaVersion = brokerKeepAliveMessage.JavaVersion;
			// DateTime.Now.ToUniversalTime() gives the current UTC time on this server, so the
			// status time marks when the keep-alive was processed here, not when the broker sent
			// it.
			_latestStatusDatetime = DateTime.Now.ToUniversalTime();
			// Local time and time zone are copied exactly as the message reports them.
			_localTime = brokerKeepAliveMessage.LmServerMessageLocalTime;
			_timeZone = brokerKeepAliveMessage.LmTimeZone;
		}
	}
}
