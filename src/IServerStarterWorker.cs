/*
 * Declares the worker interface plus delegates that report a process exit code or a debug message.
 */
namespace DMSServerStarter
{
	public delegate void DMSServerStoppedCallback(int exitCode);
	public delegate void DebugLog(string msg);

	public interface IServerStarterWorker
	{
		bool InitializeShutdown();
		void AbortServer();
		void DoWork();
	}
}
