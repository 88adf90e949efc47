/*
 * Chooses how the process runs from its command line: install or uninstall the service, run the
 * host in the console, or hand over to the service controller. Install and uninstall first run an
 * optional firewall batch file from the Support folder, then call the framework installer on this
 * assembly, reporting errors to the console only.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Configuration.Install;

namespace calvaNor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Arguments are joined without separators, so only a lone switch matches: "-c" runs
            // console mode, but "-c x" becomes "-cx" and falls to the default service run.
            string arg1 = String.Concat(args);

            // Logs exceptions escaping any thread, since the catch below covers only this thread.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                switch (arg1)
                {
                    case "-i":
                    case "-install":
                        InstallService();
                        break;
                    case "-u":
                    case "-uninstall":
                        UninstallService();
                        break;
                    case "-c":
                        // StartWebServiceHost blocks until Esc is pressed, after which the using
                        // block disposes the service.
                        using (var service = new mobileInventServer())
                            service.StartWebServiceHost();
                        break;
                    case "-s":
                        ServiceBase.Run(new mobileInventServer());
                        break;
                    default:
                        ServiceBase.Run(new mobileInventServer());
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, without the stack trace.
                Logging.LogError(e.Message);
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logging.LogError(e.ExceptionObject);
        }

        private static void InstallService()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                var pathRules = Path.Combine(new FileInfo(path).Directory.FullName, @"Support\AddFirewallRule.bat");
                if (File.Exists(pathRules))
                {
                    // Waits for the batch file to finish before the installer runs.
                    Process.Start(pathRules).WaitForExit();
                }

                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }

            Console.WriteLine();
        }

        private static void UninstallService()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                var pathRules = Path.Combine(new FileInfo(path).Directory.FullName, @"Support\RemoveFirewallRule.bat");
                if (File.Exists(pathRules))
                {
                    Process.Start(pathRules).WaitForExit();
                }

                // "/u" puts InstallHelper into uninstall mode.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }

            Console.WriteLine();
        }
    }
}
