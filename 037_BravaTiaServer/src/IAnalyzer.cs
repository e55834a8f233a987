/*
 * Exposes one incoming request's common parts: the message type, authentication, a settable
 * customer name, the request header and an export flag. Alongside these it offers one getter per
 * request kind, each returning that request's typed object. The kinds cover session refresh,
 * login, license info, currently consumed and package licenses, user usage, procurement, license
 * servers, feature statistics, denials, projects, user lists, and user and group details.
 */
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System.Collections.Generic;

namespace BravaTia.Server
{
    public interface IAnalyzer
    {
		MessageTypes TypeOfMessage { get; }

		AuthenticationDto Authentication { get; }

		string CustomerName { get; set; }

		RequestHeader ReqHeader { get; }

		bool IsExport { get; }

		VO.SessionRefresh GetSession(log4net.ILog logger);

		/// <summary>
		/// Returns the earlier login session ID that the request carries in its settings.
		/// </summary>
		string GetOldLoginSessionIDFormSettings();
		UserAuthenticationRequest GetUserAuthenticationRequest();

		VO.LicenseInfoRequest GetLicenseInfo2Request();

		VO.CurrentlyConsumedLicensesRequest GetCCLRequest();

		VO.PackageLicensesRequest GetPackageLicensesRequest();

		VO.UserUsageRequest GetUserUsageRequest();

		VO.LicensesProcurementRequest GetLicensesProcurementRequest();
       
		GetLicenseServersRequest GetLicenseServersRequest();
        
		List<VO.SelectedStatisticsRequest> GetFeatureUsageStatisticsRequestDetails();

		VO.DenialsRequest GetDenialsRequest();

		VO.DenialSeriesRequest GetDenialSeriesRequest();

		VO.DenialChartRequest GetDenialsChartRequest();

		VO.ProjectsListRequest GetProjectsListRequest();

		VO.UsersForPageRequest GetUsersForPage();

		VO.UserDetailsRequest GetUserDetailsRequest();
        
		VO.GroupDetailsRequest GetGroupDetailsRequest();
    }
}
