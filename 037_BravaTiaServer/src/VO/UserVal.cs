using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// A user by ID and name, as bulk user updates (enable/disable) take them.
    /// </summary>
    public class UserVal
    {
        public int ID { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The user as a one-item collection, the form the bulk updates take; a user without an ID
        /// gives an empty one.
        /// </summary>
        public static ICollection<UserVal> From(User user)
        {
            var toRet = new List<UserVal>();
            if (user?.ID != null)
            {
                toRet.Add(new UserVal { ID = user.ID.Value, Name = user.UserName });
            }
            return toRet;
        }
    }
}
