namespace RegistrationForm
{
    class Program
    {
        static void Main(string[] args)
        {
            // On .NET Framework, shell execute is the default, so the default browser opens this.
            System.Diagnostics.Process.Start("http://www.vendor.example/lp/software_registration.html");
        }
    }
}
