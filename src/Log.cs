/*
 * Declares a delegate for log messages tagged with a Windows event log entry type.
 */
using System.Diagnostics;

namespace DMSServerStarter
{
	public delegate void Log(string msg, EventLogEntryType type);
}
