/*
 * Marked RunInstaller(true), so installation tools run the LocalSystem, delayed automatic-start
 * service installers set up in InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.AccessControl;
using Microsoft.Win32;
namespace NetService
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
