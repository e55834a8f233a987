/*
 * Immutable holder for a customer's name, contact details, company and marketing-email choice; the
 * constructor copies each argument into a get-only property without any checks, so null or empty
 * values are kept as given.
 */
namespace OnlineLicenseGeneratorConsumer.DataParameters
{
    public class CustomerInfo
    {
        public CustomerInfo(string firstName, string lastName, string email, string phone, string company, bool isMarketingEmail)
        {
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            Phone = phone;
            Company = company;
            IsMarketingEmail = isMarketingEmail;
        }

        public string FirstName { get; }

        public string LastName { get; }

        public string Email { get; }

        public string Phone { get; }

        public string Company { get; }

        public bool IsMarketingEmail { get; }
    }
}
