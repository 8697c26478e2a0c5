/*
 * Hosts the updater as the Windows service "DorsatecAgoraUpdate". OnStart runs Updater.updateRun
 * on its own thread and OnStop aborts that thread. Start exposes OnStart so code outside the
 * service controller can start it.
 */
using System.Threading;
using System.ServiceProcess;

namespace Dorsatec.Agora.Update
{
    public class Service : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        Thread update;

        public Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // OnStart returns at once. The new thread is a foreground thread, so it keeps the
            // process alive.
            update = new Thread(new Updater().updateRun);
            update.Start();
        }

        /// <summary>
        /// updateRun has no exit of its own, so stopping relies on aborting the thread.
        /// </summary>
        protected override void OnStop()
        {
            update.Abort();
        }

        public void Start(string[] args) => this.OnStart(args);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "DorsatecAgoraUpdate";
        }
    }
}
