/*
 * Keeps the on-disk bookkeeping for out-of-memory failures below serverBasePath\diagnostics\oom.
 * It hands out unique heap dump paths and deletes older dumps once a new one exists. It also
 * limits restarts to MaxRestarts per hour through a history file and writes one XML report per
 * failure into the pending subfolder. The history and each report are first written to a .tmp file
 * and then moved into place, so a reader of the final name does not see a partly written file.
 * WriteReport takes its time, reason and dump completion from an OutOfMemoryProcess that has seen
 * an out-of-memory line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace DMSServerStarter
{
    /// <summary>Verwaltet Neustart-Grenze, Haltbarkeit der Analysedatei und Ausfallbericht.</summary>
    internal sealed class OutOfMemoryRecovery
    {
        internal const string ReportDirectoryEnvironment = "DMSSERVER_OOM_REPORT_DIR";
        internal const int MaxRestarts = 3;
        internal const int RestartDelayMilliseconds = 60000;

        private readonly string diagnosticsDirectory;
        private readonly string historyFile;
        internal OutOfMemoryRecovery(string serverBasePath)
        {
            // GetFullPath makes the stored folder absolute, so paths built from it match the
            // directory comparison in RetainLatestDump.
            diagnosticsDirectory = Path.GetFullPath(Path.Combine(serverBasePath, "diagnostics", "oom"));
            ReportDirectory = Path.Combine(diagnosticsDirectory, "pending");
            historyFile = Path.Combine(diagnosticsDirectory, "restart-history.txt");
        }

        internal string ReportDirectory { get; private set; }

        internal string CreateDumpPath()
        {
            Directory.CreateDirectory(diagnosticsDirectory);
            // Only the name is produced and no file is created; the GUID in "N" format adds 32 hex
            // digits, so names do not repeat between runs.
            return Path.Combine(diagnosticsDirectory, "dmsserver-oom-" + Guid.NewGuid().ToString("N") + ".hprof");
        }

        internal void RetainLatestDump(string currentDumpPath)
        {
            // Does nothing unless the given dump exists and sits directly in the diagnostics
            // folder with the dump prefix, so a missing or foreign path causes no deletions.
            if (string.IsNullOrEmpty(currentDumpPath) || !File.Exists(currentDumpPath)
                || !string.Equals(Path.GetDirectoryName(currentDumpPath), diagnosticsDirectory, StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(currentDumpPath).StartsWith("dmsserver-oom-", StringComparison.Ordinal))
            {
                return;
            }
            foreach (string dump in Directory.GetFiles(diagnosticsDirectory, "dmsserver-oom-*.hprof"))
            {
                // Paths from GetFiles are built on the absolute folder, so a case-insensitive
                // match identifies the current dump; every other matching dump is deleted.
                if (!string.Equals(dump, currentDumpPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(dump);
                }
            }
        }

        internal bool TryRegisterRestart(DateTimeOffset now, out int restartCount)
        {
            DateTimeOffset cutoff = now.AddHours(-1);
            // Lines must be round-trip "o" timestamps, and a malformed line makes ParseExact throw
            // out of this method. Entries at or before the cutoff are dropped and not written
            // back.
            List<DateTimeOffset> restarts = File.Exists(historyFile)
                ? File.ReadAllLines(historyFile).Select(line => DateTimeOffset.ParseExact(line, "o", CultureInfo.InvariantCulture)).Where(time => time > cutoff).ToList()
                : new List<DateTimeOffset>();
            restartCount = restarts.Count;
            // With history 10:05, 10:20 and 10:50, a call at 11:00 finds all three newer than the
            // 10:00 cutoff and refuses with restartCount 3, leaving the file untouched. At 11:10
            // only two remain, so the restart is allowed and restartCount becomes 3.
            if (restartCount >= MaxRestarts)
            {
                return false;
            }
            restarts.Add(now);
            Directory.CreateDirectory(diagnosticsDirectory);
            string temporaryFile = historyFile + ".tmp";
            // File.Replace swaps the temporary file over an existing history; File.Move is used
            // the first time, when Replace would have no target.
            File.WriteAllLines(temporaryFile, restarts.Select(time => time.ToString("o", CultureInfo.InvariantCulture)), new System.Text.UTF8Encoding(false));
            if (File.Exists(historyFile))
            {
                File.Replace(temporaryFile, historyFile, null);
            }
            else
            {
                File.Move(temporaryFile, historyFile);
            }
            restartCount = restarts.Count;
            return true;
        }

        internal void WriteReport(OutOfMemoryProcess observation, int processId, string dumpPath, long dumpSize, bool restartAllowed, int restartCount)
        {
            Directory.CreateDirectory(ReportDirectory);
            string id = Guid.NewGuid().ToString("N");
            string reportFile = Path.Combine(ReportDirectory, "oom-" + id + ".xml");
            // OccurredAt throws unless the observation saw an out-of-memory line. A negative
            // dumpSize marks the dump as missing; otherwise DumpCompleted decides between complete
            // and incomplete. A null dumpPath is written as "unbekannt".
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "version", "1" },
                { "id", id },
                { "occurredAt", observation.OccurredAt.ToString("o", CultureInfo.InvariantCulture) },
                { "processId", processId.ToString(CultureInfo.InvariantCulture) },
                { "reason", observation.Reason ?? "" },
                { "dumpPath", dumpPath ?? "unbekannt" },
                { "dumpSize", dumpSize.ToString(CultureInfo.InvariantCulture) },
                { "dumpStatus", dumpSize < 0 ? "missing" : (observation.DumpCompleted ? "complete" : "incomplete") },
                { "restartAllowed", restartAllowed ? "true" : "false" },
                { "restartCount", restartCount.ToString(CultureInfo.InvariantCulture) }
            };
            string temporaryFile = reportFile + ".tmp";
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new System.Text.UTF8Encoding(false);
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(temporaryFile, settings))
            {
                writer.WriteStartDocument();
                // Uses the XML layout of Java properties files: a properties root with one entry
                // element per key, holding the value as text.
                writer.WriteDocType("properties", null, "http://java.sun.com/dtd/properties.dtd", null);
                writer.WriteStartElement("properties");
                foreach (KeyValuePair<string, string> value in values)
                {
                    writer.WriteStartElement("entry");
                    writer.WriteAttributeString("key", value.Key);
                    writer.WriteString(value.Value);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            // The report only gets its .xml name after the writer is closed, so the pending folder
            // does not show a partial report under that name.
            File.Move(temporaryFile, reportFile);
        }
    }
}
