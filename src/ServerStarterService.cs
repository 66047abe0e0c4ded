/*
 * Windows service that reads the server's paths and options from one of two registry layouts,
 * checks the folders, then runs the selected worker's DoWork on its own thread. DoStart, reached
 * through OnStart, records problems in the Application event log and stops the service on any
 * failed check. The service stops from outside through OnStop or OnShutdown into ShutdownSystem,
 * or from the worker's exit callback DMSServerStopped. The stopping flag, set under lock(this),
 * lets only the first of these act. A debug log file is written only when the registry flags
 * enable it.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace DMSServerStarter {

	/// <summary>
	/// Das ist der Starter-Service
	/// </summary>
	public class ServerStarterService : ServiceBase {
    public static string VERSION = "1.5.0";
    //Der Thread in dem der Controller läuft

    private IServerStarterWorker serverStarterThreadWorker;
    /// <summary>
    /// Runs the worker's DoWork; ShutdownSystem joins it for up to 30 seconds.
    /// </summary>
    private Thread serverStarterThread;
    
    private bool debug = false;
    /// <summary>
    /// Set once, under lock(this), by whichever of DMSServerStopped and ShutdownSystem runs first;
    /// volatile keeps the value visible across the worker and service threads.
    /// </summary>
    private volatile bool stopping=false;
    private StreamWriter debugOut;
    
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Diagnostics.EventLog eventLog;
		
		/// <summary>
		/// Creating the event source needs rights to write the registry. The source and log are set
		/// afterwards, so WriteEntry goes to the Application log under DMSServer.
		/// </summary>
		public ServerStarterService ()
		{
			this.InitializeComponent ();
			// SessionEnded only writes log entries; it does not stop the worker.
			SystemEvents.SessionEnded += SessionEnded;
			//Das erzeugen der EventLog-Source könnte eine Exception erzeugen (aber dann nur beim ersten mal)
      if (!EventLog.SourceExists("DMSServer"))
        EventLog.CreateEventSource("DMSServer","Application");
      
      eventLog.Source="DMSServer";
			eventLog.Log = "Application";
      
      
		}
		
        /// <summary>
        /// debugOut exists only when bit 1 of the debug flags is set and BasePath exists, and only
        /// then is it used.
        /// </summary>
        private void DebugLog(string msg) {
          if (debug) {
            debugOut.WriteLine(DateTime.Now.ToString()+" "+msg);
          }
        }
        private void Log(string msg,EventLogEntryType type) {
          eventLog.WriteEntry(msg, type);
        }
        
          
        /// <summary>
        /// Stop() leads to OnStop and so to ShutdownSystem, which finds stopping already set and
        /// returns. It therefore neither signals nor joins the worker that has just reported its
        /// exit.
        /// </summary>
        private void DMSServerStopped(int exitCode) {
          if (exitCode != 0) {
            eventLog.WriteEntry("Der DMSServer wurde mit einem Fehler beendet. Der ExitCode war: "+exitCode.ToString()+". Der Dienst wird nun gestoppt", EventLogEntryType.Error);
          } else {
            eventLog.WriteEntry("Der DMSServer wurde normal beendet. Der Dienst wird nun gestoppt.", EventLogEntryType.Information);
          }
          
          lock(this) {
            if (!stopping) {
              stopping=true;
              Stop();
            }
          }          
        }
        
	
			/// <summary>
			/// Any exception, including an empty or missing path, yields false; where the platform has
			/// no ACLs (Mono on Linux), the folder must exist.
			/// </summary>
			private bool CheckFolderIsWriteable(string folderPath)
			{
				if (folderPath == null) return false;
				try
				{
					// Success in reading the access control list is taken as writeable; no write
					// is attempted.
					DirectorySecurity access = Directory.GetAccessControl(folderPath);
					return true;
				}
				catch (PlatformNotSupportedException)
				{
					// Mono on Linux has no ACLs: the folder's existence answers
					return Directory.Exists(folderPath);
				}
				catch (Exception ex)
				{
					//unauthorized to write in folder            
				}
				return false;
			}
			
			private int GetRegistryDWORD(string ValueName, int DefaultValue){
			
				int retval=DefaultValue;
				try {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\ObdaLor GmbH\\DMSServer",false);
						RegistryValueKind kind=rk.GetValueKind(ValueName);          
						if (kind==RegistryValueKind.DWord) {
							retval = Convert.ToInt32(rk.GetValue(ValueName, DefaultValue));
						}
						rk.Close();
					} catch(Exception err) {
					}
			
				return retval;
			}
			
			/// <summary>
			/// Public so the console entry point can call it outside the service controller. Each
			/// failed check writes an event log entry, calls Stop() and returns without creating a
			/// worker.
			/// </summary>
			public void DoStart()
			{
      
      string basePath = null;
      string repoPath = null;
      string javaHome = null;
      string fisRootPath = null;
      bool isCobol=false;
			string[] jvmArgs = null;
      int debugFlags = 0;
      bool javaDebug;
      
      /* Pürfe zuerst die RENDAREN Version */
      
      RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\RENDAREN-Dorradex GmbH");
      // When the first key exists, only that layout is used: javaHome stays null and debugFlags
      // stays 0, so debug logging is off and javaHome falls back to basePath\java.
      if (rk!=null) {
        isCobol=true;
        fisRootPath=(string) rk.GetValue("Root");
        if (fisRootPath == null || "".Equals(fisRootPath))
        {
          eventLog.WriteEntry("Die Angaben in der Registry waren unvollständig",EventLogEntryType.Error);
          rk.Close();
          Stop();
          return;
        }
        // Root "D:\fis" gives basePath "D:\fis\product\dmsserver" and repoPath
        // "D:\fis\product\dmsserver\repository"; the optional subkey below can replace both.
        basePath=fisRootPath+"\\product\\dmsserver";
        /* repoPath if AddDMSEntry happened! */
        repoPath=basePath+"\\repository";
        rk.Close();
        rk = Registry.LocalMachine.OpenSubKey("Software\\RENDAREN-Dorradex GmbH\\DMSServer");
        if (rk!=null) {
          String val = (string) rk.GetValue("BasePath");
          // Empty strings do not override the derived paths.
          if (val!=null && !"".Equals(val))
            basePath=val;
					val = (string) rk.GetValue("RepoPath");
					if (val!=null && !"".Equals(val))
						repoPath=val;
          /* Overide jvmArgs */
          jvmArgs = (string[]) rk.GetValue("JVMArgs");
          rk.Close();
        }
        
      } else {
  			rk = Registry.LocalMachine.OpenSubKey("Software\\ObdaLor GmbH\\DMSServer");
        if (rk == null)
          {
            eventLog.WriteEntry("Es konnte kein Registryeintrag gefunden werden",EventLogEntryType.Error);
            Stop();
            return;
          }
        
        basePath = (string) rk.GetValue("BasePath");
        repoPath = (string) rk.GetValue("RepoPath");
        javaHome = (string) rk.GetValue("JavaHome");
        jvmArgs = (string[]) rk.GetValue("JVMArgs");
        // A missing value counts as 0.
        debugFlags = Convert.ToInt32(rk.GetValue("debug",0));
			  rk.Close();
			}
      // Without its folder there is no debug log; the check of the base path below reports that.
      debug = (debugFlags&1) == 1 && Directory.Exists(basePath);
      javaDebug = (debugFlags&2) == 2;

			
      if (basePath == null || "".Equals(basePath))
        {
          eventLog.WriteEntry("Es konnte kein Registryeintrag für basePath gefunden werden",EventLogEntryType.Error);
          Stop();
          return;
        }
			
      if (debug) {
        // An older log is removed first; AutoFlush writes each line at once, so the file stays
        // current if the process ends abruptly.
        FileInfo debuglogfile=new FileInfo(basePath+"\\debuglog.txt");
        debuglogfile.Delete();
        debugOut=new StreamWriter(debuglogfile.FullName);
        debugOut.AutoFlush=true;
        eventLog.WriteEntry("Der Debugmodus wurde aktiviert",EventLogEntryType.Warning	);
      }
      if (javaDebug) {
        // DebugLog writes only when debug is on; the event log entry below is written regardless.
        DebugLog("JavaDebugging aktiviert! Eine externe Verbindung mit einem Java-Debugger auf Port 8000 ist nötig, sonst startet der Server nicht!");
        eventLog.WriteEntry("JavaDebugging aktiviert! Eine externe Verbindung mit einem Java-Debugger auf Port 8000  ist nötig, sonst startet der Server nicht!",EventLogEntryType.Warning);
      }
      
       
			// Defaults apply only to null values; in the first layout repoPath is already set, so
			// only javaHome can fall back here.
			if (repoPath == null)
        repoPath = basePath + "\\repository";
			if (javaHome==null)
        javaHome = basePath + "\\java";
        
      if (!CheckFolderIsWriteable(basePath)) {
        DebugLog("Der Basispfad "+basePath+" exisitert nicht, oder ist nicht beschreibbar");
        eventLog.WriteEntry("Der Basispfad "+basePath+" exisitert nicht, oder ist nicht beschreibbar",EventLogEntryType.Error);
        Stop();
        return;
      }
      if (!CheckFolderIsWriteable(repoPath)) {
        DebugLog("Das Repository "+repoPath+" exisitert nicht, oder ist nicht beschreibbar");
        eventLog.WriteEntry("Das Repository "+repoPath+" exisitert nicht, oder ist nicht beschreibbar",EventLogEntryType.Error);
        Stop();
        return;
        
      }
      
      // A missing Java folder is accepted only when javaupdate.zip is present in basePath; an
      // existing one must pass the access check.
      if (Directory.Exists(javaHome))
        {
          if (!CheckFolderIsWriteable(javaHome)) {
            DebugLog("Der Java-Pfad "+javaHome+" ist nicht beschreibbar");
            eventLog.WriteEntry("Der Java-Pfad "+javaHome+" ist nicht beschreibbar",EventLogEntryType.Error);
            Stop();
            return;
          }
        }
      else
        if (!File.Exists(basePath + "\\javaupdate.zip"))
          {
            DebugLog("Der Java-Pfad "+javaHome+" existiert nicht und es gibt keine javaupdate.zip im BasisPfad");
            eventLog.WriteEntry("Der Java-Pfad "+javaHome+" existiert nicht und es gibt keine javaupdate.zip im BasisPfad",EventLogEntryType.Error);
            Stop();
            return;
          }
        
			// Worker erzeugen
      if (isCobol){
        // The layout found decides the worker, and only the first layout passes fisRootPath.
        // Workers get javaDebug, not the debug-log flag, and jvmArgs may be null.
        serverStarterThreadWorker = new ServerStarterISCobolWorker(new Log(Log), new DebugLog(DebugLog), new DMSServerStoppedCallback(DMSServerStopped), fisRootPath, basePath,repoPath,javaHome,javaDebug,jvmArgs);
      } else {
        serverStarterThreadWorker = new ServerStarterACUCobolWorker(new Log(Log),new DebugLog(DebugLog),new DMSServerStoppedCallback(DMSServerStopped),basePath,repoPath,javaHome,javaDebug,jvmArgs);
      }
    
			// Erzeuge Thread
			serverStarterThread = new Thread(new ThreadStart(serverStarterThreadWorker.DoWork));

			// und starte ihn
			serverStarterThread.Start();

		}	
		
		/// <summary>
		/// Start arguments are ignored; all settings come from the registry.
		/// </summary>
		protected override void OnStart(string[] args) {
			DoStart();
		}
		
    
		/// <summary>
		/// Fährt den Server herunter
		/// </summary>
		private void ShutdownSystem () {
      // Only the first caller gets past this block; a stop that arrives after DMSServerStopped set
      // the flag returns here.
      lock(this) {
        if (stopping)
          return;
        stopping=true;
      }
      DebugLog("Fahre das System herunter");
      // The worker is null when DoStart returned before creating it, leaving nothing to stop.
      if (serverStarterThreadWorker == null)
        return;
      // When a normal shutdown cannot be started, the server is aborted and the thread is still
      // joined below.
      if (!serverStarterThreadWorker.InitializeShutdown())
        {
          DebugLog("Der Shutdown konnte nicht durchgeführt werden. Kille den Prozess");
          eventLog.WriteEntry("Der DMSServer konnte nicht normal herunter gefahren werden",EventLogEntryType.Error);
          serverStarterThreadWorker.AbortServer();
        }

			//Warte bis der Job beendet wurde
      DebugLog("Warten auf den Thread");
      // Waits up to 30000 ms; the thread is non-null here because DoStart creates it right after
      // the worker.
      if (!serverStarterThread.Join(30000))
        {
          DebugLog("Der Thread wurde nach 30 Sekunden nicht beendet. Kille den Prozess und breche den Thread ab.");
          eventLog.WriteEntry("Der Shutdown-Prozess wurde nach 30 Sekunden nicht erfolgreich durchgeführt",EventLogEntryType.Error);
          serverStarterThreadWorker.AbortServer();
          try {
            // Thread.Abort throws on runtimes that do not support it; any exception from it is
            // ignored, as the server was already aborted.
            serverStarterThread.Abort();
          }
          catch (Exception err) {
          }
        }
		}	

		protected override void OnStop() {
			ShutdownSystem();
		}
		
		/// <summary>
		/// Called at system shutdown because InitializeComponent sets CanShutdown.
		/// </summary>
		protected override void OnShutdown() {
			eventLog.WriteEntry("Das Dienst wird herunter gefahren, weil sich das System im Shutdown befindet",EventLogEntryType.Information);
			ShutdownSystem();
		}

		void SessionEnded(object sender, SessionEndedEventArgs e)
		{
			if (e.Reason == SessionEndReasons.Logoff) {
        this.DebugLog("SessionEnded: Der Benutzer meldet sich ab. Unter WindowsXP kann es passieren, dass der Process anschließend mit KILL beendet wird");
				eventLog.WriteEntry("Der Benutzer meldet sich ab",EventLogEntryType.Information);
      } else {
        this.DebugLog("SessionEnded: Das System wird herunter gefahren");
				eventLog.WriteEntry("Das System wird herunter gefahren",EventLogEntryType.Information);
      }
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Also closes the debug log writer opened in DoStart.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				if(debugOut != null)
				{
					debugOut.Close();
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
      this.eventLog = new System.Diagnostics.EventLog();
			((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
      this.CanShutdown = true;
			this.ServiceName = "DMSServer";
			((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
		}
		#endregion
  }
}
