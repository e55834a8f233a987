/*
 * Settings for one unmanaged process feature. They cover the process name and description, idle
 * tracking and inactivity values, CPU, user and IO rates, and the feature name and quantity. They
 * also hold idle-session release settings and a procedure ID and name. Several switches are chars
 * rather than bools, and only some members are virtual.
 */
using BravaTia.Shared.Enums;


namespace BravaTia.Server.Services.DataContracts
{
	public class UnmanagedProcessFeature 
	{
		public virtual int ID { get; set; }
		public virtual string ProcName { get; set; }
		public virtual string ProcDesc { get; set; }
		public virtual char TrackIdleTimes { get; set; }
		public virtual int MinInacivityTimeInMinutes { get; set; }
		public virtual int CycleTimeInSeconds { get; set; }
		public virtual double CpuRate { get; set; }
		public virtual double UserRate { get; set; }
		public virtual double IoRate { get; set; }
		public virtual char ConsiderCPU { get; set; }
		public string FeatureName { get; set; }
		public int Quantity { get; set; }
		public virtual char Enabled { get; set; }
        public char ShutIdleSessions { get; set; }
        public int MinIdleTimeInMinutes { get; set; }
        public int ReleaseThreshold { get; set; }
        public LicenseReleaseMethod ReleaseMethod { get; set; }
		public int ProcedureID { get; set; }
		public string ProcedureName { get; set; }
    }
}
