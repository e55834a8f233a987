using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// Burn's managed host looks the application class up through this attribute.
[assembly: BootstrapperApplication(typeof(Server.Installer.Bootstrapper.Application))]
