using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Microsoft.Win32;

namespace DMSServerStarter
{
	/// <summary>
	/// Runs the Java server in a restart loop on its own thread; InitializeShutdown and
	/// AbortServer are called from other threads, so stopping and the wait on lockObject
	/// coordinate the two.
	/// </summary>
	class ServerStarterACUCobolWorker : AbstractServerStarterWorker, IServerStarterWorker
	{
		private Process dmsServerProcess = null;
		private volatile bool stopping = false;
		private Object lockObject = new Object();

		public ServerStarterACUCobolWorker(Log windowsLog, DebugLog debugLog, DMSServerStoppedCallback callback, string basePath, string repoPath, string javaHome, bool javaDebug, String[] jvmArgs) : base(windowsLog, debugLog, callback, basePath, repoPath, javaHome, javaDebug, jvmArgs)
		{
			debugLog("BasePath: " + basePath);
			debugLog("RepoPath: " + repoPath);
			debugLog("JavaHome: " + javaHome);
			debugLog("JavaDebugging: " + javaDebug);
			debugLog("ServerStarterPass: ***");
		}

		private string GetStartCmd(string kfz3000BasePath)
		{
			List<string> classPath = new List<string>();

			DirectoryInfo libDir = new DirectoryInfo(base.dmsServerBasePath + "\\lib");
			List<DirectoryInfo> libs = base.listDirectoryTree(libDir);

			classPath.Add(base.dmsServerBasePath);
			classPath.Add(base.dmsServerBasePath + "\\DMSServer.jar");
			foreach (DirectoryInfo lib in libs)
			{
				classPath.Add(lib.FullName + "\\*");
			}
			this.debugLog("ClassPath: " + string.Join(";", classPath.ToArray()));

			string jvmArgsStr = jvmArgs != null ? string.Join(" ", jvmArgs) : "";
			List<string> jvmParams = new List<string>();

			// Größeren Heap erzwingen, wenn nicht von außen konfiguriert
			if (!jvmArgsStr.Contains("-Xmx")) {
				// Added only when the configured arguments name no -Xmx, so a configured heap size
				// is never overridden by this default.
				jvmParams.Add("-Xmx1024m");
			}

			// The opening quote is closed after the optional second path is appended, so the whole
			// semicolon-separated list stays one argument even with spaces in either path.
			string javaLibraryPath = "\"-Djava.library.path=" + base.dmsServerBasePath + "\\lib";
			if (kfz3000BasePath != null)
			{
				javaLibraryPath = javaLibraryPath + ";" + kfz3000BasePath;
			}
			jvmParams.Add(javaLibraryPath + "\"");

			// Java-Debugging aktivieren, wenn entsprechend konfiguriert
			if (javaDebug)
			{
				if (!jvmArgsStr.Contains("-Xdebug")) {
					jvmParams.Add("-Xdebug");
				}
				if (!jvmArgsStr.Contains("-Xnoagent")) {
					jvmParams.Add("-Xnoagent");
				}
				if (!jvmArgsStr.Contains("-Djava.compiler")) {
					jvmParams.Add("-Djava.compiler=NONE");
				}
				if (!jvmArgsStr.Contains("-Xrunjdwp:transport")) {
					// suspend=y makes the JVM wait for a debugger on port 8000 before running, so
					// with javaDebug set the server does not start on its own.
					jvmParams.Add("-Xrunjdwp:transport=dt_socket,server=y,suspend=y,address=8000");
				}
			}

			// Bei Out-of-Memory-Fehlern Heap-Dump erstellen
			if (!jvmArgsStr.Contains("HeapDumpOnOutOfMemoryError")) {
				jvmParams.Add("-XX:+HeapDumpOnOutOfMemoryError");
			}
			if (heapDumpJvmArgument != null) {
				jvmParams.Add(heapDumpJvmArgument);
			}

			// Bei Out-of-Memory-Fehlern die JVM beenden
			if (!jvmArgsStr.Contains("ExitOnOutOfMemoryError")) {
				jvmParams.Add("-XX:+ExitOnOutOfMemoryError");
			}

			// Weitere JVM-Paramter auslesen.
			if (jvmArgs != null)
			{
				// Configured arguments come after the defaults, so the JVM sees them later on the
				// command line.
				foreach (string jvmArg in jvmArgs)
				{
					jvmParams.Add(jvmArg);
				}
			}

			// Example: with no configured arguments and no registry path this gives -Xmx1024m
			// "-Djava.library.path=<base>\lib" -XX:+HeapDumpOnOutOfMemoryError
			// -XX:+ExitOnOutOfMemoryError -cp "<base>;<base>\DMSServer.jar;..."
			// de.dmsserver.core.Server.
			string startCmd = string.Join(" ", jvmParams) + " -cp \"" + string.Join(";", classPath.ToArray()) + "\" de.dmsserver.core.Server";
			this.debugLog("Die Befehlszeile lautet: " + startCmd);
			return startCmd;
		}

		private int StartServer()
		{
			RegistryKey softwareKey;

			// ggf. Pfad für KFZ3000PLUS Installation auslesen
			string kfz3000BasePath = null;
			softwareKey = Registry.LocalMachine.OpenSubKey("Software\\ObdaLor GmbH\\KFZ3000PLUS");
			if (softwareKey != null)
			{
				kfz3000BasePath = (string)softwareKey.GetValue("Path");
				softwareKey.Close();
			}

			lock (lockObject)
			{
				// A stop requested during the update starts no server; DoWork then ends the loop.
				if (stopping) return 0;
				dmsServerProcess = new Process();
			}
			PrepareOutOfMemoryMonitoring(dmsServerProcess);

			// Starten des DMS-Servers in neuem Prozess ausführen
			dmsServerProcess.StartInfo.FileName = javaHome + "\\bin\\java.exe";
			dmsServerProcess.StartInfo.UseShellExecute = false;
			dmsServerProcess.StartInfo.Arguments = this.GetStartCmd(kfz3000BasePath);

			if (kfz3000BasePath != null) {
				dmsServerProcess.StartInfo.WorkingDirectory = kfz3000BasePath;
			}

			dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER", "DMSServerStarter.NET");
			dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER_VERSION", ServerStarterService.VERSION);
			dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER_PASS", serverStarterPass);
			dmsServerProcess.StartInfo.EnvironmentVariables.Add("DMSSERVER_BASE", dmsServerBasePath);
			dmsServerProcess.StartInfo.EnvironmentVariables.Add("DMSSERVER_REPO", dmsServerRepoPath);
			// When the registry key is absent kfz3000BasePath is null and these paths begin with a
			// bare backslash.
			dmsServerProcess.StartInfo.EnvironmentVariables.Add("QPRCFG", kfz3000BasePath + "\\srv-qpr.cfg");
			dmsServerProcess.StartInfo.EnvironmentVariables.Add("SP2CFG", kfz3000BasePath + "\\srv-sp2.cfg");
			// PATH is replaced, not extended: only the Windows directories, Java's bin and the
			// optional install path are searched by the child.
			dmsServerProcess.StartInfo.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("SystemRoot") + ";" + Environment.GetEnvironmentVariable("SystemRoot") + "\\system32;" + javaHome + "\\bin\\;" + kfz3000BasePath;

			dmsServerProcess.StartInfo.RedirectStandardOutput = true;
			dmsServerProcess.StartInfo.RedirectStandardError = true;

			this.debugLog("StartInfo.FileName = " + dmsServerProcess.StartInfo.FileName);
			this.debugLog("StartInfo.Arguments = " + dmsServerProcess.StartInfo.Arguments);
			this.debugLog("StartInfo.WorkingDirectory = " + dmsServerProcess.StartInfo.WorkingDirectory);
			this.debugLog("Environment:");
			// The password is masked in the log; every other variable is written out in full.
			foreach (string envKey in dmsServerProcess.StartInfo.EnvironmentVariables.Keys)
			{
				if (string.Equals(envKey, "SERVERSTARTER_PASS", StringComparison.OrdinalIgnoreCase))
				{
					this.debugLog("\t" + envKey + ": ***");
					continue;
				}
				this.debugLog("\t" + envKey + ": " + dmsServerProcess.StartInfo.EnvironmentVariables[envKey]);
			}
			this.debugLog("");

			this.debugLog("Der DMSServer wird gestartet...");
			this.windowsLog("Der DMSServer wird gestartet...", System.Diagnostics.EventLogEntryType.Information);

			// Stays 1 if starting or waiting throws, which DoWork treats as an unknown crash and
			// retries.
			int exitCode = 1;
			try
			{
				// The redirected streams are read continuously, otherwise the child can block
				// once a pipe buffer fills.
				exitCode = StartAndWaitForServer(dmsServerProcess);

				// Cleared after exit so InitializeShutdown and AbortServer treat the server as
				// stopped.
				dmsServerProcess.Dispose();
				dmsServerProcess = null;
			}
			catch (Exception e)
			{
				this.debugLog("Fehler beim Ausführen des Prozesses (" + e.GetType() + "): " + e.Message);
				this.debugLog("Stacktrace des Fehlers: " + e.StackTrace);

				this.windowsLog("Fehler beim Ausführen des Prozesses (" + e.GetType() + "): " + e.Message, EventLogEntryType.Error);
				this.windowsLog("Stacktrace des Fehlers: " + e.StackTrace, EventLogEntryType.Error);
			}

			return exitCode;
		}

		public bool InitializeShutdown()
		{
			this.debugLog("Stoppe den DMSServer...");

			lock (lockObject)
			{
				// A second call returns at once; Pulse wakes DoWork if it is waiting out a restart
				// delay.
				if (stopping) return true;
				stopping = true;
				Monitor.Pulse(lockObject);
			}

			// Wenn der DMSServer nicht gestartet ist, können wir mit dem Herunterfahren fortfahren...
			if (dmsServerProcess == null) return true;

			Socket socket = null;
			try
			{
				string host = "127.0.0.1";
				int port = 37268;
				IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(host), port);
				socket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				socket.Connect(ipEndPoint);

				if (socket.Connected == false)
				{
					return false;
				}

				NetworkStream networkStream = new NetworkStream(socket);
				StreamReader reader = new StreamReader(networkStream);
				StreamWriter writer = new StreamWriter(networkStream);
				writer.AutoFlush = true;

				string line;
				line = reader.ReadLine();
				this.debugLog("connect: " + line);
				// The server must greet with exactly +OK; the login and shutdown replies only need
				// to begin with +.
				if (! "+OK".Equals(line))
				{
					return false;
				}

				writer.WriteLine("auth");
				line = reader.ReadLine();
				this.debugLog("auth: " + line);
				if (! "+OK".Equals(line))
				{
					return false;
				}

				// Authentifizierung durchführen
				writer.WriteLine("user ServerStarter");
				writer.WriteLine("pass " + serverStarterPass);
				line = reader.ReadLine();
				this.debugLog("login: " + line);
				// A closed connection makes ReadLine return null, this throws, and the catch below
				// returns false.
				if (!line.StartsWith("+"))
				{
					return false;
				}

				writer.WriteLine("shutdown");
				line = reader.ReadLine();
				this.debugLog("shutdown: " + line);
				if (!line.StartsWith("+"))
				{
					return false;
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (socket != null)
				{
					try
					{
						socket.Close();
					}
					catch (Exception)
					{}
				}
			}
		}

		/// <summary>
		/// Ends the process without the socket handshake; a no-op once StartServer has cleared the
		/// reference. A local copy is used, because the worker thread clears the field.
		/// </summary>
		public void AbortServer()
		{
			// Wenn der dmsServerProcess null ist, dann ist der DMSServer bereits gestoppt
			Process process = dmsServerProcess;
			if (process != null)
			{
				this.debugLog("Töte den DMSServer-Prozess");

				try
				{
					process.Kill();
				}
				catch (InvalidOperationException)
				{
					// not started, already exited or disposed
				}
			}
		}

		public void DoWork()
		{
			bool keepOnRunning = true;
			int exitCode = 0;
			int counter = 0;

			// maximale Versuche festlegen, bis DMSServer-Start insgesamt abgebrochen wird
			int maxTries = 10;

			while (keepOnRunning)
			{
				try
				{
					// Core-Handler ggf. auffrischen
					Update();

					// Blocks until the Java process exits.
					exitCode = this.StartServer();

					// Holding the lock while deciding means a shutdown request either comes before
					// this check or wakes the wait below.
					lock (lockObject)
					{
						if (stopping)
						{
							keepOnRunning = false;
						}
						else
						{
							if (outOfMemoryExit)
							{
								keepOnRunning = RestartAfterOutOfMemory(lockObject, () => stopping);
							}
							else if (exitCode == 100)
							{
								this.debugLog("Der DMSServer wurde für einen Neustart gestoppt");
								this.windowsLog("Der DMSServer wurde für einen Neustart gestoppt", EventLogEntryType.Information);
								
								// counter wieder zurücksetzen, damit der DMSServer bei nachfolgenden
								// Fehlern nicht schon abgebrochen wird, da wird annehmen, dass der
								// erste Fehler nun behoben ist, da sonst kein Neustart erfolgt wären
								counter = 0;

								keepOnRunning = true;
							}
							else if (exitCode == 99 || exitCode == 1)
							{
								// Eine Fehlermeldung muss ich nur dann ausgeben, wenn der DMSServer
								// mit ExitCode 1 terminiert. Dieser wird benutzt, wenn der DMSServer
								// ohne Fehlernummer abstürzt (z. B. bei Java-Ausnahmen)

								// ExitCode 99 wird vom DMSServer benutzt, wenn eine unbekannte
								// Ausnahme abgefangen wird, die der DMSServer nicht verarbeiten kann.

								int waitMilliseconds = 0;
								bool reTry = false;

								if (counter == 0)
								{
									this.debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer wird neu gestartet.");
									this.windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer wird neu gestartet.", EventLogEntryType.Warning);
									keepOnRunning = true;
									reTry = true;

									// 5 seconds before the first retry.
									waitMilliseconds = 5 * 1000;
								}
								else if (counter < maxTries)
								{
									this.debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Dies ist bereits " + counter + " mal vorgekommen. Der DMSServer wird mit einer Verzögerung von " + ((counter == 1) ? "1 Minute" : (counter + " Minuten")) + " neu gestartet.");
									this.windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Dies ist bereits " + counter + " mal vorgekommen. Der DMSServer wird mit einer Verzögerung von " + ((counter == 1) ? "1 Minute" : (counter + " Minuten")) + " neu gestartet.", EventLogEntryType.Warning);
									keepOnRunning = true;
									reTry = true;

									// Grows linearly: after the second crash 1 minute, after the
									// third 2, up to 9 minutes; the eleventh crash in a row ends
									// the loop.
									waitMilliseconds = 60 * 1000 * counter;
								}
								else
								{
									this.debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer konnte nach " + maxTries + " Versuchen nicht erfolgreich gestartet werden. Der Startprozess wird nun abgebrochen");
									this.windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exitCode + "). Der DMSServer konnte nach " + maxTries + " Versuchen nicht erfolgreich gestartet werden. Der Startprozess wird nun abgebrochen", EventLogEntryType.Error);
									reTry = false;
									keepOnRunning = false;
								}

								if (reTry)
								{
									// Wait releases the lock so InitializeShutdown can set
									// stopping and pulse, cutting the delay short.
									Monitor.Wait(lockObject, waitMilliseconds);

									if (!stopping)
									{
										counter++;
									}
									else
									{
										this.debugLog("Der Neustart des DMSServers mit Verzögerung wurde unterbrochen.");

										// A shutdown during the delay is reported to the callback
										// as a normal stop.
										exitCode = 0;
										keepOnRunning = false;
									}
								}
							}
							else
							{
								if (exitCode == 0)
								{
									this.debugLog("Der DMSServer wurde normal beendet");
									this.windowsLog("Der DMSServer wurde normal beendet", EventLogEntryType.Information);
								}
								else
								{
									this.debugLog("Der DMSServer terminierte mit dem ExitCode: " + exitCode);
									this.windowsLog("Der DMSServer terminierte mit dem ExitCode: " + exitCode, EventLogEntryType.Error);
								}
								// Any other exit code, including 0, ends the loop without a
								// restart.
								keepOnRunning = false;
							}
						}
					}
				}
				catch (ThreadAbortException e)
				{
					this.debugLog("Der Thread zum Start des DMSServers wurde unterbrochen: " + e.Message);

					// Otherwise the abort would be thrown again at the end of this catch.
					Thread.ResetAbort();
					exitCode = 0;
					break;
				}
			}
			
			// Logdateien der Java-Ausgabe schließen
			outputRedirector.Close();
			errorRedirector.Close();
			
			callback(exitCode);
		}
	}
}
