/*
 * Persists and queries process-closure records for one customer database, each public method
 * opening its own NHibernate session through SessionProducer for CustomerName. The read methods
 * all start from CreateCriteria, which builds the shared filter from a ClosedProcessesRequest.
 * Callers then add a row-count projection, a grouped top-10 token summary, or paging and sorting
 * on top. Sort keys from the request go through AnalyzeSortClosedProcessPerPage to become property
 * names, and those names decide which joined association each ordering is attached to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NHibernate;
using BravaTia.Server.Enums;
using BravaTia.Shared.Enums;
using NHibernate.Criterion;
using NHibernate.Type;
using BravaTia.Server.VO;
using BravaTia.Server.DAL.Domain;
using log4net;
using SeltaNo.Shared;
using BravaTia.Server.VO.TokenFlex;

namespace BravaTia.Server.DAL.Repositories
{
    public class ClosureRepository
    {
        public string CustomerName;
        public ClosureRepository(string custName)
        {
            CustomerName = custName;
        }
        public void Add(Closure closure)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    Add(closure, session);
                    tx.Commit();
                }
            }
        }

        public void Add(Closure closure, ISession session)
        {
            // ProductsList is cut to its first 100 characters before saving, so a 130-character
            // list is stored as characters 0 to 99; null or shorter values are saved as they are.
            if (closure.ProductsList != null && closure.ProductsList.Length > 100)
            {
                closure.ProductsList = closure.ProductsList.Substring(0, 100);
            }
            // This overload neither opens nor commits a transaction, so the caller owns the
            // session and decides when the insert is committed.
            session.Save(closure);
        }

        public void Update(Closure closure)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    session.Update(closure);
                    tx.Commit();
                }
            }
        }

        public void Remove(Closure closure)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    session.Delete(closure);
                    tx.Commit();
                }
            }
        }

        public long GetTotalClosuresCount(ClosedProcessesRequest request)
        {
            // The value stays -1 when the query throws or returns null, so callers can tell a
            // failure apart from a real count of zero.
            long count = -1;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
                {
                    ICriteria crit = CreateCriteria(request, session);
                    crit.SetProjection(Projections.Count("ID")).UniqueResult();
                    // The count of closure IDs that match every filter in the request comes back
                    // as a single scalar, and Convert.ToInt64 handles whatever numeric type the
                    // driver returns.
                    object uniqueResult = crit.UniqueResult();
                    if (uniqueResult != null)
                    {
                        count = Convert.ToInt64(uniqueResult);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error retrieving released licenses count", e);
            }
            return count;
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(ClosureRepository));

        //returns tokens amount for Top 10 Families
        public IList<TokenFlexFamilySum> GetTokenFlexClosuresSummary(ClosedProcessesRequest request)
        {
            // Stays null when no rows match, so callers get null rather than an empty list.
            IList<TokenFlexFamilySum> result = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
            {
                using (session.BeginTransaction())
                {
                    ICriteria criteria = CreateCriteria(request, session);
                    // Limits the grouped output to CHART_TOP_NUMBER_OF_RESULTS rows, which with
                    // the descending order below keeps the 10 families with the highest token
                    // sums.
                    criteria.SetMaxResults(CHART_TOP_NUMBER_OF_RESULTS);

                    // Rows are grouped by the name on the "family" alias joined in CreateCriteria,
                    // with the latest DateTo and the summed TokenRate for each family. The sum is
                    // cast to Int64 so that row[2] can be unboxed directly as long.
                    IList<object[]> chartResult = criteria
                        .SetProjection(Projections.ProjectionList()
                            .Add(Projections.GroupProperty("family.FamilyName"), "familyName")
                            .Add(Projections.Max("family.DateTo"), "DateTo")
                            .Add(Projections.Cast(NHibernateUtil.Int64, Projections.Sum("family.TokenRate")), "tokenRate")
                        )
                         .AddOrder(Order.Desc("tokenRate"))
                        .List<object[]>();

                    if (!chartResult.IsNullOrEmpty())
                    {
                        result = new List<TokenFlexFamilySum>();
                        foreach (object[] row in chartResult)
                            result.Add(new TokenFlexFamilySum()
                            {
                                FamilyName = (string)row[0],
                                DateTo = (DateTime?)row[1],
                                TokensAmount = (long)row[2]
                            });
                    }
                }
            }
            return result;
        }
        public IList GetClosuresPerPage(ClosedProcessesRequest request)
        {
            IList ss = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName,false,120))
            {
                ICriteria crit = CreateCriteria(request, session);
                // Paging is applied only when both values differ from -1, so StartRecord 20 with
                // NumOfRecord 10 returns rows 21 to 30, and -1 in either field returns every
                // matching row.
                if (request.Paging.StartRecord != -1 && request.Paging.NumOfRecord != -1)
                {
                    crit.SetFirstResult(request.Paging.StartRecord);
                    crit.SetMaxResults(request.Paging.NumOfRecord);
                }

                if (request.Paging.Sort != null && request.Paging.Sort.Count > 0)
                {
                    // The single Direction applies to every sort key, and any value other than
                    // "asc" after trimming and lowering sorts descending.
                    bool ascSort = request.Paging.Direction.Trim().ToLower() == "asc";
                    foreach (string sort in request.Paging.Sort)
                    {
                        string analyzedSort = AnalyzeSortClosedProcessPerPage(sort.Trim());

                        if (analyzedSort == "UserName" || analyzedSort == "FirstName" || analyzedSort == "LastName")
                        {
                            // CreateCriteria may already have joined ClosingUser for a user-name
                            // filter, and NHibernate refuses the same association path twice, so
                            // the existing subcriteria is reused when there is one.
                            var userCriteria = crit.GetCriteriaByPath("ClosingUser");
                            if (null == userCriteria)
                            {
                                userCriteria = crit.CreateCriteria("ClosingUser");
                            }

                            userCriteria.AddOrder(new Order(analyzedSort, ascSort));
                        }
                        else if (analyzedSort == "FamilyName" || analyzedSort == "TokenRate" || analyzedSort == "DateTo")
                        {
                            // CreateCriteria joins Family for TokenFlex requests, so that join is
                            // reused here rather than created a second time.
                            var familyCriteria = crit.GetCriteriaByPath("Family");
                            if (null == familyCriteria)
                            {
                                familyCriteria = crit.CreateCriteria("Family");
                            }

                            familyCriteria.AddOrder(new Order(analyzedSort, ascSort));
                        }
                        else
                        {
                            // Any other mapped name, including an empty result from the mapping,
                            // is ordered on Closure's own columns.
                            crit.AddOrder(new Order(analyzedSort, ascSort));
                        }                      
                    }
                }

                ss = crit.List();
            }

            return ss;
        }

        private static ICriteria CreateCriteria(ClosedProcessesRequest request, ISession session)
        {
            ICriteria crit = session.CreateCriteria(typeof(Closure));
            Conjunction conj = Restrictions.Conjunction();

            // The negated pair excludes every closure whose ServerName ends with the
            // deleted-server postfix, while null server names still pass.
            conj.Add(Restrictions.Not(Restrictions.IsNotNull("ServerName") //this is workaround which works in mysql, oracle, sqlServer, Firebird
                & (Restrictions.Like("ServerName", LicenseServer.DELETED_SERVER_POSTFIX, MatchMode.End))));

            // The two branches split the results with no overlap: ordinary requests keep only
            // closures without a Family and without the TokenFlex limit reason, and TokenFlex
            // requests keep only closures that have both.
            if (!request.IsTokenFlex)
            {
                conj.Add(Restrictions.Not(Restrictions.Eq("Reason", ShutdownReasons.TOKEN_FLEX_LIMIT_REACHED.Description())) //exclude TokenFlex limit reached processes
                    & Restrictions.IsNull("Family") //exclude TokenFlex drift/return processes
                    );
            }
            else
            {
                conj.Add(Restrictions.Eq("Reason", ShutdownReasons.TOKEN_FLEX_LIMIT_REACHED.Description()) //only TokenFlex limit reached processes
                         & Restrictions.IsNotNull("Family") //only TokenFlex drift/return processes
                    );

                // The "family" alias is the name the summary projections use, so a TokenFlex
                // summary relies on this join. Families filter by name only when the list is not
                // empty.
                var familyCriteria = crit.CreateCriteria("Family", "family");
                if (!request.Families.IsNullOrEmpty())
                    familyCriteria.Add(Restrictions.In("FamilyName", request.Families));
            }

            if (request.Workstations != null && request.Workstations.Count > 0)
            {
                conj.Add(Restrictions.In("Workstation", request.Workstations.ToArray()));
            }

            // Both time bounds are inclusive and apply independently, so giving only StartTimeUTC
            // returns every closure from that moment on.
            if (request.StartTimeUTC != null)
            {
                conj.Add(Restrictions.Ge("ClosingTimeUTC", request.StartTimeUTC));
            }
            if (request.EndTimeUTC != null)
            {
                conj.Add(Restrictions.Le("ClosingTimeUTC", request.EndTimeUTC));
            }

            crit.Add(conj);

            if (request.UserNames != null && request.UserNames.Count > 0)
            {
                // The user filter works through a join on ClosingUser, and GetClosuresPerPage
                // later looks up that same path to add its orderings.
                ICriteria userCriteria = crit.CreateCriteria("ClosingUser");
                userCriteria.Add(Restrictions.In("UserName", request.UserNames.ToArray()));
            }

            return crit;
        }
        private string AnalyzeSortClosedProcessPerPage(string sort)
        {
            string newSort = "";
            // Matching ignores case and surrounding spaces, so " User_Name " maps to UserName; any
            // key not listed returns an empty string.
            switch (sort.Trim().ToLower())
            {
                case "user_name":
                    newSort = "UserName";
                    break;
                case "firstname":
                    newSort = "FirstName";
                    break;
                case "lastname":
                    newSort = "LastName";
                    break;
                case "workstation":
                    newSort = "Workstation";
                    break;
                case "closing_time":
                    newSort = "ClosingTimeUTC";
                    break;
                case "proc_name":
                    newSort = "ProcessName";
                    break;
                case "features":
                    newSort = "ProductsList";
                    break;
                case "reason":
                    newSort = "Reason";
                    break;
                case "doc_name":
                    newSort = "DocumentName";
                    break;
                case "server":
                    newSort = "ServerName";
                    break;
                case "family_name":
                    newSort = "FamilyName";
                    break;
                case "deprecated_date":
                    newSort = "DateTo";
                    break;
                case "token_rate":
                    newSort = "TokenRate";
                    break;
            }
            return newSort;
        }

        private readonly static int CHART_TOP_NUMBER_OF_RESULTS = 10;
    }
}
