using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using DMSServerStarter;
using Microsoft.Win32;
using Xunit;

// Port 37268 is fixed and Mono's registry is one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DMSServerStarter.Tests
{
    /// <summary>
    /// One DMSServer installation in a temporary folder: BasePath with the stand-in DMSServer.jar,
    /// java\bin\java.exe and repository, an empty Mono registry and its own local event log.
    /// </summary>
    internal sealed class Installation : IDisposable
    {
        internal const string AcuKey = "Software\\ObdaLor GmbH\\DMSServer";
        internal const string IsCobolKey = "Software\\RENDAREN-Dorradex GmbH";

        private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        internal readonly string Root = Path.Combine(Path.GetTempPath(), "dmsserverstarter-tests", Guid.NewGuid().ToString("N"));
        internal readonly string BasePath;
        internal ServerStarterService Service;

        static Installation()
        {
            // Mono reads the variable once, at the first registry access of the process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "dmsserverstarter-tests", "registry-" + Process.GetCurrentProcess().Id));
        }

        internal Installation(string basePathBelowRoot = "base")
        {
            BasePath = Path.Combine(Root, basePathBelowRoot);
            Directory.CreateDirectory(Base("repository"));
            Directory.CreateDirectory(Base("java/bin"));
            File.Copy(Path.Combine(Output, "DMSServer.jar"), Base("DMSServer.jar"));
            File.Copy(Path.Combine(Output, "java.exe"), Base("java/bin/java.exe"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "events"));
            Registry.LocalMachine.DeleteSubKeyTree("Software\\ObdaLor GmbH", false);
            Registry.LocalMachine.DeleteSubKeyTree(IsCobolKey, false);
        }

        internal string Base(string path)
        {
            return Path.Combine(BasePath, path);
        }

        /// <summary>Writes name/value pairs under HKLM\key; Close writes them to disk for other processes.</summary>
        internal void SetValues(string key, params object[] namesAndValues)
        {
            RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key);
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                registryKey.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
            }
            registryKey.Close();
        }

        /// <summary>
        /// The IS-COBOL vendor key with a Root whose product\dmsserver is BasePath (the installation
        /// is made with "fis/product/dmsserver"); the values go into its DMSServer subkey.
        /// </summary>
        internal void SetIsCobolValues(params object[] namesAndValues)
        {
            Directory.CreateDirectory(Path.Combine(Root, "fis/product/kfz3000"));
            SetValues(IsCobolKey, "Root", Path.Combine(Root, "fis"));
            SetValues(IsCobolKey + "\\DMSServer", namesAndValues);
        }

        /// <summary>The IS-COBOL key (BasePath from Root) or the ACU key with BasePath, and the values given.</summary>
        internal void Configure(bool isCobol, params object[] namesAndValues)
        {
            if (isCobol)
            {
                SetIsCobolValues(namesAndValues);
            }
            else
            {
                SetValues(AcuKey, new object[] { "BasePath", BasePath }.Concat(namesAndValues).ToArray());
            }
        }

        /// <summary>One line per start of the stand-in server: an exit code or "oom".</summary>
        internal void Orders(params string[] orders)
        {
            File.WriteAllLines(Base("orders.txt"), orders);
        }

        /// <summary>A folder entry ends with a slash; java.exe entries hold the executable stand-in.</summary>
        internal void Zip(string archive, params string[] entries)
        {
            using (ZipArchive zip = new ZipArchive(File.Create(Base(archive)), ZipArchiveMode.Create))
            {
                foreach (string name in entries)
                {
                    ZipArchiveEntry entry = zip.CreateEntry(name);
                    if (name.EndsWith("/"))
                    {
                        continue;
                    }
                    bool java = name.EndsWith("java.exe");
                    entry.ExternalAttributes = java ? Convert.ToInt32("755", 8) << 16 : 0;
                    using (Stream stream = entry.Open())
                    {
                        byte[] content = java ? File.ReadAllBytes(Path.Combine(Output, "java.exe")) : new byte[] { 42 };
                        stream.Write(content, 0, content.Length);
                    }
                }
            }
        }

        internal void Start()
        {
            Service = new ServerStarterService();
            Service.DoStart();
        }

        internal List<EventLogEntry> Events()
        {
            return new EventLog("Application").Entries.Cast<EventLogEntry>().ToList();
        }

        internal List<string> Messages()
        {
            return Events().Select(entry => entry.Message.Trim()).ToList();
        }

        /// <summary>Reads a file that the starter may still hold open.</summary>
        internal string Read(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(Base(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        internal string WaitForEvent(string fragment)
        {
            return WaitFor(() => Messages().FirstOrDefault(message => message.Contains(fragment)), fragment, () => string.Join("\n", Messages()));
        }

        internal string WaitForOutput(string fragment)
        {
            return WaitFor(() => File.Exists(Base("stdout.txt")) ? Read("stdout.txt").Split('\n').FirstOrDefault(line => line.Contains(fragment)) : null, fragment, () => Read("stdout.txt"));
        }

        /// <summary>A private field of the service, such as its worker thread, or of its worker.</summary>
        internal object Field(string name, bool ofWorker = false)
        {
            object owner = ofWorker ? Field("serverStarterThreadWorker") : Service;
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        internal static string WaitFor(Func<string> find, string fragment, Func<string> seen)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                string found = null;
                try
                {
                    found = find();
                }
                catch (Exception)
                {
                    // Mono's local event log fails on an entry that is still being written: read again.
                }
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Nicht gefunden: " + fragment + "\n" + seen());
        }

        /// <summary>Stops a service that is still running, so that no server outlives its test, and removes the folder with its heap dumps.</summary>
        public void Dispose()
        {
            if (Service != null)
            {
                Service.Stop();
            }
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
