using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.ComponentModel;

namespace DMSServerStarter
{
    public partial class ServerStarterService : ServiceBase
    {
        public static String VERSION = "1.5.0";

        private IServerStarterWorker serverStarterThreadWorker;
        private Thread serverStarterThread;

        private Boolean debug = false;

        /// <summary>
        /// Read and written only under lock(this), so the service stops once, whether the worker's
        /// callback or the service control manager triggers it first.
        /// </summary>
        private volatile Boolean stopping = false;

        private StreamWriter debugOut;

        public ServerStarterService()
        {
            InitializeComponent();
            // The SessionEnded handler below only writes log entries. It never stops the server.
            Microsoft.Win32.SystemEvents.SessionEnded += new Microsoft.Win32.SessionEndedEventHandler(SessionEnded);
            
            // Creating an event source needs administrative rights. It is registered once and then
            // reused on later starts.
            if (!EventLog.SourceExists("DMSServer"))
            {
                EventLog.CreateEventSource("DMSServer", "Application");
            }
            eventLog.Source = "DMSServer";
            eventLog.Log = "Application";
        }

        /// <summary>
        /// Writes only when bit 0 of the debug flags is set. debugOut exists only in that case.
        /// </summary>
        private void DebugLog(String msg)
        {
            if (debug)
            {
                debugOut.WriteLine(DateTime.Now.ToString() + " " + msg);
            }
        }

        private void Log(string msg, EventLogEntryType type)
        {
            eventLog.WriteEntry(msg, type);
        }

        /// <summary>
        /// Diese Methode wird vom Worker aufgerufen, wenn der DMSServer beendet wurde
        /// </summary>
        /// <param name="exitCode"></param>
        private void DMSServerStopped(int exitCode)
        {
            if (exitCode != 0)
            {
                eventLog.WriteEntry("Der DMSServer wurde mit einem Fehler beendet. Der ExitCode war: " + exitCode + ". Der Dienst wird nun gestoppt",EventLogEntryType.Error);
            }
            else
            {
                eventLog.WriteEntry("Der DMSServer wurde normal beendet. Der Dienst wird nun gestoppt.",EventLogEntryType.Information);
            }

            // Der Dienst wird beendet
            lock (this)
            {
                // DMSServerStopped sets the flag before calling Stop(). The OnStop ->
                // ShutdownSystem call it triggers then sees stopping and returns at once, so the
                // server is not asked to shut down a second time.
                if (stopping == false)
                {
                    stopping = true;
                    Stop();
                }
            }
        }

        /// <summary>
        /// Prüft, ob ein bestimmter Ordner existiert und beschreibbar ist
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private bool CheckFolderIsWriteable(String folderPath)
        {
            if (folderPath == null)
            {
                return false;
            }
            try
            {
                // Reading the ACL throws for a missing or inaccessible folder. Any exception, like
                // a null path, counts as failure. No test file is written.
                Directory.GetAccessControl(folderPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Methode, um eine DWord-Eintrag aus der Registry zu bekommen
        /// </summary>
        /// <param name="ValueName"></param>
        /// <param name="DefaultValue"></param>
        /// <returns></returns>
        private int GetRegistryDWORD(String ValueName, int DefaultValue)
        {
            int rv = DefaultValue;
            try
            {
                // If the key is missing, rk is null and GetValueKind throws. A missing value
                // throws as well. Both are caught and the default is returned.
                RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ObdaLor GmbH\\DMSServer", false);
                if (rk.GetValueKind(ValueName) == RegistryValueKind.DWord)
                {
                    rv = Convert.ToInt32(rk.GetValue(ValueName, DefaultValue));
                }
                rk.Close();
            }
            catch (Exception)
            {
                // Nichts tun, da der Registry-Eintrag nicht vorhanden ist.
            }
            return rv;
        }

        /// <summary>
        /// Perform the starting of the server
        /// </summary>
        public void DoStart()
        {
            String basePath = null;
            String repoPath = null;
			String javaPath = null;
            String rendarenRootPath = null;
            Boolean isRENDARENInstallation = false;

            String[] jvmArgs = null;

            int debugFlags = 0;
            Boolean javaDebug = false;

            // The mere presence of this key selects the ISCobol worker and the root-based default
            // paths.
            RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\RENDAREN-Dorradex GmbH", false);
            if (rk != null)
            {
                isRENDARENInstallation = true;
                rendarenRootPath = (String) rk.GetValue("Root");
                if (rendarenRootPath == null || "".Equals(rendarenRootPath))
                {
                    eventLog.WriteEntry("Die Angaben in der Registry waren unvollständig",EventLogEntryType.Error);
                    Stop();
                }
                // Example: Root "D:\app" gives base "D:\app\product\dmsserver" and repository
                // "D:\app\product\dmsserver\repository". The DMSServer subkey may override both
                // with non-empty values.
                basePath = rendarenRootPath + "\\product\\dmsserver";
                repoPath = basePath + "\\repository";
                rk.Close();

                rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\RENDAREN-Dorradex GmbH\\DMSServer", false);
                if (rk != null)
                {
                    String basePathRENDAREN = (String)rk.GetValue("BasePath");
                    if (basePathRENDAREN != null && !"".Equals(basePathRENDAREN))
                    {
                        basePath = basePathRENDAREN;
                    }
                    String repoPathRENDAREN = (String)rk.GetValue("RepoPath");
                    if (repoPathRENDAREN != null && !"".Equals(repoPathRENDAREN))
                    {
                        repoPath = repoPathRENDAREN;
                    }

                    // The cast requires a multi-string value. A missing value yields null. A value
                    // of another type throws here.
                    jvmArgs = (String[])rk.GetValue("JVMArgs");

                    rk.Close();
                }
            }
            else
            {
                rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\ObdaLor GmbH\\DMSServer", false);
                if (rk == null)
                {
                    eventLog.WriteEntry("Es konnte kein Registryeintrag gefunden werden", EventLogEntryType.Error);
                    Stop();
                    return;
                }

                basePath = (String)rk.GetValue("BasePath");
                repoPath = (String)rk.GetValue("RepoPath");
				javaPath = (String)rk.GetValue("JavaHome");

                jvmArgs = (String[])rk.GetValue("JVMArgs");
                // The debug flags are read only in this branch. Bit 0 enables the debug log file
                // and bit 1 enables Java debugging, so a value of 3 enables both.
                debugFlags = Convert.ToInt32(rk.GetValue("debug", 0));

                rk.Close();
            }

            debug = (debugFlags & 0x01) == 0x01;
            javaDebug = (debugFlags & 0x02) == 0x02;

            if (basePath == null || "".Equals(basePath))
            {
                eventLog.WriteEntry("Es konnte kein Registryeintrag für basePath gefunden werden",EventLogEntryType.Error);
                Stop();
            }

            if (debug)
            {
                // The debug log is deleted and recreated in the base path on every start.
                FileInfo logFile = new FileInfo(basePath + "\\debuglog.txt");
                logFile.Delete();
                debugOut = new StreamWriter(logFile.FullName);
                debugOut.AutoFlush = true;
                eventLog.WriteEntry("Der Debugmodus wurde aktiviert", EventLogEntryType.Warning);
            }

            if (javaDebug)
            {
                DebugLog("JavaDebugging aktiviert! Eine externe Verbindung mit einem Java-Debugger auf Port 8000 ist nötig, sonst startet der Server nicht!");
                eventLog.WriteEntry("JavaDebugging aktiviert! Eine externe Verbindung mit einem Java-Debugger auf Port 8000  ist nötig, sonst startet der Server nicht!", EventLogEntryType.Warning);
            }

            // Only null falls back to the default. An empty string is kept as it is.
            if (repoPath == null)
            {
                repoPath = basePath + "\\repository";
            }

			if(javaPath == null) 
			{
				javaPath = basePath + "\\java"; 
			}

            if (!CheckFolderIsWriteable(basePath))
            {
                DebugLog("Der Basispfad " + basePath + " exisitert nicht, oder ist nicht beschreibbar");
                eventLog.WriteEntry("Der Basispfad " + basePath + " exisitert nicht, oder ist nicht beschreibbar", EventLogEntryType.Error);
                Stop();
            }

            if (!CheckFolderIsWriteable(repoPath))
            {
                DebugLog("Das Repository " + repoPath + " exisitert nicht, oder ist nicht beschreibbar");
                eventLog.WriteEntry("Das Repository " + repoPath + " exisitert nicht, oder ist nicht beschreibbar",EventLogEntryType.Error);
                Stop();
            }

            // A missing Java folder is accepted as long as javaupdate.zip lies in the base path.
            if (Directory.Exists(javaPath))
            {
                if (!CheckFolderIsWriteable(javaPath))
                {
                    DebugLog("Der Java-Pfad " + javaPath + " ist nicht beschreibbar");
                    eventLog.WriteEntry("Der Java-Pfad " + javaPath + " ist nicht beschreibbar", EventLogEntryType.Error);
                    Stop();
                }
            }
            else
            {
                if (!File.Exists(basePath + "\\javaupdate.zip"))
                {
                    DebugLog("Der Java-Pfad " + javaPath + " existiert nicht und es gibt keine javaupdate.zip im BasisPfad");
                    eventLog.WriteEntry("Der Java-Pfad " + javaPath + " existiert nicht und es gibt keine javaupdate.zip im BasisPfad", EventLogEntryType.Error);
                    Stop();
                }
            }

            if (isRENDARENInstallation)
            {
                serverStarterThreadWorker = new ServerStarterISCobolWorker(new Log(Log),
                    new DebugLog(DebugLog), new DMSServerStoppedCallback(DMSServerStopped),
                    rendarenRootPath, basePath, repoPath, javaPath, javaDebug, jvmArgs);
            }
            else
            {
                serverStarterThreadWorker = new ServerStarterACUCobolWorker(new Log(Log),
                    new DebugLog(DebugLog), new DMSServerStoppedCallback(DMSServerStopped),
                    basePath, repoPath, javaPath, javaDebug, jvmArgs);
            }

            // The worker runs on its own thread so OnStart can return to the service control
            // manager while the server runs.
            serverStarterThread = new Thread(new ThreadStart(serverStarterThreadWorker.DoWork));
            serverStarterThread.Start();            
        }

        protected override void OnStart(String[] args)
        {
            DoStart();
        }

        private void ShutdownSystem()
        {
            // The flag is shared with DMSServerStopped. Whichever path sets it first owns the
            // shutdown.
            lock(this)
            {
                if (stopping)
                {
                    return;
                }
                stopping = true;
            }
            DebugLog("Fahre das System herunter");

            // Null when DoStart returned before a worker was created.
            if (serverStarterThreadWorker == null)
            {
                return;
            }
            // Zunaechst versuchen wir ein geregelten Shutdown herbei zu fuehren
            if (!serverStarterThreadWorker.InitializeShutdown())
            {
                // Beim geregelten Shutdown ist ein fehler aufgetreten. Wir versuchen den Prozess hart herunter zu fahren
                DebugLog("Der Shutdown konnte nicht durchgeführt werden. Kille den Prozess");
                eventLog.WriteEntry("Der DMSServer konnte nicht normal herunter gefahren werden",EventLogEntryType.Error);
                serverStarterThreadWorker.AboardServer();
            }

            DebugLog("Warten auf den Thread");
            // Waits up to 30 s for DoWork to finish, including its final callback.
            if (!serverStarterThread.Join(30000))
            {
                DebugLog("Der Thread wurde nach 30 Sekunden nicht beendet. Kille den Prozess und breche den Thread ab.");
                eventLog.WriteEntry("Der Shutdown-Prozess wurde nach 30 Sekunden nicht erfolgreich durchgeführt",EventLogEntryType.Error);
                serverStarterThreadWorker.AboardServer();
                try
                {
                    // Abort can throw if the thread ends meanwhile. That exception is ignored.
                    serverStarterThread.Abort();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Wird beim normalen Dienststopp ausgeführt
        /// </summary>
        protected override void OnStop()
        {
            ShutdownSystem();
        }

        /// <summary>
        /// Wird bei einem "richtigen" Shutdown ausgeführt
        /// </summary>
        protected override void OnShutdown()
        {
            eventLog.WriteEntry("Das Dienst wird herunter gefahren, weil sich das System im Shutdown befindet",EventLogEntryType.Information);
            ShutdownSystem();
        }

        /// <summary>
        /// Wird bei einem Loff/Shutdown ausgeführt
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SessionEnded(Object sender, SessionEndedEventArgs e)
        {
            if (e.Reason == SessionEndReasons.Logoff)
            {
                DebugLog("SessionEnded: Der Benutzer meldet sich ab. Unter WindowsXP kann es passieren, dass der Process anschließend mit KILL beendet wird");
                eventLog.WriteEntry("Der Benutzer meldet sich ab", EventLogEntryType.Information);
            }
            else
            {
                DebugLog("SessionEnded: Das System wird herunter gefahren");
                eventLog.WriteEntry("Das System wird herunter gefahren", EventLogEntryType.Information);
                
            }
        }
    }
}
