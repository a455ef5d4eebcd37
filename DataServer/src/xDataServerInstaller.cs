/*
 * Installs the process as the Windows service xDataServer, running under LocalSystem with manual
 * start; RunInstaller(true) lets installation tools find this class.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DataServer
{
	[RunInstaller(true)]
	public class xDataServerInstaller : Installer
	{
		private IContainer components = null;

		public xDataServerInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();

			ServiceProcessInstaller process_ = new ServiceProcessInstaller();
			 ServiceInstaller service_ = new ServiceInstaller();
			process_.Account = ServiceAccount.LocalSystem;
			service_.DisplayName = "FENVELIX-xDataServer";
			service_.StartType   = ServiceStartMode.Manual;
			// Must equal the ServiceName set in xDataServer's InitializeComponent so the installed
			// service maps to that ServiceBase.
			service_.ServiceName = "xDataServer";
			Installers.Add(process_);
			Installers.Add(service_);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
	}
}
