/*
 * Plain user-profile record implementing IUser, holding name, contact and organisational fields
 * plus the latest usage date.
 */
using System;
using BravaTia.Shared.Public;

namespace BravaTia.Shared.VO
{
    public class UserDetails : IUser
    {
      /// <summary>
      /// Leaves every string null and LatestUsageDate at DateTime.MinValue.
      /// </summary>
      public UserDetails()
      {
        
      }

      /// <summary>
      /// Only this constructor trims the user name, so " bob " is stored as "bob"; a null name
      /// stays null. The UserName setter stores values as given.
      /// </summary>
      public UserDetails(string username)
      {
        _userName = username?.Trim();
      }

      /// <summary>
      /// Fields are protected so derived types can read and set them directly; the properties below
      /// are plain pass-throughs with no validation.
      /// </summary>
      protected string _lastName;
      protected string _userName;
      protected string _firstName;
      protected string _displayName;
      protected string _title;
      protected string _department;
      protected string _phoneNumber;
      protected string _description;
      protected string _email;
      protected string _office;
      protected DateTime _latestUsageDate;
      protected bool _enabledChanged;

        public string LastName
        {
            get { return _lastName; }
            set { _lastName = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string DisplayName 
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set { _phoneNumber = value; }
        }
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        public string Department
        {
            get { return _department; }
            set { _department = value; }
        }
        public string Office
        {
            get { return _office; }
            set { _office = value; }
        }
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }
        public string FirstName
        {
            get { return _firstName; }
            set { _firstName = value; }
        }

        /// <summary>
        /// Virtual, unlike the other properties, so a derived type can override how the usage date
        /// is read or stored.
        /// </summary>
        public virtual DateTime LatestUsageDate
        {
            get { return _latestUsageDate; }
            set { _latestUsageDate = value; }
        }
    }
}
