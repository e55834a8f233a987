/*
 * Holds one IP address string with a nullable ID, which stays null until assigned; the second
 * constructor sets only IP.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class OptInternet
    {
        public OptInternet() { }
        public OptInternet(string strIP)
            : base()
        {
            this.IP = strIP;
        }

        public virtual int? ID
        {
            get;
            set;
        }

        public virtual string IP
        {
            get;
            set;
        }

    }
}
