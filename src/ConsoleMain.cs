/*
 * Runs the service's start routine directly as a console program.
 */
namespace DMSServerStarter {
  static class ConsoleMain {
    static void Main() 
      {
				ServerStarterService serverStarterService = new ServerStarterService ();
				serverStarterService.DoStart ();

    	}
  }
} 
