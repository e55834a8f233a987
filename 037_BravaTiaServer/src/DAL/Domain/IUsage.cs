/*
 * One license usage record: user, workstation, license count, creation source and start and end
 * times, with char flags for an estimated end time and for feature accuracy.
 */
using BravaTia.Server.Enums;
using System;
namespace BravaTia.Server.DAL.Domain
{
	public interface IUsage
	{
		HistoricSessionCreationSource CreationSource { get; }
		DateTime? EndTime { get; set; }
		DateTime? EndTimeCandidate { get; set; }
		char EndTimeEstimated { get; set; }
		DateTime? EndTimeExecutionDateUTC { get; }
		char FeatureIsAccurate { get; set; }
		int? ID { get; set; }
		int NumOfLicenses { get; }
		DateTime OutputExecutionTimeUtc { get; set; }
		DateTime StartTime { get; set; }
		string UserName { get; }
		string Workstation { get; }
	}
}
