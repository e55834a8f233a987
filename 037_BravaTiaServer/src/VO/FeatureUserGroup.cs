/*
 * Makes feature, user and group combinations comparable so collections of them can be sorted.
 */
using BravaTia.Server.Services.DataContracts;
using System;

namespace BravaTia.Server.VO
{
    public class FeatureUserGroup : IComparable
    {
        public FeatureVendorServer FeatureVendorServer { get; set; }

        public User User { get; set; }

        public GroupVO Group { get; set; }


        /// <summary>
        /// Compares by FeatureVendorServer, then User, then Group, moving on only on a tie. When
        /// this side is null and the other is not, it sorts after (returns 1), and two nulls tie. A
        /// non-null Group against a null one sorts first. obj must be a FeatureUserGroup, or the
        /// cast throws InvalidCastException.
        /// </summary>
        public int CompareTo(object obj)
        {
            FeatureUserGroup rhs = (FeatureUserGroup)obj;
            int result = 0;

            if (this.FeatureVendorServer != null)
                result = this.FeatureVendorServer.CompareTo(rhs.FeatureVendorServer);
            else result = rhs.FeatureVendorServer == null ? 0 : 1;

            if (result == 0)
            {
                if (User != null)
                {
                    result = User.CompareTo(rhs.User);
                    if (result == 0)
                    {
                        if (Group != null)
                        {
                            result = rhs.Group == null ? -1 : Group.CompareTo(rhs.Group);
                        }
                        else
                        {
                            result = rhs.Group == null ? 0 : 1;
                        }
                    }
                }
                else result = rhs.User == null ? 0 : 1;
            }

            return result;
        }
    }
}
