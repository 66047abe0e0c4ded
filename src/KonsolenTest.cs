/*
 * Console test harness that mirrors the service's start and stop sequence, with console output
 * instead of event log entries. Test reads the paths and debug flag from the registry and reports
 * folders that fail the access check. It then runs a ServerStarterACUCobolWorker on its own
 * thread, sleeps ten seconds and asks the worker to shut down. If that fails, or the thread has
 * not ended within 30 seconds, it aborts the server. EntpackTest separately extracts a fixed
 * archive.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.Win32;
using DMSServerStarter;

namespace DMSServerStarter {

class KonsolenTest
  {
    public  static void EntpackTest () {
      // Paths are fixed; each entry read from the archive's central directory is written below the
      // fixed unpack folder under its stored name.
      using (ZipStorer z = ZipStorer.Open ("c:\\tmp\\test.zip", FileAccess.Read)) {
        foreach (ZipStorer.ZipFileEntry e in z.ReadCentralDir ()) {
          z.ExtractFile (e, "c:\\tmp\\unpack\\"+e.FilenameInZip);
        }
      }
    }
    
    private static bool CheckFolderIsWriteable(string folderPath)
    {
        if (folderPath == null) return false;
        try
        {
            // Reading the access control list is the whole check. Only UnauthorizedAccessException
            // becomes false; any other exception propagates to the caller.
            DirectorySecurity access = Directory.GetAccessControl(folderPath);
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            //unauthorized to write in folder            
        }
        return false;
    }
    
    private static int GetRegistryDWORD(string ValueName, int DefaultValue){
    
    	int retval=DefaultValue;
			try {
					// A missing key or value raises an exception that is caught and printed, and
					// the default is returned.
					using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\ObdaLor\\DmsServer",false)) {
					RegistryValueKind kind=rk.GetValueKind(ValueName);          
					// Values of any other kind leave the default in place.
					if (kind==RegistryValueKind.DWord) {
						retval = Convert.ToInt32(rk.GetValue(ValueName, DefaultValue));
					}
					rk.Close();
					}
				} catch(Exception err) {
          System.Console.Out.WriteLine(err.Message);
				}
    
    	return retval;
    }
    
    public static void Test () {
      		
			RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\ObdaLor\\DmsServer");
      if (rk == null) {
        System.Console.Out.WriteLine("Es konnte kein Registryeintrag gefunden werden");
        return;
      }
			string basePath = (string) rk.GetValue("BasePath");
			string repoPath = (string) rk.GetValue("RepoPath");
			string javaHome = (string) rk.GetValue("JAVAHome");
			// Any positive DWORD enables debug mode; a missing value means off.
			bool debug = (GetRegistryDWORD("debug",0)>0);
			rk.Close();
			
      // This only prints and the run continues, so with a null basePath the defaults below become
      // "\repository" and "\java".
      if (basePath == null || "".Equals(basePath))
        {
          System.Console.Out.WriteLine("Es konnte kein Registryeintrag für basePath gefunden werden");
        }
			
			if (repoPath == null)
				repoPath = basePath + "\\repository";
			if (javaHome==null)
				javaHome = basePath + "\\java";
      
      if (!CheckFolderIsWriteable(basePath)) {
        System.Console.Out.WriteLine("Der Basispfad "+basePath+" exisitert nicht, oder ist nicht beschreibbar");
      }
      if (!CheckFolderIsWriteable(repoPath)) {
        System.Console.Out.WriteLine("Das Repository "+repoPath+" exisitert nicht, oder ist nicht beschreibbar");
      }
      if (!CheckFolderIsWriteable(javaHome)) {
        System.Console.Out.WriteLine("Der Java-Pfad "+javaHome+" exisitert nicht, oder ist nicht beschreibbar");
      }
      if (debug) {
        System.Console.Out.WriteLine("Der Debugmodus wurde aktiviert");
      }
      IServerStarterWorker serverStarterThreadWorker;

      // No event log delegate is passed and Logger serves as the debug log. The registry debug
      // flag goes where the service passes its Java debugging flag, and jvmArgs is null.
      serverStarterThreadWorker = new ServerStarterACUCobolWorker(null,new DebugLog(Logger),new DMSServerStoppedCallback(DMSServerStopped),basePath,repoPath,javaHome,debug,null);
    
			// Erzeuge Thread
			Thread serverStarterThread = new Thread(new ThreadStart(serverStarterThreadWorker.DoWork));

			// und starte ihn
			serverStarterThread.Start();
      System.Console.WriteLine("Penne 10s und fahre dann herunter");
      Thread.Sleep(10000);
      System.Console.WriteLine("Shutdown");
      // If shutdown cannot be initiated, the server is aborted and the method returns without
      // joining the thread.
      if (!serverStarterThreadWorker.InitializeShutdown()) {
        System.Console.WriteLine("Der DMSServer konnte nicht normal herunter gefahren werden");
        serverStarterThreadWorker.AbortServer();
        return;
      }
      // Gives the worker 30 seconds to finish after a successful shutdown request.
      if (!serverStarterThread.Join(30000)) {
        System.Console.WriteLine("Der Shutdown-Prozess wurde nach 30 Sekunden nicht erfolgreich durchgeführt");
        serverStarterThreadWorker.AbortServer();
      }
    }	

    private static void DMSServerStopped(int exitCode) {
      System.Console.Out.WriteLine("Der DMSServer wurde mit dem ExitCode "+exitCode.ToString()+" beendet");
    }
    
    private static void Logger(string msg) {
      System.Console.Out.WriteLine(msg);
    }

    private static void Log(string msg, EventLogEntryType type) {
      System.Console.Out.WriteLine(msg);
    }
  }
}
