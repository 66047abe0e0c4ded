/*
 * Runs a Java server as a child process on a dedicated thread, restarts it as its exit codes
 * dictate and stops it on request. DoWork loops over three steps. Update applies pending zip
 * updates in the base directory. StartServer builds the java.exe command line and environment,
 * starts the child and blocks until it exits. The exit code then decides between an immediate
 * restart, a restart after a growing delay, or leaving the loop and reporting the last code
 * through the callback. Another thread calls InitializeShutdown, which sets the shared stopping
 * flag under lockObject, wakes any delayed restart and asks the child to shut down over a local
 * TCP connection authenticated with a random password that the child also receives in its
 * environment; AbortServer kills the process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DMSServerStarter
{
    class ServerStarterThreadWorker
    {
        private Thread ourThread;
        /// <summary>
        /// Thread, in welchem die DoWork methode ausgeführt wird
        /// </summary>
        public Thread OurThread
        {
            get
            {
                return ourThread;
            }
            set
            {
                ourThread = value;
            }
        }
        /// <summary>
        /// Guards the stopping flag and the creation of the process object. It is also the monitor
        /// on which DoWork waits between restarts and which InitializeShutdown pulses.
        /// </summary>
        private object lockObject = new object();
        private bool javaDebug;
        private string[] jvmArgs;
        private string basePath;
        private string repoPath;
        private string javaHome;
        private readonly ConsoleRedirector outputRedirector;
        private readonly ConsoleRedirector errorRedirector;
        private readonly DMSServerStoppedCallback callback;
        /// <summary>
        /// Set by StartServer on the worker thread and cleared once the child has exited.
        /// InitializeShutdown and AbortServer read it from other threads, where null means that no
        /// child is currently running.
        /// </summary>
        private Process dmsServerProcess;
        private readonly DebugLog debugLog;
        private readonly Log windowsLog;
        /// <summary>
        /// Generated once per worker, so every restart of the child gets the same value in
        /// SERVERSTARTER_PASS. InitializeShutdown logs in with it.
        /// </summary>
        private string serverStarterPass;
        /// <summary>
        /// Only ever set to true, and only under lockObject by InitializeShutdown. Once it is set,
        /// StartServer creates no new child and DoWork leaves its loop, so a stopped worker cannot
        /// be started again.
        /// </summary>
        private volatile bool stopping;


        public ServerStarterThreadWorker(Log windowsLog, DebugLog debugLog, 
            DMSServerStoppedCallback callback, string basePath, string repoPath, string javaHome, bool javaDebug, string[] jvmArgs)
        {
            this.windowsLog = windowsLog;
            this.debugLog = debugLog;
            this.callback = callback;
            this.basePath = basePath;
            this.repoPath = repoPath;
            this.javaHome = javaHome;
            this.javaDebug = javaDebug;
            this.jvmArgs = jvmArgs;

            // Both files live in the base directory and are rotated before they are opened. The
            // previous run's output therefore survives as stdout.txt.0 and stderr.txt.0, and the
            // append-mode writers begin with a fresh file.
            FileInfo stdOut = new FileInfo(this.basePath + "\\stdout.txt");
            FileInfo stdErr = new FileInfo(this.basePath + "\\stderr.txt");
            RotateLogfile(stdOut.FullName);
            RotateLogfile(stdErr.FullName);
            this.outputRedirector = new ConsoleRedirector(new StreamWriter(stdOut.FullName, true));
            this.errorRedirector = new ConsoleRedirector(new StreamWriter(stdErr.FullName, true));
            // The redirector loops run on their own threads from construction onward. StartServer
            // hands them the child's output streams after each start, and DoWork stops them when
            // it finishes.
            Thread ConsoleRedirectorThread = new Thread(new ThreadStart(outputRedirector.DoWork));
            ConsoleRedirectorThread.Start();
            ConsoleRedirectorThread = new Thread(new ThreadStart(errorRedirector.DoWork));
            ConsoleRedirectorThread.Start();

            serverStarterPass = RandomString(12);
            debugLog("BasePath: " + this.basePath);
            debugLog("RepoPath: " + this.repoPath);
            debugLog("JavaHome: " + this.javaHome);
            debugLog("JavaDebugging: " + javaDebug);
        }
        private static readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();

        /// <summary>
        /// Returns a uniform value in 0..range-1 by rejection sampling single random bytes. For
        /// range 93, 256 % 93 = 70, so limit = 186. Bytes 186..255 are drawn again, and each result
        /// 0..92 comes from exactly two accepted bytes (for example 5 and 98). The method assumes
        /// range is between 1 and 256.
        /// </summary>
        private static int NextRandom(int range)
        {
            byte[] buffer = new byte[1];
            int limit = 256 - (256 % range);
            do
            {
                random.GetBytes(buffer);
            } while (buffer[0] >= limit);
            return buffer[0] % range;
        }

        /// <summary>
        /// Builds the password from printable ASCII characters 33..125 ('!' to '}'). Double quote,
        /// single quote, backslash and question mark are mapped to _, -, * and &amp;, so the result
        /// never contains those four characters.
        /// </summary>
        private string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < size; i++)
            {
                char ch = (char)(33 + NextRandom(93));
                switch (ch)
                {
                    case '\"':
                        ch = '_';
                        break;
                    case '\'':
                        ch = '-';
                        break;
                    case '\\':
                        ch = '*';
                        break;
                    case '?':
                        ch = '&';
                        break;
                }
                builder.Append(ch);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Keeps exactly one older generation. An existing file.0 is deleted, then the current file
        /// is renamed to file.0, so stdout.txt becomes stdout.txt.0. A missing current file leaves
        /// nothing to rename.
        /// </summary>
        private void RotateLogfile(string file)
        {
            FileInfo logfile = new FileInfo(file);
            FileInfo oldLogfile = new FileInfo(file + ".0");
            if (oldLogfile.Exists)
            {
                oldLogfile.Delete();
            }
            if (logfile.Exists)
            {
                logfile.MoveTo(oldLogfile.FullName);
            }
        }

        /// <summary>
        /// Applies up to three update archives in a fixed order: API, core, then Java. Because
        /// DoWork calls this before every start, an archive dropped into the base directory while
        /// the server runs takes effect at the next restart.
        /// </summary>
        private void Update()
        {
            try
            {
                FileInfo apiUpdate = new FileInfo(basePath + "\\apiupdate.zip");
                FileInfo coreUpdate = new FileInfo(basePath + "\\coreupdate.zip");
                FileInfo javaUpdate = new FileInfo(basePath + "\\javaupdate.zip");
                if (apiUpdate.Exists)
                {
                    debugLog("API-Update wird eingespielt");
                    DirectoryInfo libdir = new DirectoryInfo(basePath + "\\lib");
                    if (libdir.Exists)
                    {
                        // The whole lib tree is removed before extraction, so jars absent from the
                        // new archive are gone afterwards. Extraction targets basePath, not lib.
                        libdir.Delete(true);
                    }
                    libdir.Create();
                    Unzip(apiUpdate.FullName, basePath);
                    // The archive is deleted only after Unzip has returned. If extraction throws,
                    // this archive and any later ones stay in place, their updates are skipped
                    // this round, and the next Update call retries them.
                    apiUpdate.Delete();
                }
                if (coreUpdate.Exists)
                {
                    debugLog("Core-Update wird eingespielt");
                    Unzip(coreUpdate.FullName, basePath);
                    coreUpdate.Delete();
                }
                if (javaUpdate.Exists)
                {
                    debugLog("Java-Update wird eingespielt");
                    DirectoryInfo javaDir = new DirectoryInfo(javaHome);
                    if (javaDir.Exists)
                    {
                        // The Java directory is emptied completely and rebuilt from the archive
                        // alone.
                        javaDir.Delete(true);
                    }
                    javaDir.Create();
                    Unzip(javaUpdate.FullName, javaHome);
                    javaUpdate.Delete();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so StartServer still runs with whatever
                // files are on disk at that point.
                debugLog("Fehler während des Updates: " + ex.Message);
                windowsLog("Fehler während des Updates: " + ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Extracts each entry from the central directory to destination plus the entry's stored
        /// name. This keeps the archive's relative folder layout below destination.
        /// </summary>
        private static void Unzip(string zipFile, string destination)
        {
            using (ZipStorer zip = ZipStorer.Open(zipFile, FileAccess.Read))
            {
                foreach (ZipStorer.ZipFileEntry e in zip.ReadCentralDir())
                {
                    zip.ExtractFile(e, destination + "\\" + e.FilenameInZip);
                }
            }
        }

        /// <summary>
        /// Collects the .jar files below dir\path, recursing into subdirectories. Each result is
        /// prefixed with the relative path walked so far, such as path\sub followed by the file. A
        /// missing directory yields an empty list.
        /// </summary>
        private List<string> readDirRecursive(DirectoryInfo dir, string path)
        {
            DirectoryInfo inputPath = new DirectoryInfo(dir.FullName + "\\" + path);
            List<string> result = new List<string>();
            if (!inputPath.Exists)
            {
                return result;
            }
            foreach (FileInfo fi in inputPath.GetFiles("*.jar"))
            {
                result.Add(path + "\\" + fi);
            }
            foreach (DirectoryInfo di in inputPath.GetDirectories())
            {
                result.AddRange(readDirRecursive(dir, path + "\\" + di.Name));
            }
            return result;
        }

        /// <summary>
        /// Returns dir followed by all of its subdirectories in depth-first pre-order. A null or
        /// missing dir gives an empty list, so an absent lib folder adds no classpath entries.
        /// </summary>
        private List<DirectoryInfo> listDirectoryTree(DirectoryInfo dir)
        {
            List<DirectoryInfo> result = new List<DirectoryInfo>();
            if (dir == null || !dir.Exists)
            {
                return result;
            }
            result.Add(dir);
            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                result.AddRange(listDirectoryTree(di));
            }
            return result;
        }

        /// <summary>
        /// Composes the java.exe arguments: default JVM options, the caller's jvmArgs, the
        /// classpath and the main class. The optional path read from the registry is appended to
        /// the native library path.
        /// </summary>
        private string GetStartCmd(string kfz3000BasePath)
        {
            var classPath = new List<string>();

            DirectoryInfo libdir = new DirectoryInfo(basePath + "\\lib");
            var dirs = listDirectoryTree(libdir);
            // Classpath order is basePath, then DMSServer.jar, then one wildcard entry per
            // directory in the lib tree. Classes in earlier entries win over later ones.
            classPath.Add(basePath);
            classPath.Add(basePath + "\\DMSServer.jar");
            foreach (DirectoryInfo dir in dirs)
            {
                // A trailing * is Java's classpath wildcard for the jar files in that one
                // directory. Each subdirectory therefore needs its own entry, for example lib\*
                // and lib\ext\*.
                classPath.Add(dir.FullName + "\\*");
            }
            debugLog("ClassPath: " + string.Join(";", classPath.ToArray()));
            // Defaults are skipped by a plain substring test on the space-joined user arguments.
            // For example, "-Xmx2g" suppresses "-Xmx1024m", and any argument containing
            // HeapDumpOnOutOfMemoryError suppresses that default.
            string userArgs = jvmArgs != null ? string.Join(" ", jvmArgs) : "";
            List<string> args = new List<string>();
            if (!userArgs.Contains("-Xmx"))
            {
                args.Add("-Xmx1024m");
            }
            // The opening quote here is closed at the next Add, so a space in either path stays
            // inside one argument. With basePath C:\srv and registry path D:\x, the argument is
            // "-Djava.library.path=C:\srv\lib;D:\x".
            string javaLibraryPath = "\"-Djava.library.path=" + basePath + "\\lib";
            if (kfz3000BasePath != null)
            {
                javaLibraryPath = javaLibraryPath + ";" + kfz3000BasePath;
            }
            args.Add(javaLibraryPath + "\"");
            if (javaDebug)
            {
                if (!userArgs.Contains("-Xdebug"))
                {
                    args.Add("-Xdebug");
                }
                if (!userArgs.Contains("-Xnoagent"))
                {
                    args.Add("-Xnoagent");
                }
                if (!userArgs.Contains("-Djava.compiler"))
                {
                    args.Add("-Djava.compiler=NONE");
                }
                if (!userArgs.Contains("-Xrunjdwp:transport"))
                {
                    // suspend=y makes the JVM wait for a debugger on socket 8000 before running
                    // any code. With javaDebug set, the server does not come up until a debugger
                    // attaches.
                    args.Add("-Xrunjdwp:transport=dt_socket,server=y,suspend=y,address=8000");
                }
            }
            if (!userArgs.Contains("HeapDumpOnOutOfMemoryError"))
            {
                args.Add("-XX:+HeapDumpOnOutOfMemoryError");
            }
            if (!userArgs.Contains("ExitOnOutOfMemoryError"))
            {
                args.Add("-XX:+ExitOnOutOfMemoryError");
            }
            // User arguments follow the defaults, so they appear later on the command line than
            // every default added above.
            if (jvmArgs != null)
            {
                foreach (var arg in jvmArgs)
                {
                    args.Add(arg);
                }
            }

            // The result has the form: options separated by spaces, then -cp, then the quoted
            // classpath joined with semicolons, then the main class. For example: -Xmx1024m
            // "-Djava.library.path=C:\srv\lib" ... -cp "C:\srv;C:\srv\DMSServer.jar;C:\srv\lib\*"
            // de.dmsserver.core.Server.
            string startupArgs = string.Join(" ", args) + " -cp \"" +
                string.Join(";", classPath.ToArray()) + "\" de.dmsserver.core.Server";
            debugLog("Die Befehlszeile lautet: " + startupArgs);
            return startupArgs;
        }

        /// <summary>
        /// Returns the child's exit code, 0 when a stop was already requested, or 1 when starting
        /// or waiting threw. It blocks the worker thread for the whole lifetime of the child.
        /// </summary>
        private int StartServer()
        {
            // Registry Wert auslesen
            string kfz3000BasePath = null;
            // A missing key leaves the path null. The command line and environment below then
            // simply omit it or use an empty string in its place.
            RegistryKey subKey = Registry.LocalMachine.OpenSubKey(@"Software\ObdaLor GmbH\KFZ3000PLUS");
            if (subKey != null)
            {
                // Zeiger auf das Basis-Verzeichnis der KFZ3000Plus-Installation
                kfz3000BasePath = (string)subKey.GetValue("Path");
                subKey.Close();
            }

            // Checking stopping and creating the Process under the same lock that
            // InitializeShutdown uses means a stop request either prevents creation or happens
            // after the field is set.
            lock (lockObject)
            {
                // A stop requested during the update starts no server; DoWork then ends the loop.
                if (stopping)
                {
                    return 0;
                }
                dmsServerProcess = new Process();
            }
            dmsServerProcess.StartInfo.FileName = javaHome + "\\bin\\java.exe";
            dmsServerProcess.StartInfo.UseShellExecute = false;
            dmsServerProcess.StartInfo.Arguments = GetStartCmd(kfz3000BasePath);
            // Das Arbeitsverzeichnis muss auf das Basisverzeichnis von KFZ3000Plus gesetzt werden, sonst funktioniert die LicenceKeys.zip nicht
            if (kfz3000BasePath != null)
            {
                dmsServerProcess.StartInfo.WorkingDirectory = kfz3000BasePath;
            }
            // StartInfo.EnvironmentVariables starts as a copy of this process's environment. These
            // entries are added to that copy for the child only.
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER", "DMSServerStarter.NET");
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER_VERSION",
                ServerStarterService.VERSION);
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("SERVERSTARTER_PASS", serverStarterPass);
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("DMSSERVER_BASE", basePath);
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("DMSSERVER_REPO", repoPath);
            // String concatenation treats a null registry path as empty. Without that path, QPRCFG
            // becomes just \srv-qpr.cfg, and the PATH built next ends with a trailing semicolon.
            dmsServerProcess.StartInfo.EnvironmentVariables.Add("QPRCFG", kfz3000BasePath + "\\srv-qpr.cfg");
            // Das PATH-Environment wird so definiert, wie es bisher durch die cmd- bzw. exe-Datei, die vom Service-Starter aufgerufen wurde gesetzt
            dmsServerProcess.StartInfo.EnvironmentVariables["PATH"] = 
                Environment.GetEnvironmentVariable("SystemRoot") + ";" +
                Environment.GetEnvironmentVariable("SystemRoot") + "\\system32;" +
                javaHome + "\\bin\\;" + kfz3000BasePath;
            // Redirection must be enabled before Start, or reading StandardOutput and
            // StandardError after Start throws InvalidOperationException.
            dmsServerProcess.StartInfo.RedirectStandardOutput = true;
            dmsServerProcess.StartInfo.RedirectStandardError = true;

            // Hier kommt der spaßige Teil zum debuggen

            debugLog("StartInfo.FileName = " + dmsServerProcess.StartInfo.FileName);
            debugLog("StartInfo.Arguments = " + dmsServerProcess.StartInfo.Arguments);
            debugLog("StartInfo.WorkingDirectory = " + dmsServerProcess.StartInfo.WorkingDirectory);
            debugLog("Environment:");
            foreach (string key in dmsServerProcess.StartInfo.EnvironmentVariables.Keys)
            {
                // The password is masked in the log, matched without regard to case, while every
                // other variable is logged as is.
                string value = "SERVERSTARTER_PASS".Equals(key, StringComparison.OrdinalIgnoreCase)
                    ? "***"
                    : dmsServerProcess.StartInfo.EnvironmentVariables[key];
                debugLog("\t" + key + ": " + value);
            }
            debugLog("");

            debugLog("Der DMSServer wird gestartet...");
            windowsLog("Der DMSServer wird gestartet...", EventLogEntryType.Information);
            // 1 stays the result if Start or the wait throws. DoWork treats 1 like exit code 99
            // and retries with a delay.
            int exit = 1;


            try
            {
                dmsServerProcess.Start();
                // The streams exist only after Start, so the redirector threads receive them here
                // on each restart.
                outputRedirector.Writer = dmsServerProcess.StandardOutput;
                errorRedirector.Writer = dmsServerProcess.StandardError;
                // wartet, bis der DMSServer beendet wird
                do
                {
                    // WaitForExit() without a timeout returns after the child exits. The HasExited
                    // test repeats the wait until the exit is confirmed.
                    dmsServerProcess.WaitForExit();
                } while (!dmsServerProcess.HasExited);

                exit = dmsServerProcess.ExitCode;
                // Clearing the field tells InitializeShutdown and AbortServer that no process is
                // running. After a caught exception the field stays set, so exit 1 goes back to
                // DoWork.
                dmsServerProcess.Dispose();
                dmsServerProcess = null;
            }
            catch (Exception ex)
            {
                debugLog("Fehler beim Ausführen des Prozesses (" + ex.GetType().ToString() + "): " + ex.Message);
                debugLog("Stacktrace des Fehlers: " + ex.StackTrace);
                windowsLog("Fehler beim Ausführen des Prozesses (" + ex.GetType().ToString() + "): " + ex.Message, EventLogEntryType.Error);
                windowsLog("Stacktrace des Fehlers: " + ex.StackTrace, EventLogEntryType.Error);
            }
            return exit;
        }

        /// <summary>
        /// Returns true once the child has acknowledged the shutdown command, or when no child
        /// process exists. It does not wait for the process to exit: the worker thread sees the
        /// exit and ends its loop because stopping is set. A second call returns true at once
        /// without contacting the child again.
        /// </summary>
        public bool InitializeShutdown()
        {
            debugLog("Stoppe den DMSServer...");
            lock (lockObject)
            {
                if (stopping)
                {
                    return true;
                }
                stopping = true;
                // Wakes DoWork if it is in Monitor.Wait during a delayed restart, so the stop
                // takes effect at once rather than after the delay.
                Monitor.Pulse(lockObject);
            }
            // When no child is running, there is nothing to contact. Setting the flag above is
            // enough for DoWork to finish.
            if (dmsServerProcess == null)
            {
                return true;
            }
            Socket socket = null;
            try
            {
                // Only the local loopback interface on this fixed port is contacted.
                string ip = "127.0.0.1";
                int port = 37268;
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ip), port);
                socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                /* Connect() blocks the caller thread, by default, till the system returns with success or failure. So, nothing special here */
                socket.Connect(ep);

                if (socket.Connected)
                {
                    NetworkStream networkStream = new NetworkStream(socket);
                    StreamReader reader = new StreamReader(networkStream);
                    StreamWriter writer = new StreamWriter(networkStream);
                    writer.AutoFlush = true;
                    // A line-based exchange in which every step must get the expected reply or the
                    // method returns false. The greeting and the reply to auth must equal +OK,
                    // while the login and shutdown replies only need to start with +.
                    string line = reader.ReadLine();
                    debugLog("connect: " + line);
                    if (!"+OK".Equals(line))
                    {
                        return false;
                    }
                    writer.WriteLine("auth");
                    line = reader.ReadLine();
                    debugLog("auth: " + line);
                    if (!"+OK".Equals(line))
                    {
                        return false;
                    }
                    // user and pass are sent back to back, and a single reply is read for the
                    // pair.
                    writer.WriteLine("user ServerStarter");
                    writer.WriteLine("pass " + serverStarterPass);
                    line = reader.ReadLine();
                    debugLog("login: " + line);
                    if (!line.StartsWith("+"))
                    {
                        return false;
                    }
                    writer.WriteLine("shutdown");
                    line = reader.ReadLine();
                    debugLog("shutdown: " + line);
                    if (!line.StartsWith("+"))
                    {
                        return false;
                    }
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Any socket or protocol error returns false instead of throwing; the caller
                // decides what to do next, for example calling AbortServer.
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
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Forcibly ends the child without the shutdown exchange. Its exit is then handled by
        /// DoWork like any other exit, and the stopping flag decides whether the loop continues.
        /// </summary>
        public void AbortServer()
        {
            // A local copy, because the worker thread clears the field when the server has exited.
            Process process = dmsServerProcess;
            if (process != null)
            {
                debugLog("Töte den DMSServer-Prozess");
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

        /// <summary>
        /// Body of the worker thread. It repeats update, start and wait until a stop, a final exit
        /// code or too many failures, then stops the redirectors and reports the last exit code
        /// through the callback.
        /// </summary>
        public void DoWork()
        {
            bool running = true;
            int exit = 0;
            int consecutiveErrorCount = 0;
            // wenn ein unbekannter Fehler auftritt seine $consecutiveErrorCount mal die Verzögerung um 60000ms erhöhen
            int consecutiveErrorMaxWaiting = 10;
            while (running)
            {
                try
                {
                    // Running Update before every start lets each restart pick up newly dropped
                    // update archives.
                    Update();
                    exit = StartServer();
                    lock (lockObject)
                    {
                        // A requested stop takes precedence over every exit code, including 100
                        // and 99.
                        if (stopping)
                        {
                            running = false;
                        }
                        else if (exit == 100)
                        {
                            // Exit code 100 restarts at once without delay and is the only outcome
                            // that resets the consecutive error count.
                            debugLog("Der DMSServer wurde für einen Neustart gestoppt");
                            windowsLog("Der DMSServer wurde für einen Neustart gestoppt", EventLogEntryType.Information);
                            consecutiveErrorCount = 0;
                            running = true;
                        }
                        else if ((exit == 99) || (exit == 1))
                        {
                            // -- Shutdown_UnknownError Exception --
                            int sleepTime = 0;
                            bool waiting = false;
                            // The delay grows with each failure. The first failure waits 5 s, and
                            // after each completed wait the count rises by one. Failures 2 to 10
                            // wait 1 to 9 minutes, and the 11th consecutive failure ends the loop.
                            // A run that ends with 0 or any code other than 1, 99 and 100 also
                            // ends the loop, so only restarts via 100 clear the count.
                            if (consecutiveErrorCount == 0)
                            {
                                debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exit + "). Der DMSServer wird neu gestartet.");
                                windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exit + "). Der DMSServer wird neu gestartet.", EventLogEntryType.Warning);
                                running = true;
                                waiting = true;
                                sleepTime = 5000;
                            }
                            // ist error count kleiner als der maximale multiplikator, dann  warten und neu starten
                            else if (consecutiveErrorCount < consecutiveErrorMaxWaiting)
                            {
                                debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exit + "). " +
                                    "Dies ist bereits " + consecutiveErrorCount + " mal vorgekommen. Der DMSServer wird mit einer Verzögerung von " +
                                    (consecutiveErrorCount == 1 ? "1 Minute" : consecutiveErrorCount + " Minuten") + " neu gestartet.");
                                windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exit + "). " +
                                    "Dies ist bereits " + consecutiveErrorCount + " mal vorgekommen. Der DMSServer wird mit einer Verzögerung von " +
                                    (consecutiveErrorCount == 1 ? "1 Minute" : consecutiveErrorCount + " Minuten") + " neu gestartet.", EventLogEntryType.Warning);
                                running = true;
                                waiting = true;
                                sleepTime = 60000 * consecutiveErrorCount;
                            }
                            // sonst raus aus der schleife und nicht weiter machen
                            else
                            {
                                debugLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exit + "). Der DMSServer konnte nach " + consecutiveErrorMaxWaiting + " Versuchen nicht erfolgreich gestartet werden. " +
                                    "Der Startprozess wird nun abgebrochen");
                                windowsLog("Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode " + exit + "). Der DMSServer konnte nach " + consecutiveErrorMaxWaiting + " Versuchen nicht erfolgreich gestartet werden. " +
                                    "Der Startprozess wird nun abgebrochen", EventLogEntryType.Error);
                                waiting = false;
                                running = false;
                            }

                            if (waiting)
                            {
                                // Monitor.Wait releases lockObject while waiting. It returns after
                                // sleepTime, or earlier when InitializeShutdown pulses, and then
                                // re-checks stopping.
                                Monitor.Wait(lockObject, sleepTime);
                                if (!stopping)
                                {
                                    consecutiveErrorCount++;
                                }
                                else
                                {
                                    debugLog("Der Neustart des DMSServers mit Verzögerung wurde unterbrochen.");
                                    // An interrupted wait reports exit code 0 to the callback
                                    // instead of the failure code.
                                    exit = 0;
                                    running = false;
                                }
                            }
                        }
                        else
                        {

                            // -- exit 0 -> normal beendet
                            if (exit == 0)
                            {
                                debugLog("Der DMSServer wurde normal beendet");
                                windowsLog("Der DMSServer wurde normal beendet", EventLogEntryType.Information);
                            }
                            else
                            {
                                debugLog("Der DMSServer terminierte mit dem ExitCode: " + exit);
                                windowsLog("Der DMSServer terminierte mit dem ExitCode: " + exit, EventLogEntryType.Error);
                            }

                            // Exit code 0 and every code not handled above end the loop without a
                            // restart.
                            running = false;
                        }
                    }
                }
                catch (ThreadAbortException e)
                {
                    debugLog("Der Thread zum Start des DMSServers wurde unterbrochen: " + e.Message);
                    // Otherwise the abort would be thrown again at the end of this catch.
                    Thread.ResetAbort();
                    // An aborted thread reports 0, and break skips the remaining loop so the
                    // cleanup below still runs.
                    exit = 0;
                    break;
                }
            }
            // The redirectors are stopped before the callback runs. The callback receives the last
            // exit code, which after a stop is whatever StartServer returned.
            outputRedirector.StopThread();
            errorRedirector.StopThread();
            callback(exit);
        }
    }
}
