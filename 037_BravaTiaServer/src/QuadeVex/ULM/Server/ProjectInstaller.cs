/*
 * Registers the designer-configured service installers so installation tools pick up this
 * assembly's Windows service.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace QuadeVex.ULM.Server
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
