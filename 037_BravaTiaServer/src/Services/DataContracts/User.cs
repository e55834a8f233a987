/*
 * Service-side view of a user, copied from the DAL User entity and ordered by ID, then by
 * username.
 */
namespace BravaTia.Server.Services.DataContracts
{
    using Server.DAL.Domain;
    using System;

    public class User : IComparable
    {
        public int ID { get; set; }
        public string Username { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Department { get; set; }
        public string DisplayName { get; set; }
        public string Title { get; set; }
        public string PhoneNumber { get; set; }
        public string Office { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public bool Enabled { get; set; }
        public string DefaultGroupName { get; set; }
        public string DefaultProjectName { get; set; }

        /// <summary>
        /// Orders by ID first and by Username only when the IDs are equal. obj must be a non-null
        /// User, or the cast and other.ID throw. For example, IDs 3 and 5 give a negative result,
        /// and two users with ID 3 named "ann" and "bob" fall back to culture-sensitive string
        /// order, also negative. When this Username is null, the result is 0 if the other is null
        /// too and 1 otherwise.
        /// </summary>
        public int CompareTo(object obj)
        {
            User other = (User)obj;
            int result = 0;

            result = this.ID.CompareTo(other.ID);

            if (result == 0)
            {
                if (this.Username != null)
                    result = this.Username.CompareTo(other.Username);
                else
                    result = other.Username == null ? 0 : 1;                
            }

            return result;
        }

        public static User CopyFrom(Server.DAL.Domain.User user)
        {
            User cUser = new User();
            // The entity's ID must be set, because .Value throws on a null ID.
            cUser.ID = user.ID.Value;           

            // The null-conditional reads leave the names null when the user has no default group
            // or project.
            cUser.DefaultGroupName = user.DefaultGroup?.GroupName;
            cUser.DefaultProjectName = user.DefaultProject?.ProjectName;
            cUser.Department = user.Department;
            cUser.Description = user.Description;
            cUser.DisplayName = user.DisplayName;
            cUser.Email = user.Email;
            // Enabled is true only for the character '1'; any other IsValid value maps to false.
            cUser.Enabled = user.IsValid == '1';
            cUser.FirstName = user.FirstName;
            cUser.LastName = user.LastName;
            cUser.Office = user.Office;
            cUser.PhoneNumber = user.PhoneNumber;
            cUser.Title = user.Title;
            cUser.Username = user.UserName;

            return cUser;
        }
    }
}
