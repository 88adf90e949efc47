/*
 * Hosts a zenvaRio.Service object as an HTTP WCF service on localhost, either under the service
 * controller or in the console. OnStart runs StartWebServiceHost on a new thread; it builds the
 * host from the shared settings, attaches logging handlers to its lifecycle events and opens it,
 * and if the URL reservation is missing it adds one through netsh and retries once with a fresh
 * host. In console mode the same method then waits for Esc. StopWebServiceHost closes the host and
 * saves the settings, and OnStop then shuts logging down.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using System.Reflection;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

namespace calvaNor
{
    /// <summary>
    /// isMobile Service
    /// </summary>
    public class mobileInventServer : ServiceBase
    {
        private IContainer components = null;

        private readonly string assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        private readonly string assemblyName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);

        ServiceHost host = null;
        Uri baseAddress = null;
        zenvaRio.Service webService = null;
        /// <summary>
        /// Set only by the console loop; once true the loop ends and the host is stopped.
        /// </summary>
        bool terminate = false;
        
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
            this.ServiceName = "ComBarService";
        }
        
        public mobileInventServer()
        {
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Opens the log through Logging's lazy open and writes a blank entry.
            Logging.WriteLine();
        }

        protected override void OnStart(string[] args)
        {
            // A separate thread lets OnStart return to the service controller without waiting for
            // the host to open.
            Thread thread = new Thread(new ThreadStart(this.StartWebServiceHost));
            thread.Start();
        }

        protected override void OnStop()
        {
            StopWebServiceHost();
            // Logging closes after the host so the host's Closed handler can still write its
            // entry.
            Logging.CloseLog();
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logging.LogError("zenvaRio Host: " + e.ExceptionObject);
        }

        void host_UnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            Logging.LogError("zenvaRio Host: Unknown Message: " + e.Message);
        }

        void host_Faulted(object sender, EventArgs e)
        {
            Logging.LogError("zenvaRio Host: Failure.");
        }

        void host_Closed(object sender, EventArgs e)
        {
            Logging.LogInfo("zenvaRio Host stopped.");
        }

        void host_Closing(object sender, EventArgs e)
        {
            Logging.LogDebug("zenvaRio Host stopping...");
        }

        void host_Opened(object sender, EventArgs e)
        {
            Logging.LogInfo(String.Format("zenvaRio Host started on {0}", baseAddress));
        }

        void host_Opening(object sender, EventArgs e)
        {
            Logging.LogDebug("zenvaRio Host starting...");
        }


        #region Methods
        public void StartWebServiceHost()
        {
            var tag = "";
            if (Environment.UserInteractive)
            {
                tag = "[Console]";

                Console.WriteLine();
                Console.WriteLine("PRESS [ESC] to exit!");
                Console.WriteLine();
            }
            else
            {
                tag = "[Service]";
            }

            Logging.LogInfo(string.Format("{0} (v{1}) {2}", assemblyName, assemblyVersion, tag));
            
            // The host receives this single instance, so all requests share it along with the
            // logger and settings assigned here.
            this.webService = new zenvaRio.Service();
            webService.log = Logging.Logger;
            webService.Settings = Settings.WebServiceSettings;

            // The port comes from the loaded settings; the path segment is fixed as miServer.
            this.baseAddress = new Uri(string.Format("http://localhost:{0}/miServer", Settings.WebServiceSettings.Port));
            this.host = new ServiceHost(this.webService, baseAddress);

            host.Opening += new EventHandler(host_Opening);
            host.Opened += new EventHandler(host_Opened);
            host.Closing += new EventHandler(host_Closing);
            host.Closed += new EventHandler(host_Closed);
            host.Faulted += new EventHandler(host_Faulted);
            host.UnknownMessageReceived += new EventHandler<UnknownMessageReceivedEventArgs>(host_UnknownMessageReceived);

            try
            {
                host.Open();
            }
            catch (AddressAccessDeniedException)
            {
                Logging.LogError("Access denied: Trying to add local url to trusted ones! (Please run 'as Administrator' !)");
                // WCF throws this when the account may not register the HTTP URL; a URL
                // reservation is added before a single retry.
                ModifyHttpSettings();

                // Abort discards the failed host without a graceful close.
                host.Abort();

                Logging.LogDebug("Trying to start zenvaRio again...");
                // an aborted host can't be opened again: open a new one
                this.host = new ServiceHost(this.webService, baseAddress);
                host.Opening += new EventHandler(host_Opening);
                host.Opened += new EventHandler(host_Opened);
                host.Closing += new EventHandler(host_Closing);
                host.Closed += new EventHandler(host_Closed);
                host.Faulted += new EventHandler(host_Faulted);
                host.UnknownMessageReceived += new EventHandler<UnknownMessageReceivedEventArgs>(host_UnknownMessageReceived);
                // A second failure is only logged, leaving the process running without an open
                // host.
                try
                {
                    host.Open();
                }
                catch (Exception ex)
                {
                    Logging.LogError("Starting zenvaRio Host failed! Message: " + ex);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Starting zenvaRio Host failed! Message: " + ex);
            }

            if (Environment.UserInteractive)
            {
                // ReadKey blocks without echoing; any key other than Esc loops back to wait again.
                while (!terminate)
                {
                    // read key for Console-Mode stop
                    if (Console.ReadKey(true).Key == ConsoleKey.Escape)
                    {
                        terminate = true;
                    }
                }

                // shutdown calvaNorHost if exited
                StopWebServiceHost();
            }
        }

        public void StopWebServiceHost()
        {
            try
            {
                // host is still null if the start thread never reached the point where it creates
                // one.
                if (host != null)
                {
                    host.Close();
                }

                // Saves the settings even when no host was created, writing the current object to
                // config.xml.
                Settings.SaveConfig();
            }
            catch (Exception ex)
            {
                Logging.LogError("Stopping zenvaRio Host failed! Message: " + ex);
            }
        }

        // Modify settings to allow http connection for everyone to the service on the port specified in the config.
        public static void ModifyHttpSettings()
        { 
            // S-1-1-0 is the well-known Everyone SID; translating it yields the account name in
            // the system's language for netsh.
            string adminId = new System.Security.Principal.SecurityIdentifier("S-1-1-0").Translate(typeof(System.Security.Principal.NTAccount)).ToString();

            // The + wildcard reserves the path for every host name, covering the localhost address
            // the service opens.
            var arg = String.Format("http add urlacl url=http://+:{0}/miServer user={1}",Settings.WebServiceSettings.Port, adminId);
            ProcessStartInfo psi = new ProcessStartInfo("netsh", arg)
            {
                Verb = "runas",
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };
            Process process = Process.Start(psi);
            // Blocks until netsh exits, so it has finished before the caller retries the open.
            process.WaitForExit();
        }

        #endregion
    }
}
