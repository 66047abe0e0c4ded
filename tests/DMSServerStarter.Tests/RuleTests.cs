/*
 * Tests OutOfMemoryProcess and OutOfMemoryRecovery directly, without the service.
 * OutOfMemoryProcess is fed JVM output lines with timestamps and decides what happened.
 * OutOfMemoryRecovery counts restarts, picks and prunes dumps and writes reports below a per-test
 * folder. A new OutOfMemoryRecovery counts on from the restarts that earlier instances registered
 * over the same folder, so the count lives with the folder, not with the object.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DMSServerStarter.Tests
{
    /// <summary>The rules of the OutOfMemoryError recovery that job 9 rests on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// A fixed instant; every time is an offset from it, so results do not depend on the clock.
        /// </summary>
        private static readonly DateTimeOffset Ten = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID folder and
        /// restart history.
        /// </summary>
        private readonly string basePath = Path.Combine(Path.GetTempPath(), "dmsserverstarter-tests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void OutOfMemoryProcess_ReadsTheJvmLines()
        {
            // One process is given a dump path and the other takes it from the JVM's "Dumping heap
            // to" line.
            OutOfMemoryProcess given = new OutOfMemoryProcess("/d/vorgegeben.hprof");
            OutOfMemoryProcess observed = new OutOfMemoryProcess(null);
            foreach (OutOfMemoryProcess process in new[] { given, observed })
            {
                process.Observe("java.lang.OutOfMemoryError: Java heap space", Ten);
                process.Observe("Dumping heap to /d/jvm.hprof ...", Ten.AddSeconds(1));
            }

            // Before the terminating line, exit code 3 does not count as an out-of-memory exit.
            Assert.False(observed.IsOutOfMemoryExit(3));

            observed.Observe("Heap dump file created [123 bytes in 0.1 secs]", Ten.AddSeconds(2));
            observed.Observe("Terminating due to java.lang.OutOfMemoryError: Java heap space", Ten.AddSeconds(3));

            Assert.True(observed.IsOutOfMemoryExit(3));
            // The same lines with exit code 1 still do not count.
            Assert.False(observed.IsOutOfMemoryExit(1));
            // The time is taken from the first OutOfMemoryError line, not from the termination.
            Assert.Equal(Ten, observed.OccurredAt);
            Assert.Equal("Java heap space", observed.Reason);
            Assert.Equal("/d/jvm.hprof", observed.DumpPath);
            Assert.Equal("/d/vorgegeben.hprof", given.DumpPath);
            Assert.True(observed.DumpCompleted);
            // Only the "Heap dump file created" line marks a dump as complete; the given process
            // never saw it.
            Assert.False(given.DumpCompleted);
        }

        [Fact]
        public void OutOfMemoryRecovery_AllowsThreeRestartsInASlidingHour()
        {
            int count;
            Assert.True(new OutOfMemoryRecovery(basePath).TryRegisterRestart(Ten.AddMinutes(5), out count));
            Assert.True(new OutOfMemoryRecovery(basePath).TryRegisterRestart(Ten.AddMinutes(20), out count));
            Assert.True(new OutOfMemoryRecovery(basePath).TryRegisterRestart(Ten.AddMinutes(50), out count));
            Assert.Equal(3, count);

            // At +60 minutes the hour back reaches +0, so +5, +20 and +50 still count and the
            // fourth is refused without being registered.
            Assert.False(new OutOfMemoryRecovery(basePath).TryRegisterRestart(Ten.AddMinutes(60), out count));
            Assert.Equal(3, count);
            // At +66 the window starts at +6, so +5 drops out, leaving +20, +50 and +66: three
            // again. The refused +60 was never counted.
            Assert.True(new OutOfMemoryRecovery(basePath).TryRegisterRestart(Ten.AddMinutes(66), out count));
            Assert.Equal(3, count);
        }

        [Fact]
        public void OutOfMemoryRecovery_KeepsOnlyTheNewestDumpAndReportsAMissingOne()
        {
            OutOfMemoryRecovery recovery = new OutOfMemoryRecovery(basePath);
            string older = recovery.CreateDumpPath();
            string newest = recovery.CreateDumpPath();
            string foreign = Path.Combine(basePath, "dmsserver-oom-fremd.hprof");
            foreach (string dump in new[] { older, newest, foreign })
            {
                File.WriteAllText(dump, "");
            }

            // A dump that CreateDumpPath did not make does not cause the older one to be removed.
            recovery.RetainLatestDump(foreign);
            Assert.True(File.Exists(older));
            recovery.RetainLatestDump(newest);
            Assert.False(File.Exists(older));
            Assert.True(File.Exists(newest));

            OutOfMemoryProcess observed = new OutOfMemoryProcess(newest);
            observed.Observe("Terminating due to java.lang.OutOfMemoryError: Java heap space", Ten);
            // The process saw no dump-created line, and the report then gives "unbekannt" as path
            // and "missing" as status, though the empty file exists.
            recovery.WriteReport(observed, 42, null, -1, false, 3);

            XElement report = JobTests.Report(Directory.GetFiles(recovery.ReportDirectory).Single());
            Assert.Equal("unbekannt", JobTests.Entry(report, "dumpPath"));
            Assert.Equal("missing", JobTests.Entry(report, "dumpStatus"));
            Assert.Equal("false", JobTests.Entry(report, "restartAllowed"));
            Assert.Equal("3", JobTests.Entry(report, "restartCount"));
            Assert.Equal("42", JobTests.Entry(report, "processId"));
        }
    }
}
