/*
 * Runs a JVM child process for the service, copies its stdout and stderr lines into timestamped
 * log files, and decides whether to restart it after an OutOfMemoryError exit. The constructor
 * rotates stdout.txt and stderr.txt, opens append writers on them and creates a 12-character
 * random password. PrepareOutOfMemoryMonitoring must run before StartAndWaitForServer, because
 * oomProcess is assigned only there. StartAndWaitForServer stores the process id, dump path and
 * dump size of an OOM exit for RestartAfterOutOfMemory to report. Update unpacks pending zip
 * packages, and Unzip rejects any entry that would land outside its destination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DMSServerStarter {

    internal class AbstractServerStarterWorker {

        /// <summary>
        /// A single generator is shared by all instances, so NextRandom locks on it while reading
        /// bytes.
        /// </summary>
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        protected DebugLog debugLog;

        protected Log windowsLog;

        protected DMSServerStoppedCallback callback;

        protected bool javaDebug;

        protected string[] jvmArgs;

        protected string dmsServerBasePath;

        protected string dmsServerRepoPath;

        protected string javaHome;

        protected ConsoleRedirector outputRedirector;

        protected ConsoleRedirector errorRedirector;

        protected string serverStarterPass;

        private readonly OutOfMemoryRecovery oomRecovery;

        private OutOfMemoryProcess oomProcess;

        /// <summary>
        /// oomProcessId, oomDumpPath and oomDumpSize are written by StartAndWaitForServer only
        /// after an OOM exit and are read by RestartAfterOutOfMemory.
        /// </summary>
        private int oomProcessId;

        private string oomDumpPath;

        private long oomDumpSize;

        /// <summary>
        /// Set by RestartAfterOutOfMemory when a restart goes ahead, then consumed and cleared by
        /// the next PrepareOutOfMemoryMonitoring.
        /// </summary>
        private bool oomRestartPending;

        protected string heapDumpJvmArgument;

        protected bool outOfMemoryExit;

        public AbstractServerStarterWorker(Log windowsLog, DebugLog debugLog, DMSServerStoppedCallback callback, String basePath, String repoPath, String javaHome, bool javaDebug, string[] jvmArgs) {
            this.windowsLog = windowsLog;
            this.debugLog = debugLog;
            this.callback = callback;
            this.dmsServerBasePath = basePath;
            this.dmsServerRepoPath = repoPath;
            this.javaHome = javaHome;
            this.javaDebug = javaDebug;
            this.jvmArgs = jvmArgs;

            oomRecovery = new OutOfMemoryRecovery(basePath);

            FileInfo stdOut = new FileInfo(basePath + "\\stdout.txt");
            FileInfo stdErr = new FileInfo(basePath + "\\stderr.txt");

            // Rotation happens before the writers open, so the previous run's output survives as
            // stdout.txt.0 and stderr.txt.0.
            RotateLogfile(stdOut.FullName);
            RotateLogfile(stdErr.FullName);

            outputRedirector = new ConsoleRedirector(new StreamWriter(stdOut.FullName, true));
            errorRedirector = new ConsoleRedirector(new StreamWriter(stdErr.FullName, true));

            serverStarterPass = RandomString(12);
        }

        protected void PrepareOutOfMemoryMonitoring(Process process) {
            outOfMemoryExit = false;
            heapDumpJvmArgument = null;

            string dumpPath = null;
            // A caller-supplied dump path wins over the generated one; a leading quote is trimmed
            // because arguments may arrive quoted.
            bool heapDumpPathConfigured = jvmArgs != null && jvmArgs.Any(arg => arg.TrimStart('"').StartsWith("-XX:HeapDumpPath=", StringComparison.Ordinal));
            if (!heapDumpPathConfigured) {
                try {
                    // If creating the directory fails, dumpPath and heapDumpJvmArgument stay null
                    // and the JVM falls back to its default location.
                    dumpPath = oomRecovery.CreateDumpPath();
                    heapDumpJvmArgument = "\"-XX:HeapDumpPath=" + dumpPath + "\"";
                } catch (Exception e) {
                    windowsLog.Invoke("OOM-Diagnoseverzeichnis kann nicht angelegt werden; die JVM verwendet ihren Standardpfad: " + e.Message, EventLogEntryType.Warning);
                }
            }

            process.StartInfo.EnvironmentVariables[OutOfMemoryRecovery.ReportDirectoryEnvironment] = oomRecovery.ReportDirectory;
            // The restart reason is set only for the start that follows an OOM restart and is
            // removed for every other start.
            if (oomRestartPending) {
                process.StartInfo.EnvironmentVariables["DMSSERVER_RESTART_REASON"] = "OutOfMemoryError";
            } else {
                process.StartInfo.EnvironmentVariables.Remove("DMSSERVER_RESTART_REASON");
            }
            oomRestartPending = false;
            // A fresh tracker is created for each start; its dump path is null when the user
            // configured one or creation failed.
            oomProcess = new OutOfMemoryProcess(dumpPath);
        }

        protected int StartAndWaitForServer(Process process) {
            OutOfMemoryProcess observedProcess = oomProcess;
            // Each output line goes through WriteProcessLine, so a failing log file never stops
            // the process from being read.
            int exitCode = observedProcess.Run(
                process,
                line => WriteProcessLine(outputRedirector, line),
                line => WriteProcessLine(errorRedirector, line));
            outOfMemoryExit = observedProcess.IsOutOfMemoryExit(exitCode);
            if (outOfMemoryExit) {
                oomProcessId = process.Id;
                oomDumpPath = observedProcess.DumpPath;
                // -1 marks an unknown size and stays that way when there is no path or no file.
                oomDumpSize = -1;
                try {
                    if (!String.IsNullOrEmpty(oomDumpPath)) {
                        if (!Path.IsPathRooted(oomDumpPath)) {
                            // A relative dump path is resolved against the process working
                            // directory; GetFullPath then also normalises it.
                            oomDumpPath = Path.Combine(process.StartInfo.WorkingDirectory, oomDumpPath);
                        }
                        oomDumpPath = Path.GetFullPath(oomDumpPath);
                        if (File.Exists(oomDumpPath)) {
                            oomDumpSize = new FileInfo(oomDumpPath).Length;
                        }
                        oomRecovery.RetainLatestDump(oomDumpPath);
                    }
                } catch (Exception e) {
                    // Failures here are only logged, and the exit code is still returned to the
                    // caller.
                    windowsLog.Invoke("OOM erkannt, aber die Dump-Datei konnte nicht geprüft/aufgeräumt werden: " + e.Message, EventLogEntryType.Warning);
                }
            }
            return exitCode;
        }

        private void WriteProcessLine(ConsoleRedirector redirector, String line) {
            try {
                redirector.WriteLine(line);
            } catch (IOException e) {
                // Diese Logdatei dient nur der Diagnose. Ein Fehler beim
                // Schreiben darf weder den Output-Stream unterbrechen noch den
                // Dienst oder das Herunterfahren der JVM blockieren.
                debugLog("Java-Ausgabe kann nicht in die Logdatei geschrieben werden: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when the caller should start the JVM again. The restart is first registered
        /// against the time-based limit, and a report is written before anything is logged or
        /// waited for.
        /// </summary>
        protected bool RestartAfterOutOfMemory(object shutdownMonitor, Func<bool> isStopping) {
            bool allowed = false;
            int attempt = 0;
            try {
                allowed = oomRecovery.TryRegisterRestart(DateTimeOffset.UtcNow, out attempt);
                oomRecovery.WriteReport(oomProcess, oomProcessId, oomDumpPath, oomDumpSize, allowed, attempt);
            } catch (Exception e) {
                windowsLog.Invoke("OOM-Neustart wird abgebrochen: Diagnosedaten/Neustartverlauf konnten nicht gespeichert werden: " + e.Message, EventLogEntryType.Error);
                // Ohne einen gespeicherten Neustartverlauf würde ein Fehler
                // den zeitbasierten Loop-Schutz umgehen.
                return false;
            }

            // With no dump path the message says "unbekannt", and with no known size it shows -1.
            String summary = "Der DMSServer wurde wegen OutOfMemoryError beendet. Zeitpunkt: " + oomProcess.OccurredAt.ToString("o") + ". Ursache: " + oomProcess.Reason + ". Heap-Dump: " + (oomDumpPath ?? "unbekannt") + ". Größe: " + oomDumpSize + " Bytes. ";
            if (!allowed) {
                // The counts in these messages are fixed text; the actual decision comes from
                // TryRegisterRestart.
                windowsLog.Invoke(summary + "Die Grenze von 3 automatischen OOM-Neustarts innerhalb von 60 Minuten wurde erreicht. Der Dienst wird gestoppt.", EventLogEntryType.Error);
                return false;
            }

            windowsLog.Invoke(summary + "Automatischer Neustart nach 60 Sekunden (Versuch " + attempt + " von 3 innerhalb von 60 Minuten).", EventLogEntryType.Error);
            // The caller must hold the lock on shutdownMonitor, or Monitor.Wait throws. The wait
            // ends early if another thread pulses the monitor.
            Monitor.Wait(shutdownMonitor, OutOfMemoryRecovery.RestartDelayMilliseconds);

            // Checking isStopping after the delay means a stop request during the wait cancels the
            // restart.
            oomRestartPending = !isStopping();
            return oomRestartPending;
        }

        /// <summary>
        /// Produces characters from 33 to 125. Quote, apostrophe, backslash and question mark are
        /// replaced, so for example '"' becomes '_'.
        /// </summary>
        protected static String RandomString(int size) {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < size; i++) {
                char ch = (char)NextRandom(33, 126);
                if (ch == '"') ch = '_';
                if (ch == '\'') ch = '-';
                if (ch == '\\') ch = '*';
                if (ch == '?') ch = '&';
                builder.Append(ch);
            }
            return builder.ToString();
        }

        private static int NextRandom(int minValue, int maxValue) {
            int range = maxValue - minValue;
            // Rejection sampling avoids modulo bias. For range 93 the limit is 256 - 70 = 186, so
            // bytes 186 to 255 are redrawn and each of the 93 results maps to exactly two byte
            // values.
            int limit = 256 - (256 % range);
            byte[] buffer = new byte[1];
            lock (random) {
                do {
                    random.GetBytes(buffer);
                } while (buffer[0] >= limit);
            }
            // maxValue itself is never returned, because the result is minValue plus a remainder
            // below range.
            return minValue + (buffer[0] % range);
        }

        /// <summary>
        /// Only one earlier generation is kept; an existing .0 file is deleted first so that MoveTo
        /// has a free target.
        /// </summary>
        protected static void RotateLogfile(String file) {
            FileInfo oldFilename = new FileInfo(file);
            FileInfo newFilename = new FileInfo(file + ".0");
            if (newFilename.Exists) newFilename.Delete();
            if (oldFilename.Exists) oldFilename.MoveTo(newFilename.FullName);
        }

        protected void Update() {
            try {
                FileInfo apiUpdate = new FileInfo(dmsServerBasePath + "\\apiupdate.zip");
                FileInfo coreUpdate = new FileInfo(dmsServerBasePath + "\\coreupdate.zip");
                FileInfo javaUpdate = new FileInfo(dmsServerBasePath + "\\javaupdate.zip");

                // The API package replaces lib entirely, whereas the core package is unpacked over
                // the base path without deleting anything.
                if (apiUpdate.Exists) {
                    debugLog("API-Update wird eingespielt");
                    DirectoryInfo dir = new DirectoryInfo(dmsServerBasePath + "\\lib");
                    if (dir.Exists) {
                        dir.Delete(true);
                    }
                    dir.Create();
                    Unzip(apiUpdate.FullName, dmsServerBasePath);
                    // Each zip is deleted only after it unpacks successfully, so a failed package
                    // remains for the next Update call.
                    apiUpdate.Delete();
                }
                if (coreUpdate.Exists) {
                    debugLog("Core-Update wird eingespielt");
                    Unzip(coreUpdate.FullName, dmsServerBasePath);
                    coreUpdate.Delete();
                }
                if (javaUpdate.Exists) {
                    debugLog("Java-Update wird eingespielt");
                    // The Java package wipes javaHome completely before unpacking into it.
                    DirectoryInfo dir = new DirectoryInfo(javaHome);
                    if (dir.Exists) {
                        dir.Delete(true);
                    }
                    dir.Create();
                    Unzip(javaUpdate.FullName, javaHome);
                    javaUpdate.Delete();
                }
            } catch (Exception e) {
                debugLog("Fehler während des Updates: " + e.Message);
                windowsLog("Fehler während des Updates: " + e.Message, EventLogEntryType.Error);
            }
        }

        protected static void Unzip(String zipFile, String destination) {
            string basePath = Path.GetFullPath(destination);
            // The trailing separator keeps the prefix check from accepting a sibling directory
            // such as "C:\base2" for base "C:\base".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
                basePath += Path.DirectorySeparatorChar;
            }
            using (ZipStorer zip = ZipStorer.Open(zipFile, FileAccess.Read)) {
                List<ZipStorer.ZipFileEntry> list = zip.ReadCentralDir();
                foreach (ZipStorer.ZipFileEntry file in list) {
                    // GetFullPath resolves ".." segments, so an entry like "..\x" points outside
                    // and throws. Entries already extracted before it are kept.
                    string target = Path.GetFullPath(destination + "\\" + file.FilenameInZip);
                    if (!target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) {
                        throw new IOException("Archiveintrag liegt außerhalb des Zielverzeichnisses: " + file.FilenameInZip);
                    }
                    zip.ExtractFile(file, target);
                }
            }
        }

        /// <summary>
        /// Collects the jar files under dir\path recursively, with every entry prefixed by the
        /// relative path. The recursion passes the same root dir with a longer relative path, and a
        /// missing directory yields an empty list.
        /// </summary>
        protected List<string> readDirRecursive(DirectoryInfo dir, string path) {
            DirectoryInfo info = new DirectoryInfo(dir.FullName + "\\" + path);
            List<string> list = new List<string>();
            if (!info.Exists) {
                return list;
            }
            foreach (FileInfo file in info.GetFiles("*.jar")) {
                list.Add(path + "\\" + file);
            }
            foreach (DirectoryInfo sub in info.GetDirectories()) {
                list.AddRange(readDirRecursive(dir, path + "\\" + sub.Name));
            }
            return list;
        }

        /// <summary>
        /// Returns dir followed by all its subdirectories in depth-first pre-order; a null or
        /// missing dir gives an empty list.
        /// </summary>
        protected List<DirectoryInfo> listDirectoryTree(DirectoryInfo dir) {
            List<DirectoryInfo> list = new List<DirectoryInfo>();
            if (dir == null || !dir.Exists) {
                return list;
            }
            list.Add(dir);
            foreach (DirectoryInfo subDir in dir.GetDirectories()) {
                list.AddRange(listDirectoryTree(subDir));
            }
            return list;
        }
    }

    /// <summary>
    /// Serialisiert den Zugriff eines Ausgabedatenstroms auf seine Logdatei.
    /// Nach dem Schließen werden weitere Ausgaben ignoriert, sodass parallel
    /// abbrechende Datenströme <c>stdout</c> und <c>stderr</c> der JVM keine
    /// IO-Ausnahmen auslösen.
    /// </summary>
    internal sealed class ConsoleRedirector {

        /// <summary>
        /// The writer also serves as the lock object for both WriteLine and Close.
        /// </summary>
        private readonly StreamWriter writer;

        private bool closed;

        internal ConsoleRedirector(StreamWriter writer) {
            this.writer = writer;
        }

        internal void WriteLine(string line) {
            lock (writer) {
                if (closed) {
                    return;
                }
                // Lines get a local-time timestamp and are flushed one by one, so the file stays
                // current if the service stops abruptly.
                writer.WriteLine(DateTime.Now.ToString() + " " + line);
                writer.Flush();
            }
        }

        /// <summary>
        /// Close can be called more than once; only the first call closes the writer.
        /// </summary>
        internal void Close() {
            lock (writer) {
                if (closed) {
                    return;
                }
                closed = true;
                writer.Close();
            }
        }
    }
}
