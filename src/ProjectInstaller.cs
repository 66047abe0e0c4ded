using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DMSServerStarter
{
  /// <summary>
  /// Hier werden die Installation-Prozesse angelegt und konfiguriert
  /// </summary>
  [RunInstaller(true)]
  public class ProjectInstaller : System.Configuration.Install.Installer
  {
    private System.ComponentModel.IContainer components;
    private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
    private System.ServiceProcess.ServiceInstaller serviceInstaller1;

    /// <summary>
    /// The installed ServiceName "DMSServer" must stay equal to the one set in
    /// ServerStarterService, or the installed entry will not match the service that ServiceBase.Run
    /// hosts. It runs as LocalSystem and starts automatically.
    /// </summary>
    public ProjectInstaller()
    {
      // This call is required by the Designer.
      InitializeComponent();
    }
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

    #region Component Designer generated code
		
    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller ();
      this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller ();
			// 
			// serviceProcessInstaller1
			// 
      this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
      this.serviceProcessInstaller1.Password = null;
      this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
      this.serviceInstaller1.Description = "Der DMSServer für KFZ3000PLUS. Implementiert Schnittstellen und Services rund um das Programmpaket - http://www.obdalor.de";
      this.serviceInstaller1.ServiceName = "DMSServer";
      this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
      this.Installers.AddRange(new System.Configuration.Install.Installer[] {
      this.serviceProcessInstaller1,
      this.serviceInstaller1});
    }
		
    #endregion
  }
}
