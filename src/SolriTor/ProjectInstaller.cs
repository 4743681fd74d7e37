/*
 * Registers the program as a Windows service, with settings from InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace SolriTor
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
