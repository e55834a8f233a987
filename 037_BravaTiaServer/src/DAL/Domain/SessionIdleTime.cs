/*
 * Records one idle span of a used license: UTC start and end and the span in seconds. IsNew is
 * true only while ID is 0.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
	public class SessionIdleTime
	{
		public SessionIdleTime()
		{}

	    public virtual int ID { get; set; }
	    public virtual int UsedLicenseID { get; set; }
	    public virtual DateTime StartIdleUtc { get; set; }
	    public virtual DateTime EndIdleUtc { get; set; }
	    public virtual double DeltaInSeconds { get; set; }

	    public virtual bool IsNew()
	    {
	        return (ID == 0);
	    }
	}
}
