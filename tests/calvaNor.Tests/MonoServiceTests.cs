/*
 * Runs calvaNor in two ways. The first test starts it as a real mono-service process from a copy
 * of the test binaries and checks what it leaves in its config file and log after a SIGTERM. The
 * second runs in-process and checks that activity messages from both calvaNor and zenvaRio reach
 * log4net at the custom USER level. The class joins the Host collection, so it never runs
 * alongside the other host tests. The second test changes the shared log4net repository and undoes
 * its appender and Configured flag in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using log4net.Appender;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using zenvaRio;
using Xunit;

namespace calvaNor.Tests
{
    [Collection("Host")]
    public class MonoServiceTests
    {
        [Fact]
        public void TheServiceReadsConfigOnStartLogsAndSavesConfigOnStop()
        {
            // A fresh folder per run keeps this service's config.xml, lock file and log apart from
            // other runs. Copying every file of the test's base directory gives calvaNor.exe its
            // dependencies.
            string bin = Path.Combine(Path.GetTempPath(), "calvaNor.Service." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            int port = HostFixture.FreePort();
            // Only Port and FileFormat are given. After the stop, the asserts expect ReceivedPath
            // with the value Received, which this config never sets, so the service must fill in
            // settings and write the whole config back.
            File.WriteAllText(Path.Combine(bin, "config.xml"), String.Format("<mIServer><Port>{0}</Port><FileFormat>xlsx</FileFormat></mIServer>", port));
            Directory.CreateDirectory(Path.Combine(bin, "Data"));
            File.WriteAllText(Path.Combine(bin, "Data", "stock.csv"), "Artikel;Menge\r\n");
            string lockFile = Path.Combine(bin, "calvaNor.lock");

            // -d makes bin the working directory, so Data, the config and the log resolve there.
            // -l names the file that receives the process id read below. --debug keeps
            // mono-service in the started process rather than sending it to the background, so
            // service.WaitForExit watches the real service.
            Process service = Process.Start(new ProcessStartInfo("mono-service", String.Format("--debug -d:{0} -l:{1} {0}/calvaNor.exe", bin, lockFile)) { UseShellExecute = false });
            try
            {
                ChannelFactory<IService> factory = new ChannelFactory<IService>(new BasicHttpBinding(), String.Format("http://localhost:{0}/miServer", port));
                string guid = Guid.NewGuid().ToString();
                // A CommunicationException while the host is not yet listening counts as not
                // ready. WaitFor retries 100 times at 100 ms, then asserts once more.
                HostFixture.WaitFor(() =>
                {
                    try
                    {
                        return factory.CreateChannel().Connect("SVC1", guid);
                    }
                    catch (CommunicationException)
                    {
                        return false;
                    }
                });
                // a download that no device fetches must not keep the service from stopping
                factory.CreateChannel().Download(guid, "stock.csv", 512);

                // SIGTERM to the id from the lock file drives the service's normal stop path. That
                // path is what writes the config and the stopped line checked below, within a 20
                // second bound.
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(20000));

                string config = File.ReadAllText(Path.Combine(bin, "config.xml"));
                Assert.Contains(String.Format("<Port>{0}</Port>", port), config);
                Assert.Contains("<FileFormat>xlsx</FileFormat>", config);
                Assert.Contains("<ReceivedPath>Received</ReceivedPath>", config);
                string log = File.ReadAllText(Path.Combine(bin, "calvaNor.log"));
                Assert.Contains(String.Format("zenvaRio Host started on http://localhost:{0}/miServer", port), log);
                Assert.Contains("Client OK", log);
                Assert.Contains("zenvaRio Host stopped.", log);
            }
            finally
            {
                // Kill only a process still running, so that a failed assert does not leave the
                // daemon holding its port and the folder being deleted.
                if (!service.HasExited)
                {
                    service.Kill();
                }
                Directory.Delete(bin, true);
            }
        }

        [Fact]
        public void ActivityIsLoggedAtTheUserLevelAfterTheLogLevelIsSet()
        {
            // OpenLog creates calvaNor's logger. Pointing zenvaRio at the same logger sends both
            // libraries' messages into one repository and so into the one MemoryAppender.
            calvaNor.Logging.OpenLog();
            zenvaRio.Logging.Logger = calvaNor.Logging.Logger;
            ILoggerRepository repository = calvaNor.Logging.Logger.Logger.Repository;
            // USER gets the value 45000, which lies between log4net's INFO (40000) and WARN
            // (60000). It therefore passes a DEBUG threshold, and events print USER as their level
            // name.
            repository.LevelMap.Add("USER", 45000);
            MemoryAppender appender = new MemoryAppender();
            ((Hierarchy)repository).Root.AddAppender(appender);
            // Hierarchy treats a repository that is not marked configured as disabled and drops
            // its events, so the flag is forced on and restored afterwards.
            bool configured = repository.Configured;
            repository.Configured = true;
            try
            {
                calvaNor.Logging.SetLogLevel("DEBUG");
                calvaNor.Logging.LogActivity("Inventur 1 abgeschlossen");
                zenvaRio.Logging.SetLogLevel("DEBUG");
                zenvaRio.Logging.LogActivity("Inventur 2 abgeschlossen");
                // Only messages containing Inventur are compared, so other events from the shared
                // logger do not matter. The order must be calvaNor's message first, then
                // zenvaRio's.
                Assert.Equal(new[] { "USER Inventur 1 abgeschlossen", "USER Inventur 2 abgeschlossen" },
                    appender.GetEvents().Select(e => e.Level + " " + e.RenderedMessage).Where(m => m.Contains("Inventur")));
            }
            finally
            {
                ((Hierarchy)repository).Root.RemoveAppender(appender);
                repository.Configured = configured;
            }
        }
    }
}
