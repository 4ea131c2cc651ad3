using System.Configuration.Install;
using System.ServiceProcess;
using System.Data.SQLite;
using System.IO;
using System.Management;

namespace VELVIVIO
{
	// Provide the ProjectInstaller class which allows 
	// the service to be installed by the Installutil.exe tool
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private ServiceProcessInstaller serviceProcessInstaller;
		private ServiceInstaller serviceInstaller;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		#region Component Designer generated code

		/// <summary>
		/// Required by designer
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		private void Dispose()
		{
			if ( components != null )
			{
				components.Dispose();
			}
		}

		#region METACODE
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller
			// 
			this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
			this.serviceProcessInstaller.Password = null;
			this.serviceProcessInstaller.Username = null;
			// 
			// serviceInstaller
			// 
			this.serviceInstaller.DisplayName = "DALMEVIA File Management Engine";
			this.serviceInstaller.ServiceName = "VELVIVIO";
			this.serviceInstaller.StartType = ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange( new System.Configuration.Install.Installer[] { 
                                                                                       this.serviceProcessInstaller, 
                                                                                       this.serviceInstaller} );

		}
		#endregion

		#endregion

		/// <summary>
		/// The components container is released only on explicit disposal; the finally block makes
		/// sure the base installer is disposed even if that release throws.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				try
				{
					this.Dispose();
				}
				finally
				{
					base.Dispose( disposing );
				}
			}
			else base.Dispose( disposing );
		}

	}
}
