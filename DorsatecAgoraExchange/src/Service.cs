/*
 * On start, it asks one Exchange instance for its Echo status and ends the process if that status
 * is Forbidden or NotFound. Otherwise it runs that instance's export, import and image-export
 * loops on three separate threads, and stopping aborts all three.
 */
using System;
using System.Threading;
using System.Net;
using System.ServiceProcess;

namespace Dorsatec.Agora.Exchange
{
    public class Service : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        Thread export, import, exportImg;

        public Service()
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            Exchange exchange = new Exchange();
            HttpStatusCode serviceStatus = exchange.Echo();
            // Any other status, including other error codes, lets startup continue.
            if (serviceStatus == HttpStatusCode.Forbidden || serviceStatus == HttpStatusCode.NotFound)
            {
                Log.Add(serviceStatus.ToString());
                Environment.Exit(0);
            }
            export = new Thread(exchange.ExportRun);
            import = new Thread(exchange.ImportRun);
            exportImg = new Thread(exchange.ExportImgRun);
            export.Start();
            import.Start();
            exportImg.Start();
        }
        protected override void OnStop()
        {
            // These threads exist only after OnStart has passed the status check.
            export.Abort();
            import.Abort();
            exportImg.Abort();
        }

        /// <summary>
        /// This gives the console path in Main access to the protected OnStart.
        /// </summary>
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
            this.ServiceName = "Service1";
        }
    }
}
