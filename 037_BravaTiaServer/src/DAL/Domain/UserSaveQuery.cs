/*
 * A saved query: its name, a tab name and the query itself as an XML string. UserID is nullable,
 * so a query may have no owning user.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class UserSaveQuery
    {
        public virtual int ID
        {
            get;
            set;
        }

        public virtual string QueryName
        {
            get;
            set;
        }

        public virtual string TabName
        {
            get;
            set;
        }

        public virtual string XmlQueryData
        {
            get;
            set;
        }

        public virtual int? UserID
        {
            get;
            set;
        }
    }
}
