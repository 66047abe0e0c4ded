namespace DMSServerStarter
{
    partial class ServerStarterService
    {
        private System.ComponentModel.IContainer components = null;

        private System.Diagnostics.EventLog eventLog;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            this.eventLog.BeginInit();
            this.CanShutdown = true;
            this.ServiceName = "DMSServer";
            this.eventLog.EndInit();
        }
    }
}
