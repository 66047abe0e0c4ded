/*
 * Entry point that hands a ServerStarterService to the service controller.
 */
using System.ServiceProcess;


namespace DMSServerStarter {
  static class ServiceMain {
    static void Main() 
      {
				ServiceBase.Run(new ServiceBase[] { new ServerStarterService() });
    	}
  }
} 
