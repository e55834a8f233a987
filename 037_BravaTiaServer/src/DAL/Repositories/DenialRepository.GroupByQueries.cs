/*
 * Builds the filtering and grouping behind denial charts. GetGroupByWhereClause turns a
 * DenialChartRequest into HQL where-clause text with named parameters, and it refers to the
 * aliases d and s, which the caller's from clause must define. CreateGroupByQuery then binds
 * values to those same parameters, using the same conditions, so the two methods must be given the
 * same request and deniedServersIds and must be changed together. GetDenialByGroupQuery is a
 * separate LINQ path: it groups a denial query that has already been filtered by one dimension and
 * sums the licenses in each group.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using System.Data;
using BravaTia.Shared.Public.Enums;
using NHibernate;
using NHibernate.Linq;
using SeltaNo.DbCore.HqlLayer;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class DenialRepository : RepositoryBase<Denial, int?>
    {
        /// <summary>
        /// Picks the grouping key from request.GroupBy and sums NumOfLicenses per key, cast to
        /// long. The result stays a deferred IQueryable, so nothing runs until the caller
        /// enumerates it. The session parameter is not used here.
        /// </summary>
        private IQueryable<DenialsGroupBy> GetDenialByGroupQuery(IQueryable<Denial> denialsQuery, DenialChartRequest request, ISession session)
        {
            IQueryable<DenialsGroupBy> groupByResult = null;

            // Trim lets " User " match "User", but the match is case-sensitive, so "user" falls
            // through to the default branch. A null GroupBy throws at Trim.
            switch (request.GroupBy.Trim())
            {
                case "User":
                    groupByResult = denialsQuery.GroupBy(den => den.DenialUser.UserName)
                        .Select(denialGroupBy => new DenialsGroupBy((long) denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                case "Workstation":
                    groupByResult = denialsQuery.GroupBy(den => den.WorkstationName)
                        .Select(denialGroupBy => new DenialsGroupBy((long) denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                case "Server":
                    groupByResult = denialsQuery.GroupBy(den => den.LicenseServer.Description)
                        .Select(denialGroupBy => new DenialsGroupBy((long) denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                case "Vendor":
                    groupByResult = denialsQuery.GroupBy(den => den.Vendor)
                        .Select(denialGroupBy => new DenialsGroupBy((long) denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                case "Feature":
                    groupByResult = denialsQuery.GroupBy(den => den.FeatureName)
                        .Select(denialGroupBy => new DenialsGroupBy((long) denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                case "Group":
                        groupByResult = denialsQuery.GroupBy(den => den.DenialUserGroup.GroupName)
                        .Select(denialGroupBy => new DenialsGroupBy((long)denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                case "Hour":
                    // Hour and Week pass a third argument, true, to DenialsGroupBy. The other
                    // cases, Month included, use the two-argument form.
                    groupByResult = denialsQuery.GroupBy(den => den.DenialHourDateUTC)
                            .Select(denialGroupBy => new DenialsGroupBy((long)denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key, true));
                    break;
                case "Week":
                        groupByResult = denialsQuery.GroupBy(den => den.DenialWeekDateUTC)
                        .Select(denialGroupBy => new DenialsGroupBy((long)denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key, true));
                    break;
                case "Month":
                        groupByResult = denialsQuery.GroupBy(den => den.DenialMonthDateUTC)
                        .Select(denialGroupBy => new DenialsGroupBy((long)denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                case "HourInDay":
                    groupByResult = denialsQuery.GroupBy(den => den.DenialHourInDayUTC)
                            .Select(denialGroupBy => new DenialsGroupBy((long)denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
                // Any unrecognised value, including an empty one after trimming, groups by
                // FeatureName, the same as "Feature".
                default:
                    groupByResult = denialsQuery.GroupBy(den => den.FeatureName)
                        .Select(denialGroupBy => new DenialsGroupBy((long) denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key));
                    break;
            }
            return groupByResult;
        }

        /// <summary>
        /// Binds a value for each named parameter that GetGroupByWhereClause writes. Each test here
        /// repeats the matching test there: the same null and empty checks, and the same guard that
        /// needs Features to be empty. That way the placeholders in the text and the bindings stay
        /// the same set.
        /// </summary>
        private void CreateGroupByQuery(IQuery query, DenialChartRequest request, List<int> deniedServersIds)
        {
            if (request.UserNames != null && request.UserNames.Count > 0)
            {
                query.SetParameterList("userList", request.UserNames);
            }
            if (request.GroupIDS != null && request.GroupIDS.Count > 0)
            {
                query.SetParameterList("groupIDsList", request.GroupIDS);
            }
            if (!request.Workstations.IsNullOrEmpty())
            {
                int index = 0;
                // Names are built from the index. For workstations ["PC*", "LAB1"], workstation0
                // gets "PC%" and workstation1 gets "LAB1", matching the LIKE placeholders. A *
                // becomes the SQL wildcard %.
                foreach (var workstation in request.Workstations)
                {
                    query.SetString("workstation" + index, workstation.Replace("*", "%"));
                    index++;
                }
            }
            if (!request.Features.IsNullOrEmpty())
            {
                int index = 0;
                foreach (var feature in request.Features)
                {
                    // A null Feature is bound as an empty string, so it only matches empty feature
                    // names. The server and vendor values are bound only when they are not blank,
                    // which is the same test the clause uses before writing their placeholders.
                    query.SetString("feature" + index, feature.Feature ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(feature.Server))
                    {
                        query.SetString("featureServer" + index, feature.Server);
                    }
                    if (!string.IsNullOrWhiteSpace(feature.Vendor))
                    {
                        query.SetString("featureVendor" + index, feature.Vendor);
                    }
                    index++;
                }
            }
            if (!string.IsNullOrWhiteSpace(request.SearchByError))
            {
                // Lowercased and wrapped in %, so "Timeout" becomes "%timeout%". The clause
                // compares this against lower(d.DenialErrorMsg), giving a case-insensitive
                // substring match.
                query.SetString("searchByError", "%" + request.SearchByError.ToLower() + "%");
            }
            // The server, vendor, license-type and additional-key filters apply only when no
            // Features are given, because each feature entry carries its own server and vendor.
            if (request.Features.IsNullOrEmpty() && !String.IsNullOrWhiteSpace(request.ServerName))
            {
                // The value is trimmed because the clause tests equality, and surrounding spaces
                // would stop any row from matching.
                query.SetString("server", request.ServerName.Trim());
            }
            if (request.Features.IsNullOrEmpty() && !String.IsNullOrWhiteSpace(request.Vendor))
            {
                query.SetString("vendorName", request.Vendor.Trim());                
            }
            if (request.StartTimeUTC.HasValue)
            {
                query.SetDateTime("startTime", request.StartTimeUTC.Value);
            }
            if (request.EndTimeUTC.HasValue)
            {
                query.SetDateTime("endTime", request.EndTimeUTC.Value);
            }
            if (request.Features.IsNullOrEmpty() && !request.LicenseTypes.IsNullOrEmpty())
            {
                query.SetParameterList("license_types", request.LicenseTypes);
            }
            if (request.Features.IsNullOrEmpty() && !request.AdditionalKey.IsNullOrEmpty())
            {
                query.SetParameterList("additional_key", request.AdditionalKey);
            }
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                query.SetParameterList("deniedServersIds", deniedServersIds);
            }
        }


        /// <summary>
        /// The variable and holds the separator to put before the next condition. The first
        /// condition is always written, so every later one is prefixed with " and ". Each
        /// placeholder written here needs a matching binding in CreateGroupByQuery.
        /// </summary>
        private string GetGroupByWhereClause(DenialChartRequest request, List<int> deniedServersIds)
        {
            StringBuilder whereClause = new StringBuilder();
            String and = "";
            // and is still empty here, so the clause opens with the s.Enabled test. Rows whose
            // server has Enabled equal to '2' are excluded in every query built from this clause.
            whereClause.AppendFormat("{0} s.Enabled <> '2'", and);
            and = " and ";
            if (request.UserNames != null && request.UserNames.Count > 0)
            {
                // The concatenated name is just userList, the name CreateGroupByQuery binds.
                whereClause.AppendFormat("{0} d.DenialUser.UserName in (:" + "userList" + ")", and);
                and = " and ";
            }
            if (request.GroupIDS != null && request.GroupIDS.Count > 0)
            {
                whereClause.AppendFormat("{0}  d.DenialUserGroup.ID in (:" + "groupIDsList" + ")", and);
                and = " and ";
            }
            if (!request.Workstations.IsNullOrEmpty())
            {
                var workstationsList = new List<string>();
                int workstationIndex = 0;
                foreach (var workstation in request.Workstations)
                {
                    workstationsList.Add($"d.WorkstationName LIKE :workstation{workstationIndex}");
                    workstationIndex++;
                }

                // The workstation patterns are ORed inside parentheses, so a denial matches if it
                // fits any one of them, and the whole group is ANDed with the other filters.
                // Example: "(d.WorkstationName LIKE :workstation0 OR d.WorkstationName LIKE
                // :workstation1)".
                var finalWorkstation = $"({string.Join(" OR ", workstationsList)})";
                whereClause.Append($"{and} {finalWorkstation}");
                and = " and ";
            }

            var serverFilter = string.Empty;
            var vendorFilter = string.Empty;

            // With no explicit features, only denials that have a matching License row count. That
            // row must have ShowInStatistics 'T' and no DateToUTC, its name must equal
            // d.FeatureName, and its server description and vendor must each be null, empty, or
            // equal to the denial's.
            if (request.Features.IsNullOrEmpty())
            {
                var licenses = Hql.Table<License>();
                var licenseName = licenses.Column<string>(item => item.Name);
                var showInStatistics = licenses.Column<char>(item => item.ShowInStatistics);
                var licenseVendor = licenses.Column<string>(item => item.Vendor);
                var licenseServerDescription = licenses.Column<string>(item => item.ParentServer.Description);

                // HqlQueryBuilder renders an EXISTS subquery. Hql.Direct puts raw text into it,
                // which is how the subquery reaches the outer aliases d and s.
                string featuresInStatisticsHql =
                    HqlQueryBuilder.Build(
                        Hql.Exists(
                            Hql.Select(licenses, new[] { Hql.One },
                                where:
                                    Hql.And(
                                        Hql.Equal(showInStatistics, Hql.Constant("T")),
                                        Hql.IsNull(licenses.Column<DateTime?>(item => item.DateToUTC)),
                                        Hql.Equal(licenseName, Hql.Direct("d.FeatureName")),
                                        Hql.Or(
                                            Hql.IsNull(licenseServerDescription),
                                            Hql.Equal(licenseServerDescription, Hql.Direct("''")),
                                            Hql.Equal(licenseServerDescription, Hql.Direct("s.Description"))
                                            ),
                                        Hql.Or(
                                            Hql.IsNull(licenseVendor),
                                            Hql.Equal(licenseVendor, Hql.Direct("''")),
                                            Hql.Equal(licenseVendor, Hql.Direct("d.Vendor"))
                                            )
                                        )
                                        )
                            )
                        );
                // This text replacement turns the vendor equality into "license vendor like
                // d.Vendor || '%'". With that, a denial vendor of "abc" matches a license vendor
                // of "abcd". It only takes effect if the builder writes exactly "= d.Vendor".
                featuresInStatisticsHql = featuresInStatisticsHql.Replace("= d.Vendor", "like d.Vendor || '%'");
                // A literal " and " is safe here because the Enabled condition has always been
                // written by this point.
                whereClause.AppendLine($" and {featuresInStatisticsHql} ");
            }
            else
            {
                // Each feature becomes one parenthesised conjunction, and all of them are ORed
                // together. For two features where only the first has a server: "((d.FeatureName =
                // :feature0 AND s.Description = :featureServer0) OR (d.FeatureName = :feature1))".
                var denialFilter = new List<string>(request.Features.Count);
                int featureIndex = 0;
                foreach (var feature in request.Features)
                {
                    // The filters are reset for each feature so that one feature's server or
                    // vendor does not carry over to the next.
                    serverFilter = string.Empty;
                    vendorFilter = string.Empty;

                    if (!string.IsNullOrWhiteSpace(feature.Server))
                    {
                        serverFilter = $" AND s.Description = :featureServer{featureIndex}";
                    }

                    if (!string.IsNullOrWhiteSpace(feature.Vendor))
                    {
                        vendorFilter = $" AND d.Vendor = :featureVendor{featureIndex}";
                    }

                    denialFilter.Add($"(d.FeatureName = :feature{featureIndex}{serverFilter}{vendorFilter})");
                    featureIndex++;
                }

                whereClause.AppendFormat("{1} ({0}) ", string.Join(" OR ", denialFilter), and);
                and = " and ";
            }

            if (request.Features.IsNullOrEmpty() && !String.IsNullOrWhiteSpace(request.ServerName))
            {
                whereClause.AppendFormat("{0}  s.Description = :" + "server", and);
                and = " and ";
            }
            if (request.Features.IsNullOrEmpty() && !String.IsNullOrWhiteSpace(request.Vendor))
            {
                whereClause.AppendFormat("{0}  d.Vendor = :" + "vendorName", and);
                and = " and ";
            }
            if (request.Features.IsNullOrEmpty() && !request.LicenseTypes.IsNullOrEmpty())
            {
                whereClause.AppendFormat("{0}  d.LicenseType in (:" + "license_types" + ")", and);
                and = " and ";
            }
            if (request.Features.IsNullOrEmpty() && !request.AdditionalKey.IsNullOrEmpty())
            {
                whereClause.AppendFormat("{0}  d.AdditionalKey in (:" + "additional_key" + ")", and);
                and = " and ";
            }
            if (request.StartTimeUTC.HasValue)
            {
                whereClause.AppendFormat("{0}  d.ActionTimeUtc >= :" + "startTime", and);
                and = " and ";
            }
            if (request.EndTimeUTC.HasValue)
            {
                whereClause.AppendFormat("{0}  d.ActionTimeUtc <= :" + "endTime", and);
                and = " and ";
            }
            // Keeps only rows whose Status is null or 1.
            if (request.GetTrueDenialsOnly)
            {
                whereClause.Append(" " + and + " (d.Status is null or d.Status = " + 1 + ")");
                and = " and ";
            }
            // Categories are written into the text as integer literals cast from the enum, not as
            // parameters, so CreateGroupByQuery binds nothing for them. Values 2 and 5 give "(
            // d.DenialCategory = 2 or d.DenialCategory = 5 )".
            if (request.DenialCategories != null && request.DenialCategories.Count > 0)
            {
                whereClause.AppendFormat("{0}  (", and);
                bool isFirst = true;

                foreach (var item in request.DenialCategories)
                {
                    int denial = (int)item;
                    
                    if (isFirst) isFirst = false; else whereClause.Append(" or ");
                    whereClause.Append(" d.DenialCategory = " + denial + " ");
                }

                whereClause.Append(")");
                and = " and ";
            }

            if (!string.IsNullOrWhiteSpace(request.SearchByError))
            {
                whereClause.AppendFormat(" {0} d.DenialErrorMsg is not null and lower(d.DenialErrorMsg) like :" + "searchByError", and);
                and = " and ";
            }

            // Leaves out the listed server IDs. A null or empty list adds nothing here, and
            // CreateGroupByQuery skips the binding in the same case.
            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                whereClause.AppendFormat("{0}  s.ID not in (:" + "deniedServersIds" + ")", and);
                and = " and ";
            }

            // The length is always above zero because of the Enabled condition, so " where " is
            // always put at the front.
            if (whereClause.Length > 0)
                whereClause.Insert(0, " where ");

            return whereClause.ToString();
        }
    }
}
