/*
 * Runs the service end to end, much as the host runs it, against a temporary Installation. Each
 * test writes registry values and, where needed, orders.txt or update archives, then calls
 * DoStart. It waits by polling stdout.txt or the event log, and asserts on event messages,
 * debuglog.txt and files. Every body sits in a using block, because Installation's Dispose stops a
 * service that is still running and deletes the folder. Report and Entry read the XML
 * out-of-memory report and are shared with RuleTests.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace DMSServerStarter.Tests
{
    /// <summary>One test a job of shared/NOTES.md, through ServerStarterService as the host runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The server writes this line to stdout.txt once it listens; tests wait for it, so the
        /// stop or abort that follows meets a running server rather than one still starting.
        /// </summary>
        private const string Listening = "DMSServer wartet auf 127.0.0.1:37268";

        [Fact]
        public void Service_StartsServerAndStopsItThroughTheShutdownDialogue()
        {
            using (Installation dms = new Installation())
            {
                // debug 1 makes the starter write debuglog.txt, where the shutdown reply is
                // checked, and adds the first of the three expected events.
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath, "debug", 1);
                // With both older outputs present, a start must move stdout.txt to stdout.txt.0
                // and drop the former stdout.txt.0, so only one earlier run is kept.
                File.WriteAllText(dms.Base("stdout.txt"), "voriger Lauf");
                File.WriteAllText(dms.Base("stdout.txt.0"), "vorvoriger Lauf");

                dms.Start();
                dms.WaitForOutput(Listening);
                // Stop returns only after the server has ended, so debuglog.txt already holds the
                // reply to the shutdown command.
                dms.Service.Stop();

                Assert.Contains("shutdown: +OK", dms.Read("debuglog.txt"));
                // No JVMArgs are configured here, and the logged JVM list then begins with
                // -Xmx1024m.
                Assert.Contains("JVM=[-Xmx1024m, ", dms.Read("stdout.txt"));
                Assert.Equal("voriger Lauf", dms.Read("stdout.txt.0"));
                // The list is compared whole and in order, so any further event, such as a
                // warning, fails the test.
                Assert.Equal(new[] { "Der Debugmodus wurde aktiviert", "Der DMSServer wird gestartet...", "Der DMSServer wurde normal beendet. Der Dienst wird nun gestoppt." }, dms.Messages());
            }
        }

        /// <summary>
        /// Runs once with each registry layout; in the isCobol case BasePath lies at
        /// fis/product/dmsserver below Root, where the starter derives it from Root.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Service_StopDuringTheUpdateStartsNoServer(bool isCobol)
        {
            using (Installation dms = new Installation(isCobol ? "fis/product/dmsserver" : "base"))
            {
                dms.Configure(isCobol);
                // A named pipe as the archive holds the worker in Update until its writer, a shell, ends.
                Process.Start("/usr/bin/mkfifo", dms.Base("coreupdate.zip")).WaitForExit();
                // $0 is the pipe's path: the shell opens the pipe for writing on descriptor 3 and
                // then blocks reading its own stdin. The pipe therefore stays open without data
                // until stdin is closed.
                Process writer = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec 3>$0; read line\" " + dms.Base("coreupdate.zip")) { UseShellExecute = false, RedirectStandardInput = true });

                dms.Start();
                // Stop runs on its own task because it blocks until the worker ends, and the
                // worker cannot end while it is held in the pipe.
                Task stop = Task.Run(() => dms.Service.Stop());
                // Polls the worker's private stopping flag, returning "" as the found value once
                // it is set. The pipe is released only after the stop request has reached the
                // worker; released earlier, the worker could leave the update and start the
                // server.
                Installation.WaitFor(() => (bool)dms.Field("stopping", true) ? "" : null, "stopping", () => "");
                // Closing stdin ends the shell's read, the shell exits, and the worker's read of
                // the archive sees the end of the pipe.
                writer.StandardInput.Close();

                // Stop must return within 20 seconds, and no start event may appear at all.
                Assert.True(stop.Wait(20000));
                Assert.DoesNotContain("Der DMSServer wird gestartet...", dms.Messages());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Service_WorkerAbortedWhileTheServerRunsStillReportsItsEnd(bool isCobol)
        {
            using (Installation dms = new Installation(isCobol ? "fis/product/dmsserver" : "base"))
            {
                dms.Configure(isCobol);
                dms.Start();
                dms.WaitForOutput(Listening);
                // The service's private worker thread, taken by reflection.
                Thread worker = (Thread)dms.Field("serverStarterThread");

                // ShutdownSystem's last resort, here while the worker waits for the server.
                worker.Abort();
                // The abort lands while the worker waits for the running server; the thread must
                // end within 10 seconds before the server is ended directly through the worker.
                Assert.True(worker.Join(10000));
                ((IServerStarterWorker)dms.Field("serverStarterThreadWorker")).AbortServer();

                // Even after the abort, the last event still reports the server's normal end.
                Assert.Equal("Der DMSServer wurde normal beendet. Der Dienst wird nun gestoppt.", dms.Messages().Last());
            }
        }

        [Fact]
        public void ConsoleProgram_LivesUntilTheServerEnds()
        {
            using (Installation dms = new Installation())
            {
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath);
                // The one start exits with code 7, which is not restarted, so the console program
                // has to end by itself.
                dms.Orders("7");

                // The child process inherits MONO_REGISTRY_PATH and MONO_EVENTLOG_TYPE set in this
                // process, so it reads the same registry and writes the same event log that the
                // test checks.
                Process console = Process.Start(new ProcessStartInfo("mono", "DMSServerStarterConsole.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });

                // The console program must end within 60 seconds after the server it started has
                // ended.
                Assert.True(console.WaitForExit(60000));
                Assert.Contains("Der DMSServer wurde mit einem Fehler beendet. Der ExitCode war: 7. Der Dienst wird nun gestoppt", dms.Messages());
                Assert.Contains("DMSServer gestartet:", dms.Read("stdout.txt"));
            }
        }

        [Fact]
        public void Installer_InstallsTheHostedServiceAsLocalSystemStartingAutomatically()
        {
            // Finds, by reflection, the one type in the service assembly marked
            // RunInstaller(true); Single fails the test if there are none or several.
            Installer installer = typeof(ServerStarterService).Assembly.GetTypes()
                .Where(type => type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                .Select(type => (Installer)Activator.CreateInstance(type)).Single();
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();

            // The installed name must equal the one the service itself reports.
            Assert.Equal(new ServerStarterService().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Theory]
        [InlineData("kein Schlüssel", "Es konnte kein Registryeintrag gefunden werden")]
        [InlineData("Root leer", "Die Angaben in der Registry waren unvollständig")]
        [InlineData("BasePath leer", "Es konnte kein Registryeintrag für basePath gefunden werden")]
        [InlineData("Basisordner fehlt", "Der Basispfad ")]
        [InlineData("Repository fehlt", "Das Repository ")]
        [InlineData("Java fehlt", "Der Java-Pfad ")]
        public void Configuration_ErrorIsLoggedAndNoServerStarts(string fault, string message)
        {
            using (Installation dms = new Installation())
            {
                // A path below Root that is never created.
                string missing = Path.Combine(dms.Root, "fehlt");
                // "kein Schlüssel" matches no case, so neither registry key exists at all.
                switch (fault)
                {
                    case "Root leer":
                        dms.SetValues(Installation.IsCobolKey, "Root", "");
                        break;
                    case "BasePath leer":
                        dms.SetValues(Installation.AcuKey, "BasePath", "");
                        break;
                    case "Basisordner fehlt":
                        // RepoPath and JavaHome point to existing folders, so only the missing
                        // base folder can cause the error.
                        dms.SetValues(Installation.AcuKey, "BasePath", missing, "RepoPath", dms.Base("repository"), "JavaHome", dms.Base("java"));
                        break;
                    case "Repository fehlt":
                        dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath, "RepoPath", missing);
                        break;
                    case "Java fehlt":
                        dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath, "JavaHome", missing);
                        break;
                }

                // The events are checked right after DoStart returns, without waiting, so the
                // error entry must already be written by then.
                dms.Start();

                // Exactly one event, an error, and a missing stdout.txt show that the
                // configuration error stopped everything before a server process was started.
                EventLogEntry entry = dms.Events().Single();
                Assert.Equal(EventLogEntryType.Error, entry.EntryType);
                Assert.StartsWith(message, entry.Message);
                Assert.False(File.Exists(dms.Base("stdout.txt")));
            }
        }

        [Fact]
        public void IsCobolKey_TakesBasePathFromRootAndJvmArgsFromItsSubkey()
        {
            using (Installation dms = new Installation("fis/product/dmsserver"))
            {
                // A string array is stored as a multi-string value, the form in which JVMArgs is
                // read.
                dms.SetIsCobolValues("JVMArgs", new[] { "-Xmx64m" });

                dms.Start();
                string started = dms.WaitForOutput("DMSServer gestartet:");
                dms.WaitForOutput(Listening);
                dms.Service.Stop();

                // The base path is joined from Root with backslashes, so on Unix it is mixed: with
                // Root /t it reads /t/fis\product\dmsserver, and the repository adds \repository.
                Assert.Contains(" DMSSERVER_BASE=" + dms.Root + "/fis\\product\\dmsserver DMSSERVER_REPO=" + dms.Root + "/fis\\product\\dmsserver\\repository ", started);
                // The configured arguments come last in the logged JVM list.
                Assert.EndsWith(", -Xmx64m]", started.TrimEnd());
                Assert.Equal("Der DMSServer wurde normal beendet. Der Dienst wird nun gestoppt.", dms.Messages().Last());
            }
        }

        [Fact]
        public void DebugFlags_RecreateDebugLogAndAddJavaDebugging()
        {
            using (Installation dms = new Installation())
            {
                // debug 3 must both recreate debuglog.txt, dropping the old content written next,
                // and add the Java debugging options with a warning event.
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath, "debug", 3);
                File.WriteAllText(dms.Base("debuglog.txt"), "alter Inhalt");

                dms.Start();
                // With suspend=y the JVM waits for a debugger before running the server, so the
                // Listening line would never come; this JDWP line is waited for instead.
                dms.WaitForOutput("Listening for transport dt_socket at address: 8000");

                string debugLog = dms.Read("debuglog.txt");
                Assert.DoesNotContain("alter Inhalt", debugLog);
                Assert.Contains(" -Xdebug -Xnoagent -Djava.compiler=NONE -Xrunjdwp:transport=dt_socket,server=y,suspend=y,address=8000 ", debugLog);
                Assert.Contains(dms.Events(), entry => entry.EntryType == EventLogEntryType.Warning && entry.Message.StartsWith("JavaDebugging aktiviert!"));
            }
        }

        [Fact]
        public void ServerStart_HandsOnCommandLineAndEnvironment()
        {
            using (Installation dms = new Installation())
            {
                string kfz = Path.Combine(dms.Root, "kfz");
                Directory.CreateDirectory(kfz);
                // Each folder below lib gets its own wildcard class-path entry: lib\* and
                // lib/sub\*.
                Directory.CreateDirectory(dms.Base("lib/sub"));
                // This key's Path becomes the working directory and is appended to
                // java.library.path and PATH; the srv-qpr.cfg and srv-sp2.cfg settings point into
                // it.
                dms.SetValues("Software\\ObdaLor GmbH\\KFZ3000PLUS", "Path", kfz);
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath, "JVMArgs", new[] { "-Xmx64m", "-Dmarke=1" }, "debug", 1);

                dms.Start();
                string started = dms.WaitForOutput("DMSServer gestartet:");
                dms.WaitForOutput(Listening);

                string b = dms.BasePath;
                // Fixes the order of the JVM list: the library path first, then the heap-dump
                // options with a dump file under diagnostics/oom, and the restart reason is null
                // on a first start.
                Assert.Contains(" DMSServer gestartet: SERVERSTARTER=DMSServerStarter.NET SERVERSTARTER_VERSION=1.5.0 DMSSERVER_BASE=" + b + " DMSSERVER_REPO=" + b + "\\repository DMSSERVER_OOM_REPORT_DIR=" + b + "/diagnostics/oom/pending DMSSERVER_RESTART_REASON=null JVM=[-Djava.library.path=" + b + "/lib:" + kfz + ", -XX:+HeapDumpOnOutOfMemoryError, -XX:HeapDumpPath=" + b + "/diagnostics/oom/dmsserver-oom-", started);
                // Exit on OutOfMemoryError follows the dump path, and the configured arguments end
                // the list in the order given.
                Assert.EndsWith(".hprof, -XX:+ExitOnOutOfMemoryError, -Xmx64m, -Dmarke=1]", started.TrimEnd());
                string debugLog = dms.Read("debuglog.txt");
                Assert.Contains("ClassPath: " + b + ";" + b + "\\DMSServer.jar;" + b + "/lib\\*;" + b + "/lib/sub\\*\n", debugLog);
                Assert.Contains("StartInfo.WorkingDirectory = " + kfz + "\n", debugLog);
                Assert.Contains("\tQPRCFG: " + kfz + "\\srv-qpr.cfg\n", debugLog);
                Assert.Contains("\tSP2CFG: " + kfz + "\\srv-sp2.cfg\n", debugLog);
                Assert.Contains("\tPATH: ;\\system32;" + b + "\\java\\bin\\;" + kfz + "\n", debugLog);
                // The password variable appears in the debug log only masked.
                Assert.Contains("\tSERVERSTARTER_PASS: ***\n", debugLog);
            }
        }

        [Fact]
        public void Update_AppliesApiCoreAndJavaArchivesBeforeTheStart()
        {
            using (Installation dms = new Installation())
            {
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath);
                Directory.CreateDirectory(dms.Base("lib"));
                // lib/alt.jar and java/alt.txt must be gone afterwards: the API archive replaces
                // lib and the Java archive replaces the java folder.
                File.WriteAllText(dms.Base("lib/alt.jar"), "");
                File.WriteAllText(dms.Base("java/alt.txt"), "");
                // Entries ending with a slash are folders; lib/neu must be created from its own
                // entry.
                dms.Zip("apiupdate.zip", "lib/", "lib/neu/", "lib/neu/api.jar");
                dms.Zip("coreupdate.zip", "core/tief/core.txt");
                // The entry is relative to the java folder, landing at java/bin/java.exe; it must
                // stay executable, or the server start that follows would fail.
                dms.Zip("javaupdate.zip", "bin/java.exe");
                // Exit code 0 ends the service, so waiting for the stop event covers the whole
                // update and run.
                dms.Orders("0");

                dms.Start();
                dms.WaitForEvent("Der Dienst wird nun gestoppt");

                Assert.False(File.Exists(dms.Base("lib/alt.jar")));
                Assert.True(File.Exists(dms.Base("lib/neu/api.jar")));
                Assert.True(File.Exists(dms.Base("core/tief/core.txt")));
                Assert.False(File.Exists(dms.Base("java/alt.txt")));
                // Every applied archive is deleted.
                Assert.Empty(Directory.GetFiles(dms.BasePath, "*.zip"));
                Assert.Contains("Der DMSServer wurde normal beendet. Der Dienst wird nun gestoppt.", dms.Messages());
            }
        }

        [Fact]
        public void Update_RefusesAnEntryOutsideTheTargetAndKeepsTheArchive()
        {
            using (Installation dms = new Installation())
            {
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath);
                // BasePath is Root/base, so this entry would resolve to Root/ausserhalb.txt,
                // outside the target.
                dms.Zip("coreupdate.zip", "../ausserhalb.txt");
                dms.Orders("0");

                dms.Start();
                dms.WaitForEvent("Der Dienst wird nun gestoppt");

                Assert.True(File.Exists(dms.Base("coreupdate.zip")));
                Assert.False(File.Exists(Path.Combine(dms.Root, "ausserhalb.txt")));
                Assert.Contains(dms.Messages(), message => message.StartsWith("Fehler während des Updates: Archiveintrag liegt außerhalb des Zielverzeichnisses"));
            }
        }

        [Fact]
        public void RestartPolicy_RestartsBy100And1AndEndsOnAnotherCode()
        {
            using (Installation dms = new Installation())
            {
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath);
                // 100 resets the count, so the second 1 waits 5 seconds again, not a minute.
                dms.Orders("1", "100", "1", "7");
                // Started before DoStart, so the measured time covers every start and restart
                // delay.
                Stopwatch watch = Stopwatch.StartNew();

                dms.Start();
                dms.WaitForEvent("Der Dienst wird nun gestoppt");

                // Two exits with 1, each followed by a 5-second wait, give at least 10 seconds; a
                // one-minute wait after the second 1 would pass the 60-second limit.
                Assert.InRange(watch.Elapsed.TotalSeconds, 10, 60);
                // Exit 7 yields two events, the code itself and then the service stopping.
                Assert.Equal(new[] {
                    "Der DMSServer wird gestartet...",
                    "Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode 1). Der DMSServer wird neu gestartet.",
                    "Der DMSServer wird gestartet...",
                    "Der DMSServer wurde für einen Neustart gestoppt",
                    "Der DMSServer wird gestartet...",
                    "Der DMSServer terminierte mit einem unbekannten Fehler (ExitCode 1). Der DMSServer wird neu gestartet.",
                    "Der DMSServer wird gestartet...",
                    "Der DMSServer terminierte mit dem ExitCode: 7",
                    "Der DMSServer wurde mit einem Fehler beendet. Der ExitCode war: 7. Der Dienst wird nun gestoppt" }, dms.Messages());
            }
        }

        [Fact]
        public void RestartPolicy_StopDuringTheDelayEndsWithZero()
        {
            using (Installation dms = new Installation())
            {
                dms.SetValues(Installation.AcuKey, "BasePath", dms.BasePath);
                // The single start exits with 1, which is followed by a restart delay.
                dms.Orders("1");

                dms.Start();
                dms.WaitForEvent("Der DMSServer wird neu gestartet.");
                // The stop arrives during the restart delay.
                dms.Service.Stop();

                Assert.Equal("Der DMSServer wurde normal beendet. Der Dienst wird nun gestoppt.", dms.Messages().Last());
                // The delay is cut short: a normal end is reported and the server started only
                // once.
                Assert.Single(dms.Messages(), "Der DMSServer wird gestartet...");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OutOfMemory_ReportsKeepsNewestDumpAndWaitsForRestartUntilStopped(bool isCobol)
        {
            using (Installation dms = new Installation(isCobol ? "fis/product/dmsserver" : "base"))
            {
                dms.Configure(isCobol, "JVMArgs", new[] { "-Xmx64m" });
                dms.Orders("oom");
                Directory.CreateDirectory(dms.Base("diagnostics/oom"));
                // An older dump that must be gone afterwards, leaving only the dump of this run.
                File.WriteAllText(dms.Base("diagnostics/oom/dmsserver-oom-alt.hprof"), "");

                dms.Start();
                // The summary event announces a restart after 60 seconds as attempt 1 of 3.
                string summary = dms.WaitForEvent("Automatischer Neustart nach 60 Sekunden (Versuch 1 von 3");
                Stopwatch watch = Stopwatch.StartNew();
                dms.Service.Stop();

                // Stop must break off the 60-second wait and return within 10 seconds.
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 10);
                FileInfo dump = new DirectoryInfo(dms.Base("diagnostics/oom")).GetFiles("dmsserver-oom-*.hprof").Single();
                // Exactly one report is waiting in the pending folder.
                XElement report = Report(Directory.GetFiles(dms.Base("diagnostics/oom/pending")).Single());
                Assert.Equal(dump.FullName, Entry(report, "dumpPath"));
                // The size is the dump file's length written in decimal.
                Assert.Equal(dump.Length.ToString(), Entry(report, "dumpSize"));
                Assert.Equal("Java heap space", Entry(report, "reason"));
                Assert.Contains("Heap-Dump: " + dump.FullName + ". Größe: " + dump.Length + " Bytes.", summary);
                // Since the stop came during the wait, no second start happened.
                Assert.Single(dms.Messages(), "Der DMSServer wird gestartet...");
            }
        }

        [Fact]
        public void SessionEnd_OnlyWritesLogEntries()
        {
            using (Installation dms = new Installation())
            {
                // A service that was never started: the session-end handler alone must produce the
                // events.
                ServerStarterService service = new ServerStarterService();
                MethodInfo sessionEnded = typeof(ServerStarterService).GetMethod("SessionEnded", BindingFlags.NonPublic | BindingFlags.Instance);

                // The handler is private and is called by reflection with a null sender.
                sessionEnded.Invoke(service, new object[] { null, new SessionEndedEventArgs(SessionEndReasons.Logoff) });
                sessionEnded.Invoke(service, new object[] { null, new SessionEndedEventArgs(SessionEndReasons.SystemShutdown) });

                // Only these two entries, one per reason, may appear.
                Assert.Equal(new[] { "Der Benutzer meldet sich ab", "Das System wird herunter gefahren" }, dms.Messages());
            }
        }

        /// <summary>The report's DOCTYPE names a DTD on the net, which is not read.</summary>
        internal static XElement Report(string file)
        {
            // DtdProcessing.Ignore skips the DOCTYPE without fetching the DTD and without
            // throwing, as Prohibit would.
            using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            {
                return XElement.Load(reader);
            }
        }

        internal static string Entry(XElement report, string key)
        {
            // Single fails the test if the key is missing or repeated among the entry elements
            // directly under the root.
            return report.Elements("entry").Single(entry => (string)entry.Attribute("key") == key).Value;
        }
    }
}
