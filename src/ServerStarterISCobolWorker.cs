/*
 * Runs a Java server process from a worker thread and restarts it according to how it ended.
 * DoWork loops: it calls Update, then StartServer builds a java.exe command line with GetStartCmd,
 * sets the environment and redirected streams, waits for the process and returns its exit code;
 * the loop then ends, restarts at once or waits before restarting, depending on the stop flag, the
 * out-of-memory flag and the code. Other threads call InitializeShutdown to ask for a stop over a
 * local TCP connection, or AbortServer to kill the process. lockObject guards the stop flag and
 * process creation, and is the monitor that a shutdown pulses to cut short a restart delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DMSServerStarter
{
    class ServerStarterISCobolWorker : AbstractServerStarterWorker, IServerStarterWorker
    {
        /// <summary>
        /// Root directory under which product\kfz3000 is built; that path becomes the working
        /// directory, the source of both config file variables and a PATH and java.library.path
        /// entry.
        /// </summary>
        private String rendarenRoot;

        /// <summary>
        /// Created under lockObject in StartServer and set to null after a normal exit;
        /// InitializeShutdown and AbortServer read it without the lock, so null means no server is
        /// running.
        /// </summary>
        private Process dmsServerProcess;
        // Markiert, dass der DMSServer gestoppt wird
        private volatile Boolean stopping = false;

        /// <summary>
        /// Guards the check of stopping against process creation and restart decisions; DoWork
        /// waits on it during restart delays and InitializeShutdown pulses it to end such a wait
        /// early.
        /// </summary>
        private Object lockObject = new Object();

        #region Konstruktor

        /// <summary>
        /// Passes the shared settings to the base class and only stores rendarenRoot itself.
        /// </summary>
        public ServerStarterISCobolWorker(Log windowsLog, DebugLog debugLog, DMSServerStoppedCallback callback, String rendarenRoot, 
              String basePath, String repoPath, 
              String javaHome, Boolean javaDebug,
              String[] jvmArgs) : 
            base (windowsLog, debugLog, callback, basePath, repoPath, javaHome, javaDebug, jvmArgs)    
        {
            this.rendarenRoot = rendarenRoot;

            debugLog("RENDAREN-Root: " + rendarenRoot);
            debugLog("BasePath: " + basePath);
            debugLog("RepoPath: " + repoPath);
            debugLog("JavaHome: " + javaHome);
            debugLog("JavaDebugging: " + javaDebug);
            // Shows only whether a pass is set, as eight asterisks, or an empty value.
            debugLog("ServerStarterPass: " + (String.IsNullOrEmpty(serverStarterPass) ? "" : "********"));
        }
        #endregion        

        /// <summary>
        /// Erzeugt die Befehlszeile für den Serverstart
        /// </summary>
        /// <returns></returns>
        private String GetStartCmd(String kfz3000BasePath)
        {
            List<String> cp = new List<String>();

            // The classpath gets one wildcard entry for each directory that listDirectoryTree
            // returns for lib, so jars in nested folders are loaded without naming each one.
            DirectoryInfo dmsServerLibDir = new DirectoryInfo(dmsServerBasePath + "\\lib");
            List<DirectoryInfo> dmsServerLibDirs = listDirectoryTree(dmsServerLibDir);

            cp.Add(dmsServerBasePath);
            cp.Add(dmsServerBasePath + "\\DMSServer.jar");

            foreach (DirectoryInfo subDir in dmsServerLibDirs)            
            {
                cp.Add(subDir.FullName + "\\*");
            }

            debugLog("ClassPath: " + String.Join(";", cp.ToArray()));

            // The user arguments are joined only for substring tests: a default is added only if
            // no argument contains its key text, so for example "-Xmx2g" suppresses the default
            // "-Xmx1024m".
            String jvmArgStr = jvmArgs != null ? String.Join(" ", jvmArgs) : "";

            List<String> jvmArgsList = new List<String>();
            if (!jvmArgStr.Contains("-Xmx"))
            {
                jvmArgsList.Add("-Xmx1024m");
            }

            // The quote opened here is closed at the end of the next step, so the whole -D option
            // stays one argument even if the paths hold spaces; with base B and product path P the
            // result is "-Djava.library.path=B\lib;P\bin".
            String libPath = "\"-Djava.library.path=" + dmsServerBasePath + "\\lib";
            if (kfz3000BasePath != null)
            {
                libPath = libPath + ";" + kfz3000BasePath + "\\bin";
            }
            jvmArgsList.Add(libPath + "\"");

            // With suspend=y the JVM waits on port 8000 for a debugger to attach before the server
            // code runs.
            if (javaDebug)
            {
                if (!jvmArgStr.Contains("-Xdebug"))
                {
                    jvmArgsList.Add("-Xdebug");
                }
                if (!jvmArgStr.Contains("-Xnoagent"))
                {
                    jvmArgsList.Add("-Xnoagent");
                }
                if (!jvmArgStr.Contains("-Djava.compiler"))
                {
                    jvmArgsList.Add("-Djava.compiler=NONE");
                }
                if (!jvmArgStr.Contains("-Xrunjdwp:transport"))
                {
                    jvmArgsList.Add("-Xrunjdwp:transport=dt_socket,server=y,suspend=y,address=8000");
                }
            }

            if (!jvmArgStr.Contains("HeapDumpOnOutOfMemoryError"))
            {
                jvmArgsList.Add("-XX:+HeapDumpOnOutOfMemoryError");
            }
            // Added whenever the base class has set it, without checking the user arguments.
            if (heapDumpJvmArgument != null)
            {
                jvmArgsList.Add(heapDumpJvmArgument);
            }
            if (!jvmArgStr.Contains("ExitOnOutOfMemoryError"))
            {
                jvmArgsList.Add("-XX:+ExitOnOutOfMemoryError");
            }

            // User arguments come after the defaults, and all of them are added in their given
            // order.
            if (jvmArgs != null)
            {
                foreach (String arg in jvmArgs)
                {
                    jvmArgsList.Add(arg);
                }
            }



            // The result is only the argument string for java.exe: JVM options, then -cp with the
            // semicolon-joined classpath in quotes, then the main class.
            String startCmd = String.Join(" ", jvmArgsList) + " -cp \"" + 
                    String.Join(";", cp.ToArray()) + "\" de.dmsserver.core.Server";

            debugLog("Die Befehlszeile lautet: " + startCmd);

            return startCmd;
        }

        /// <summary>
        /// Startet den DMSServer
        /// </summary>
        /// <returns></returns>
        private int StartServer()
        {
            String kfz3000DocRootPath = rendarenRoot + "\\product\\kfz3000";

            // Checking stopping and creating the process under one lock means a shutdown requested
            // before this point is seen here and no new process is created.
            lock(lockObject)
            {
                // A stop requested during the update starts no server; DoWork then ends the loop.
                if (stopping)
                {
                    return 0;
                }
                dmsServerProcess = new Process();
            }
            // Hands the new process to the base class before it starts; DoWork later reads
            // outOfMemoryExit to choose the restart path.
            PrepareOutOfMemoryMonitoring(dmsServerProcess);

            dmsServerProcess.StartInfo.FileName = javaHome + "\\bin\\java.exe";
            // Shell execution must be off for the redirected streams and the custom environment
            // variables to take effect.
            dmsServerProcess.StartInfo.UseShellExecute = false;
            dmsServerProcess.StartInfo.Arguments = GetStartCmd(kfz3000DocRootPath);
            
            if(kfz3000DocRootPath != null)
            {
                dmsServerProcess.StartInfo.WorkingDirectory = kfz3000DocRootPath;
            }
            // Jetzt noch die Umgebungsvariablen anpassen
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER", "DMSServerStarter.NET");
            // These variables hand the started server its starter identity, pass, base and
            // repository paths and both config file paths.
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER_VERSION", ServerStarterService.VERSION);
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER_PASS", serverStarterPass);
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("DMSSERVER_BASE", dmsServerBasePath);
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("DMSSERVER_REPO", dmsServerRepoPath);
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("QPRCFG", kfz3000DocRootPath + "\\srv-qpr.cfg");
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("SP2CFG", kfz3000DocRootPath + "\\srv-sp2.cfg");
            // PATH is replaced, not extended: the server sees only the system root, system32, the
            // Java bin and the product bin directories.
            dmsServerProcess.StartInfo.EnvironmentVariables["PATH"] =
                    	      Environment.GetEnvironmentVariable("SystemRoot") + ";" +
                    	      Environment.GetEnvironmentVariable("SystemRoot") + "\\system32;" +
                              javaHome + "\\bin\\;" +
                              kfz3000DocRootPath + "\\bin\\";

            // StartAndWaitForServer drains both streams into the redirectors while the process
            // runs.
            dmsServerProcess.StartInfo.RedirectStandardOutput = true;
            dmsServerProcess.StartInfo.RedirectStandardError = true;

            debugLog("StartInfo.FileName = " + dmsServerProcess.StartInfo.FileName);
            debugLog("StartInfo.Arguments = " + dmsServerProcess.StartInfo.Arguments);
            debugLog("StartInfo.WorkingDirectory = " + dmsServerProcess.StartInfo.WorkingDirectory);
            debugLog("Environment:");
            // Lists every variable for the debug log, masking the pass whatever the case of its
            // name.
            foreach (String name in dmsServerProcess.StartInfo.EnvironmentVariables.Keys)
            {
                String value = dmsServerProcess.StartInfo.EnvironmentVariables[name];
                if ("SERVERSTARTER_PASS".Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = "********";
                }
                debugLog("\t" + name + ": " + value);
            }
            debugLog("");

            debugLog("Der DMSServer wird gestartet...");
            windowsLog("Der DMSServer wird gestartet...",EventLogEntryType.Information);


            // Vorbelegen, falls der Prozess nicht gestartet werden kann.
            Int32 exitCode = 1;

            try
            {
                // Blocks until the process ends; if starting or waiting throws, the preset exit
                // code 1 is returned and DoWork handles it as an unknown error.
                exitCode = StartAndWaitForServer(dmsServerProcess);

                // Cleared so InitializeShutdown and AbortServer treat the server as not running
                // between restarts.
                dmsServerProcess.Dispose();
                dmsServerProcess = null;
            }
            catch (Exception e)
            {
                debugLog("Fehler beim Ausführen des Prozesses (" + e.GetType() + "): " + e.Message);
                debugLog("Stacktrace des Fehlers: " + e.StackTrace);
                windowsLog("Fehler beim Ausführen des Prozesses (" + e.GetType() + "): " + e.Message,EventLogEntryType.Error);
                windowsLog("Stacktrace des Fehlers: " + e.StackTrace,EventLogEntryType.Error);
            }
            return exitCode;
        }

		/// <summary>
		/// Initialisiert den Shutdown des DMSServers, um den normal herunter zu fahren.
		/// </summary>
		/// <returns>True, wenn der Shutdown erfolgreich initialisiert wurde. Das heißt, dass er 
		///          durchgeführt werden wird. False, wenn der Shutdown auf grund eines 
		///          Fehlers nicht durchgeführt werden kann.</returns>
		public Boolean InitializeShutdown()
		{
            debugLog("Stoppe den DMSServer...");
            
            // stopping is set only once; a second call returns true at once without contacting the
            // server again.
            lock(lockObject)
            { 
                if (stopping)
                {
                    // Der Shutdown ist bereits initialisiert worden.
                    return true;
                }
                stopping = true;
                // Wakes DoWork if it is in a restart delay, so the delayed restart is dropped and
                // the loop ends.
                Monitor.Pulse(lockObject);
            }

            // Null means the server is between runs; DoWork sees stopping and ends without
            // starting another process.
            if(dmsServerProcess == null)
            {
                // Der Prozess ist zur Zeit nicht aktiv
                return true;
            }

			// The line protocol is a greeting "+OK", "auth" answered by "+OK", user and pass
			// answered by a reply starting with "+", then "shutdown" answered by a reply starting
			// with "+"; any other reply returns false.
			Socket s = null;
			try 
			{
                // Eine Socket-Verbindung erzeugen
                String serverIP = "127.0.0.1";
                // Always the loopback address and this fixed port; a refused connection throws and
                // ends in the catch below, which returns false.
                Int32 serverPort = 37268;
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(serverIP), serverPort);

                s = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                s.Connect(ep);
                if (!s.Connected)
                {
                    return false;
                }
                NetworkStream ns = new NetworkStream(s);
                StreamReader sr = new StreamReader(ns);
                StreamWriter sw = new StreamWriter(ns);
                // AutoFlush sends each command as soon as it is written, before the matching
                // ReadLine waits for the answer.
                sw.AutoFlush = true;
                
                String result = sr.ReadLine();
                debugLog("connect: " + result);
                if (!("+OK".Equals(result)))
                {
                    return false;
                }

                sw.WriteLine("auth");
                result = sr.ReadLine();
                debugLog("auth: " + result);
                if (!("+OK".Equals(result)))
                {
                    return false;
                }

                sw.WriteLine("user ServerStarter");
                // Both login lines are sent before one reply is read.
                sw.WriteLine("pass " + serverStarterPass);
                result = sr.ReadLine();
                debugLog("login: " + result);
                // If the server closes the connection, ReadLine returns null and StartsWith
                // throws, which the catch turns into false.
                if (!(result.StartsWith("+")))
                {
                    return false;
                }

                sw.WriteLine("shutdown");
                result = sr.ReadLine();
                debugLog("shutdown: " + result);
                if (!(result.StartsWith("+")))
                {
                    return false;
                }

                return true;
            }
			catch(Exception) 
			{
                return false;
			}
            finally
            {
				// Runs on every return path, including the early false returns; an error while
				// closing is ignored so it cannot replace the result.
				if(s != null) 
				{
					try
					{
						s.Close();
					}
					catch(Exception) {}
				}
			}
		}

		/// <summary>
		/// Killt den DMSServer hart.
		/// </summary>
		public void AbortServer()
		{
			// A local copy, because the worker thread clears the field when the server has exited.
			Process process = dmsServerProcess;
			// Does not set stopping, so after the kill DoWork decides from the exit code as for
			// any other end.
			if(process != null)
            {
                debugLog("Töte den DMSServer-Prozess");
				try
				{
					process.Kill();
				}
				catch(InvalidOperationException) {} // not started, already exited or disposed
            }
		}
        

        /// <summary>
        /// Perform the update and starting of the server
        /// </summary>
        /// <returns></returns>
        public void DoWork()
        {
            // The loop runs until a stop, a final exit code, too many failures or a thread abort,
            // and only then reaches the redirector cleanup and the callback.
            Boolean repeat = true;
            Int32 exitCode = 0;
            int errorCount = 0;

            // With this limit the failure backoff is 5 seconds after the first failure, then 1, 2,
            // … 9 minutes as errorCount rises from 1 to 9; the eleventh failure in a row, with
            // errorCount at 10, ends the loop.
            int MAX_RESTARTS = 10;

            while (repeat)
            {
                try
                {
                    // Update immer vor dem Start ausfuehren, bevor ein potentiell neues Startscript geladen wird
                    Update();

                    // Returns 0 without starting anything if a stop was already requested, which
                    // the stopping branch below turns into the end of the loop.
                    exitCode = StartServer();

                    // The decision runs under the lock, so stopping cannot change between its
                    // check and Monitor.Wait, and Wait releases the lock so InitializeShutdown can
                    // pulse.
                    lock(lockObject)
                    {
                        if(stopping)
                        {
                            repeat = false;
                        }
                        else if (outOfMemoryExit)
                        {
                            // The base class gets the lock and a check of stopping and returns
                            // whether the loop goes on.
                            repeat = RestartAfterOutOfMemory(lockObject, () => stopping);
                        }
                        else if (exitCode == 100)
                        {
                            debugLog("Der DMSServer wurde für einen Neustart gestoppt");
                            this.windowsLog("Der DMSServer wurde für einen Neustart gestoppt",EventLogEntryType.Information);
                            // Only exit code 100 resets errorCount, so failures separated by other
                            // exits keep adding to the backoff.
                            errorCount = 0;
                            repeat = true;
                        }
                        else if (exitCode == 99 || exitCode == 1)
                        {
                            // Both 99 and 1 count as unknown errors, which includes a process that
                            // could not be started at all.
                            int waitTime = 0;
                            Boolean doWait = false;

                            if(errorCount == 0)
                            {
                                debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer wird neu gestartet.");
                                this.windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer wird neu gestartet.",EventLogEntryType.Warning);
                                repeat = true;
                                doWait = true;
                                waitTime = 5000;
                            }
                            else if (errorCount < MAX_RESTARTS)
                            {
                                debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Dies ist bereits " + errorCount + " mal vorgekommen. Der DMSServer wird mit einer Verzögerung von " + (errorCount == 1 ? "1 Minute" : errorCount + " Minuten") + " neu gestartet.");
                                this.windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Dies ist bereits " + errorCount + " mal vorgekommen. Der DMSServer wird mit einer Verzögerung von " + (errorCount == 1 ? "1 Minute" : errorCount + " Minuten") + " neu gestartet.",EventLogEntryType.Warning);
                                repeat = true;
                                doWait = true;
                                waitTime = 60000 * errorCount;
                            }
                            else
                            {
                                debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer konnte nach " + MAX_RESTARTS + " Versuchen nicht erfolgreich gestartet werden. Der Startprozess wird nun abgebrochen");
                                this.windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer konnte nach " + MAX_RESTARTS + " Versuchen nicht erfolgreich gestartet werden. Der Startprozess wird nun abgebrochen",EventLogEntryType.Error);
                                doWait = false;
                                repeat = false;
                            }
                            if(doWait)
                            {
                                // Returns after the timeout or as soon as InitializeShutdown
                                // pulses the lock; stopping tells which case happened.
                                Monitor.Wait(lockObject,waitTime);
                                // Ein Neustart für den Dienst wurde angefordert. Wir müssen checken, ob zwischendurch nicht ein Neustart/Herunterfahren angefordert wurde, oder,
                                // ob der Dienst abgebrochen werden soll.
                                if (!stopping)
                                {
                                    // errorCount rises only after a delay that ran to its end, so
                                    // it picks both the next delay and the cutoff.
                                    errorCount++;
                                }
                                else
                                {
                                    debugLog("Der Neustart des DMSServers mit Verzögerung wurde unterbrochen.");
                                    // A shutdown during the delay ends the loop and the callback
                                    // receives 0.
                                    exitCode = 0;
                                    repeat = false;
                                }
                            }
                        }
                        else 
                        {
                            // Any other exit code ends the loop; only 0 is logged as a normal end.
                            if (exitCode == 0)
                            {
                                debugLog("Der DMSServer wurde normal beendet");
                                this.windowsLog("Der DMSServer wurde normal beendet",EventLogEntryType.Information);
                            }
                            else
                            {
                                debugLog("Der DMSServer terminierte mit dem ExitCode: " + exitCode);
                                this.windowsLog("Der DMSServer terminierte mit dem ExitCode: " + exitCode,EventLogEntryType.Error);
                            }
                            repeat = false;
                        }
                    }
                }
                catch (ThreadAbortException exc)
                {
                    debugLog("Der Thread zum Start des DMSServers wurde unterbrochen: " + exc.Message);
                    // Without ResetAbort the exception would be thrown again at the end of this
                    // catch. An aborted thread reports exit code 0, so the service logs a normal end.
                    Thread.ResetAbort();
                    exitCode = 0;
                    // Leaves the loop at once, so closing the redirectors and the callback still
                    // run.
                    break;
                }
            }

            // Die Redirector beenden
            outputRedirector.Close();
            // The redirectors are closed before the callback, because the callback can stop the
            // whole service.
            errorRedirector.Close();

            // Den Callback aufrufen, dass wir fertig sind.
            callback(exitCode);
        }
    }
}
