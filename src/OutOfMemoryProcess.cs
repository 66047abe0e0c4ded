/*
 * Watches a JVM process's standard output and error line by line for out-of-memory messages, while
 * passing every line on to the caller's writers. Run attaches the handlers, starts the process and
 * blocks until it exits. Each received line goes through Observe, which records the first
 * out-of-memory time, the heap dump path, whether the dump finished and the termination reason.
 * After the exit, IsOutOfMemoryExit combines the exit code with the recorded termination line.
 */
using System;
using System.Diagnostics;

namespace DMSServerStarter
{
    internal sealed class OutOfMemoryProcess
    {
        /// <summary>
        /// Only a line starting with this text sets TerminationDetected and Reason; it also counts
        /// as an out-of-memory line for OccurredAt.
        /// </summary>
        internal const string TerminationPrefix = "Terminating due to java.lang.OutOfMemoryError:";

        /// <summary>
        /// Output and error handlers can run on different threads at once, so Observe serializes
        /// its updates through this lock.
        /// </summary>
        private readonly object sync = new object();
        internal OutOfMemoryProcess(string dumpPath) { DumpPath = dumpPath; }

        internal bool TerminationDetected { get; private set; }
        internal bool DumpCompleted { get; private set; }
        internal string DumpPath { get; private set; }
        internal string Reason { get; private set; }
        private DateTimeOffset? occurredAt;
        /// <summary>
        /// Reading this before any out-of-memory line was observed throws
        /// InvalidOperationException, because the nullable has no value.
        /// </summary>
        internal DateTimeOffset OccurredAt { get { return occurredAt.Value; } }

        internal bool IsOutOfMemoryExit(int exitCode)
        {
            return exitCode == 3 && TerminationDetected;
        }

        internal int Run(Process process, Action<string> writeOutput, Action<string> writeError)
        {
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args)
            {
                ObserveAndForward(args.Data, writeOutput);
            };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
            {
                ObserveAndForward(args.Data, writeError);
            };

            process.Start();
            // Both streams must be redirected on the supplied Process. The handlers are attached
            // before Start, and reading begins after it.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless wait also waits for the redirected streams to finish, so every
            // line has passed Observe before ExitCode is read.
            process.WaitForExit();
            return process.ExitCode;
        }

        private void ObserveAndForward(string line, Action<string> writeLine)
        {
            // A null line signals the end of a stream and is not forwarded.
            if (line == null)
            {
                return;
            }
            Observe(line, DateTimeOffset.Now);
            writeLine(line);
        }

        internal void Observe(string line, DateTimeOffset receivedAt)
        {
            lock (sync)
            {
                if (line.StartsWith("java.lang.OutOfMemoryError:", StringComparison.Ordinal)
                    || line.StartsWith(TerminationPrefix, StringComparison.Ordinal))
                {
                    // Only the first matching line sets the time; later ones are ignored.
                    if (!occurredAt.HasValue)
                    {
                        occurredAt = receivedAt;
                    }
                }
                if (DumpPath == null && line.StartsWith("Dumping heap to ", StringComparison.Ordinal)
                    && line.EndsWith(" ...", StringComparison.Ordinal))
                {
                    // Strips the 16-character prefix and the 4-character suffix: "Dumping heap to
                    // a.hprof ..." (27 characters) gives Substring(16, 7), "a.hprof". A path
                    // passed to the constructor is never replaced.
                    DumpPath = line.Substring("Dumping heap to ".Length, line.Length - "Dumping heap to ".Length - 4);
                }
                if (line.StartsWith("Heap dump file created [", StringComparison.Ordinal))
                {
                    DumpCompleted = true;
                }
                if (line.StartsWith(TerminationPrefix, StringComparison.Ordinal))
                {
                    TerminationDetected = true;
                    // The text after the prefix is trimmed, so " Java heap space" becomes "Java
                    // heap space".
                    Reason = line.Substring(TerminationPrefix.Length).Trim();
                }
            }
        }
    }
}
