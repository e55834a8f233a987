namespace RegistrationForm
{
    class Program
    {
        static void Main(string[] args)
        {
            // On .NET Framework, shell execute is the default, so the default browser opens this.
            try { System.Diagnostics.Process.Start("http://www.vendor.example/lp/software_registration.html"); }
            // Mono 6.8 finds xdg-open on PATH for a URL but never runs it (mono/mono#19836): call it by name.
            catch (System.ComponentModel.Win32Exception) { System.Diagnostics.Process.Start("xdg-open", "http://www.vendor.example/lp/software_registration.html"); }
        }
    }
}
