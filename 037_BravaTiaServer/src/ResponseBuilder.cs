/*
 * Turns the results of license-server queries (login settings, errors, usage, denials, users,
 * groups and more) into reply objects whose form depends on the request's analyzer. A SoapAnalyzer
 * request gets a typed SOAP response from SoapBuilder. Other analyzers get an XML string from
 * XMLBuilder, usually passed through RequestProcessor.Transform along with a response message
 * type. Most report methods wrap both variants in deferred delegates and hand them to one shared
 * dispatcher, so only the selected variant's builder is started. SOAP requests flagged for export
 * are routed through SoapBuilder.BuildExportResponse with the XML delegate. Every result is typed
 * as object, so callers must know which form to expect.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Server.Logic;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.DAL.ACL.Domain;
using LicenseProcurement = BravaTia.Server.DAL.Domain.LicenseProcurement;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server
{
    /// <summary>
    /// Stateless static facade: it holds no fields and every member is static, so each call depends
    /// only on its arguments.
    /// </summary>
    public class ResponseBuilder
    {
        /// <summary>
        /// Shared dispatcher with three outcomes. A non-export SoapAnalyzer request runs
        /// buildSOAPResponseFunc. A SoapAnalyzer export request hands buildXMLMessageFunc, not yet
        /// invoked, to SoapBuilder.BuildExportResponse typed by TResponse. Any other analyzer runs
        /// buildXMLMessageFunc and returns its string. Because both inputs are delegates, the work
        /// of the builder that is not chosen is skipped. TResponse must be a BaseResponse with a
        /// parameterless constructor.
        /// </summary>
        static object BuildMessageByAnalyzer<TResponse>(IAnalyzer analyzer, Func<string> buildXMLMessageFunc,
                               Func<TResponse> buildSOAPResponseFunc)
                    where TResponse : BaseResponse, new()
        {
            if (analyzer is SoapAnalyzer) 
            {
                // The export flag is read from the SOAP request itself, independent of any
                // isExport value the callers pass to the XML builders.
                if (!(analyzer as SoapAnalyzer).Request.BaseInfo.IsExport)
                   return buildSOAPResponseFunc();
                else
                   return SoapBuilder.BuildExportResponse<TResponse>(buildXMLMessageFunc);
            }
            else
                return  buildXMLMessageFunc();
        }

        /// <summary>
        /// SOAP callers get a boolean that is true only for MessageTypes.TimeLoginFormRequest,
        /// while the XML side receives the full message type. All other arguments pass through
        /// unchanged.
        /// </summary>
        internal static object BuildLoginFormSettings(IAnalyzer analyzer, MessageTypes messageType, string sessionID, string userName, int? userID, bool disableGuestBtn,
            DefaultTimeZoneSettings defaultTimezoneSettings, bool allowTrustedAuthentication)
        {
            if (analyzer is SoapAnalyzer)
                return SoapBuilder.BuildLoginFormSettings(messageType == MessageTypes.TimeLoginFormRequest, sessionID, userName, userID, disableGuestBtn, defaultTimezoneSettings, allowTrustedAuthentication);
            else
                return XMLBuilder.BuildLoginFormSettings(messageType, sessionID, userName, userID, disableGuestBtn, defaultTimezoneSettings, allowTrustedAuthentication);
        }

        /// <summary>
        /// On the SOAP path, SoapBuilder builds the base error. When an authentication ID is
        /// present, that error is re-wrapped in an AuthenticationIDResponse carrying the ID. The
        /// XML side receives only the message text, so errorCode and authenticationID never reach
        /// it.
        /// </summary>
        internal static object BuildErrorMessage(IAnalyzer analyzer, MessageErrorCodes errorCode, string errorMessage, string authenticationID = null)
        {
            if (analyzer is SoapAnalyzer)
            {
                BaseResponse errorResponse = SoapBuilder.BuildErrorMessage(errorCode, errorMessage);
                // Null, empty and whitespace-only IDs all count as absent; for example, "  "
                // returns the plain error response.
                if (String.IsNullOrWhiteSpace(authenticationID))
                    return errorResponse;
                // Only the Error property is copied from errorResponse; its other properties are
                // not carried into the new object.
                return new AuthenticationIDResponse
                {
                    AuthenticationID = authenticationID,
                    Error = errorResponse.Error
                };
            }
            else
                return XMLBuilder.BuildErrorMessage(errorMessage);
        }

        /// <summary>
        /// Both builders receive identical arguments; only the analyzer type decides which one
        /// runs.
        /// </summary>
        internal static object BuildUserAuthenticationMessage(IAnalyzer analyzer, string sessionID, UserHeader userHeader)
        {
            if (analyzer is SoapAnalyzer)
                return SoapBuilder.BuildUserAuthenticationMessage(sessionID, userHeader);
            else
                return XMLBuilder.BuildUserAuthenticationMessage(sessionID, userHeader);
        }

        /// <summary>
        /// No analyzer is consulted here; the SOAP form is always returned. The same holds for the
        /// two setters below.
        /// </summary>
        internal static object BuildResultMessage(bool value)
        {
            return SoapBuilder.BuildResultMessage(value);
        }

        internal static object BuildSetAdminResponseMessage(string userAuthenticationID)
        {
            return SoapBuilder.BuildSetAdminResponseMessage(userAuthenticationID);
        }

        /// <summary>
        /// Always built by SoapBuilder, whatever the analyzer; status is true when omitted.
        /// </summary>
        internal static object BuildResetPasswordMessage(IAnalyzer analyzer, UserHeader userHeader, string message, bool status = true)
        {
            return SoapBuilder.BuildResetPasswordMessage(userHeader, message, status);
        }
        /// <summary>
        /// SOAP-only. The nine values are forwarded positionally in the same order, so any
        /// parameter reordering must be mirrored in the SoapBuilder call.
        /// </summary>
        internal static object BuildSecuritySettingsResponseMessage(bool useACL, bool strongPasswordNeeded,
                                                                    int loginTimeout, bool notifyAdminByEmail,
                                                                    int maxPasswordAge, int passwordHistoryLength,
                                                                    int loginFailureAllowed, bool allowTrustedAuthentication,
                                                                    IList<string> trustedDomains)
        {
            return SoapBuilder.BuildSecuritySettingsResponseMessage(useACL, strongPasswordNeeded, loginTimeout, notifyAdminByEmail,
                                                                    maxPasswordAge, passwordHistoryLength, loginFailureAllowed,
                                                                    allowTrustedAuthentication, trustedDomains);
        }

        /// <summary>
        /// The analyzer type chooses the builder; both receive the same header and authentication
        /// ID.
        /// </summary>
        internal static object BuildUserMessage(IAnalyzer analyzer, UserHeader userHeader, string authenticationID)
        {
            if (analyzer is SoapAnalyzer)
                return SoapBuilder.BuildUserMessage(userHeader, authenticationID);
            else
                return XMLBuilder.BuildUserMessage(userHeader, authenticationID);
        }

        /// <summary>
        /// Currently consumed licenses. The XML form also receives export, ACL, session and paging
        /// data and is transformed as ActiveProductsInfoResponse2. The SOAP form gets only the
        /// licenses, the total and the header, so those extra inputs affect only XML output.
        /// </summary>
        internal static object BuildActiveProductsInfo2Message(IAnalyzer analyzer,
                                                      IList<CurrentlyConsumedLicense> licenses, long total
                                                      , RequestHeader requestHeader,
                                                      bool isExport, bool useACL, LoginSession session, PagingData pagingData)
        {
            // These lambdas capture the method's arguments. Neither runs here; each runs only if
            // BuildMessageByAnalyzer selects it.
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildActiveProductsInfo2Message(licenses, total, requestHeader, isExport, useACL, session, pagingData),
                                                  MessageTypes.ActiveProductsInfoResponse2, analyzer);
            };
            Func<CurrentlyConsumedLicensesResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildCurrentlyConsumedLicensesResponse(licenses, total, requestHeader);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Only the XML side uses analyzer.CustomerName; it is transformed as
        /// ServerStatisticsResponse2.
        /// </summary>
        internal static object BuildServersStatistics2Message(IAnalyzer analyzer, IList<LicenseServerStatistics> serverStats, RequestHeader requestHeader)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildServersStatistics2Message(serverStats, requestHeader, analyzer.CustomerName),
                                                      MessageTypes.ServerStatisticsResponse2, analyzer);
            };
            Func<LicenseServersResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildLicenseServersResponse(serverStats, requestHeader);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Unlike the other transformed builders, this XMLBuilder result is converted with
        /// AsString() before Transform. isExport and pagingData (null when omitted) reach only the
        /// XML side, which is transformed as LicenseInfoResponse.
        /// </summary>
        internal static object BuildLicenseServerInfo2Message(IAnalyzer analyzer,
                                                      IList<FeatureStatistics> featuresList, long total, bool isExport, PagingData pagingData = null)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildLicenseServerInfo2Message(featuresList, total, isExport, pagingData).AsString(),
                                                      MessageTypes.LicenseInfoResponse, analyzer);
            };
            Func<LicensesResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildLicensesResponse(featuresList, total);
            };

            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Both builders receive the same feature list; the XML string is transformed as
        /// PackageLicensesResponse.
        /// </summary>
        internal static object BuildPackageLicensesMessage(IAnalyzer analyzer, IList<FeatureStatistics> featuresList)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildPackageLicensesMessage(featuresList),
                                                      MessageTypes.PackageLicensesResponse, analyzer);
            };
            Func<PackageLicensesResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildPackageLicensesResponse(featuresList);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// The XML comes from BuildUserUsage2Message and is transformed as LicenseUsageResponse2.
        /// The SOAP builder receives the same filters, work-hours flag, ACL/session data and
        /// customer name, so both forms see equal inputs.
        /// </summary>
        internal static object BuildLicensesActivityMessage(IAnalyzer analyzer, IList<LicenseActivityResponse> responses, long total, RequestHeader requestHeader,
                                                            bool considerWorkHours, bool isExport, DateTime? filterStartTimeUTC, DateTime? filterEndTimeUTC,
                                                            bool useACL, LoginSession session)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildUserUsage2Message(responses, total, requestHeader, considerWorkHours, isExport,
                    filterStartTimeUTC, filterEndTimeUTC, useACL, session, analyzer.CustomerName), MessageTypes.LicenseUsageResponse2, analyzer);
            };
            Func<LicensesActivityResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuilLicensesActivityResponse(responses, total, requestHeader, considerWorkHours, isExport, filterStartTimeUTC, filterEndTimeUTC,
                useACL, session, analyzer.CustomerName);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// The caller's messageType both shapes the XML content and serves as the Transform type,
        /// so one value selects both. The SOAP side receives neither display nor isExport.
        /// </summary>
        internal static object BuildLicensesActivityByGroupMessage(IAnalyzer analyzer, MessageTypes messageType, UserUsageRequest request,
                                                                             IList<LicenseActivityByGroupResponse> responses, long total, RequestHeader display,
                                                                             bool isExport)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildLicenseActivityByGroupMessage(messageType, request, responses, total, display, isExport),
                                               messageType, analyzer);
            };
            Func<LicensesActivityByGroupResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuilLicensesActivityByGroupResponse(messageType, request, responses, total);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// The XML side receives the filters, the work-hours flag and custName, while the SOAP side
        /// receives only the responses. The XML is transformed as LicenseTotalUsageTimeResponse.
        /// </summary>
        internal static object BuildLicensesTotalUsageTimeMessage(IAnalyzer analyzer, IList<LicenseActivityTotalDurationResponse> responses, RequestHeader display,
                                                                    bool considerWorkHours, DateTime? filterStartTimeUTC, DateTime? filterEndTimeUTC, 
                                                                    string custName)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildUTotalLicenseUsageMessage(responses, display, considerWorkHours, filterStartTimeUTC, filterEndTimeUTC, custName),
                                               MessageTypes.LicenseTotalUsageTimeResponse, analyzer);
            };
            Func<LicensesTotalUsageTimeResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildLicensesTotalUsageTimeResponse(responses);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// The XML string is returned directly, with no Transform step.
        /// </summary>
        internal static object BuildLicenseActivityGroupColumnsMessage(IAnalyzer analyzer, IList<string> columns)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return XMLBuilder.BuildLicenseActivityGroupColumnsMessage(columns);
            };
            Func<LicensesActivityGroupColumnsResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildLicenseActivityGroupColumnsMessage(columns);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Both builders take the same four inputs; the XML is transformed as
        /// LicenseProcurementResponse.
        /// </summary>
        internal static object BuildLicenseProcurementResponse(IAnalyzer analyzer, IList<LicenseProcurement> licenses,
                                                               long total, RequestHeader requestHeader, bool isExport)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildLicenseProcurementResponse(licenses, total, requestHeader, isExport), 
                                                  MessageTypes.LicenseProcurementResponse, analyzer);
            };
            Func<LicensesProcurementResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildLicenseProcurementResponse(licenses, total, requestHeader, isExport);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Selected statistics map to a SOAP FeatureUsageStatusResponse; the XML is returned
        /// untransformed.
        /// </summary>
        internal static object BuildSelectedStatisticsResponse(IAnalyzer analyzer, List<SelectedStatisticsResponse> responseList)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return XMLBuilder.BuildSelectedStatisticsResponse(responseList);
            };
            Func<FeatureUsageStatusResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildFeatureUsageStatusResponse(responseList);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Both builders receive identical arguments, and, as in the grouped-activity method, the
        /// caller's messageType is also the Transform type.
        /// </summary>
        internal static object BuildDenialMessage(IAnalyzer analyzer, MessageTypes messageType, IList<DAL.Domain.Denial> responses,
                                                 long total, RequestHeader display, string custName, IList<int> pendingIds)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildDenialMessage(messageType, responses, total, display, custName, pendingIds),
                                                  messageType, analyzer);
            };
            Func<DenialsResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildDenialMessage(messageType, responses, total, display, custName, pendingIds);
            };

            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Both forms are built from the same two grouped lists; the XML is returned without
        /// Transform.
        /// </summary>
        internal static object BuildDenialsChartMessage(IAnalyzer analyzer, IList<DenialsGroupBy> groupByList,
                                            IList<DenialsGroupByDate> groupByDateList, DenialChartRequest request, RequestHeader display)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return XMLBuilder.BuildDenialsChartMessage(groupByList, groupByDateList, request, display);
            };
            Func<DenialsChartResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildDenialsChartMessage(groupByList, groupByDateList, request, display);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// total is an int here, whereas most report totals in this class are long. The XML is
        /// transformed as ProjectsListResponse.
        /// </summary>
        internal static object BuildProjectsListMessage(IAnalyzer analyzer, IList<Project> responses, RequestHeader display, int total)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildProjectsListMessage(responses, display, total), MessageTypes.ProjectsListResponse, analyzer);
            };
            Func<ProjectsListResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildProjectsListResponse(responses, display, total);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// countUsers goes to both sides, but isExport goes only to XML, which is transformed as
        /// UsersForPageResponse.
        /// </summary>
        internal static object BuildUserForPageMessage(IAnalyzer analyzer, IList<User> users, long countUsers, bool isExport)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return RequestProcessor.Transform(XMLBuilder.BuildUserForPageMessage(users, countUsers, isExport), 
                    MessageTypes.UsersForPageResponse, analyzer);
            };
            Func<UsersResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildUsersResponse(users, countUsers);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// display is used only by the SOAP builder; the XML string is returned untransformed.
        /// </summary>
        internal static object BuildUserDetails2Message(IAnalyzer analyzer, User user, string customerName, RequestHeader display)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return XMLBuilder.BuildUserDetails2Message(user, customerName);
            };
            Func<UserDetailsResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildUserDetailsResponse(user, customerName, display);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }

        /// <summary>
        /// Plain dispatch: the same group goes to both builders, with no Transform.
        /// </summary>
        internal static object BuildGroupDetailsMessage(IAnalyzer analyzer, Group group)
        {
            Func<string> buildXMLMessageFunc = () =>
            {
                return XMLBuilder.BuildGroupDetailsMessage(group);
            };
            Func<GroupDetailsResponse> buildSOAPResponseFunc = () =>
            {
                return SoapBuilder.BuildGroupDetailsResponse(group);
            };
            return BuildMessageByAnalyzer(analyzer, buildXMLMessageFunc, buildSOAPResponseFunc);
        }
    }
}
