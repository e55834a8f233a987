// Stands in for Devart's NHibernate classes (Devart.Data.MySql.NHibernate), which NHibernate's own
// DotConnectMySqlDriver creates by name.
namespace Devart.Data.MySql.NHibernate
{
    public class NHibernateMySqlConnection : MySqlConnection
    {
    }

    public class NHibernateMySqlCommand : MySqlCommand
    {
    }
}
