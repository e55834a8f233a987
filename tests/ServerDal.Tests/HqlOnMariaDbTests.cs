/*
 * Runs queries built with the Hql helpers against a live MySQL-protocol database through an
 * NHibernate session factory configured in code. Factory maps Sample to table dal_test_sample with
 * a database-generated Id. The test creates that table if it is missing and empties it, inserts
 * two rows in a transaction, and then runs an update, a select and a delete built by Hql, checking
 * each one's row count or result.
 */
using System.Collections.Generic;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping.ByCode;
using SeltaNo.DbCore.HqlLayer;
using Xunit;

namespace ServerDal.Tests
{
    public class Sample { public virtual int Id { get; set; } public virtual int Total { get; set; } }

    /// <summary>
    /// HQL built by 005 run through NHibernate's DotConnectMySqlDriver on the Devart.Data.MySql stand-in
    /// (MariaDB from stubs/mariadb/start.sh).
    /// </summary>
    public class HqlOnMariaDbTests
    {
        public const string ConnectionString = "Server=127.0.0.1;Port=3306;Database=bravatia;Uid=bravatia;Pwd=bravatia;CharSet=utf8;FoundRows=true";

        static ISessionFactory Factory()
        {
            var mapper = new ModelMapper();
            // Generators.Native leaves the Id to the database, which matches the AUTO_INCREMENT
            // column created in the test.
            mapper.Class<Sample>(m => { m.Table("dal_test_sample"); m.Id(x => x.Id, i => i.Generator(Generators.Native)); m.Property(x => x.Total); });
            var cfg = new Configuration().DataBaseIntegration(db =>
            {
                db.Driver<NHibernate.Driver.DotConnectMySqlDriver>();
                db.Dialect<NHibernate.Dialect.MySQLDialect>();
                db.ConnectionString = ConnectionString;
            });
            cfg.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
            return cfg.BuildSessionFactory();
        }

        [Fact]
        public void Update_and_select_run_with_bound_parameters()
        {
            using (var factory = Factory())
            using (var session = factory.OpenSession())
            {
                session.CreateSQLQuery("CREATE TABLE IF NOT EXISTS dal_test_sample (Id INT AUTO_INCREMENT PRIMARY KEY, Total INT)").ExecuteUpdate();
                // Emptying the table first makes the counts below hold whatever earlier runs left
                // behind: one row updated and two deleted.
                session.CreateSQLQuery("DELETE FROM dal_test_sample").ExecuteUpdate();
                using (var tx = session.BeginTransaction())
                {
                    session.Save(new Sample { Total = 1 });
                    session.Save(new Sample { Total = 2 });
                    // The rows are committed before the HQL statements run, so those statements
                    // see both rows.
                    tx.Commit();
                }

                var t = Hql.Table<Sample>();
                // Only the row with Total 2 matches the condition, so the update reports one row
                // and sets that Total to 5.
                Assert.Equal(1, session.ExecuteUpdate(Hql.Update(t, Hql.Equal(t.Column(x => x.Total), 2)).Set(x => x.Total, 5)));
                var select = Hql.Select(t, new IHqlItem[] { t.Column(x => x.Total) }, where: Hql.In(t.Column(x => x.Total), 1, 5),
                    orderBy: new[] { Hql.OrderByDesc(t.Column(x => x.Total)) });
                // The Totals are now 1 and 5, so IN(1, 5) matches both rows, and descending order
                // returns 5 and then 1.
                Assert.Equal(new List<int> { 5, 1 }, session.List<int>(select));
                // A delete with no condition removes both rows and leaves the table empty for the
                // next run.
                Assert.Equal(2, session.ExecuteUpdate(Hql.Delete(t)));
            }
        }
    }
}
