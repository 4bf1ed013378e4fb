/*
 * RunInstaller marks this class for the install tools; the service settings are built in
 * InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace RevampBrasavikService
{
	[RunInstaller(true)]
	public partial class ProjectInstaller : System.Configuration.Install.Installer
	{
		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
