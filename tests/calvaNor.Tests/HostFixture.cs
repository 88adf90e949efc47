using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using zenvaRio;
using Xunit;

namespace calvaNor.Tests
{
    // the host and port 30001 are shared: these tests never run in parallel
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>
    /// Starts the zenvaRio host the way calvaNor does and talks to it the way a device does.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// A folder unique to this fixture keeps runs apart. Dispose deletes it with everything in
        /// it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "calvaNor.Tests." + Guid.NewGuid().ToString("N"));
        readonly mobileInventServer server = new mobileInventServer();
        readonly ChannelFactory<IService> factory;

        public HostFixture()
        {
            // Changes calvaNor's shared settings object in place, the same object that the
            // Settings property returns. Every test in the collection sees these folders and this
            // port.
            zenvaRio.Settings settings = calvaNor.Settings.WebServiceSettings;
            settings.Port = FreePort().ToString();
            settings.DataPath = Folder("Data");
            settings.ReceivedPath = Folder("Received");
            settings.UpdatePath = Folder("Update");
            settings.LicensePath = Folder("Licenses");

            server.StartWebServiceHost();
            factory = new ChannelFactory<IService>(new BasicHttpBinding(), String.Format("http://localhost:{0}/miServer", settings.Port));
            Client = factory.CreateChannel();
        }

        public IService Client { get; private set; }

        public zenvaRio.Settings Settings
        {
            get { return calvaNor.Settings.WebServiceSettings; }
        }

        public string Folder(string name)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Registers a new device and returns its guid.
        /// </summary>
        public string Connect(string deviceId)
        {
            string guid = Guid.NewGuid().ToString();
            Assert.True(Client.Connect(deviceId, guid));
            return guid;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The device's side of the file transfer port that the server named, once the server listens on it.
        /// </summary>
        public static TcpClient ConnectFilePort(int port)
        {
            // Tries about 10 s (100 × 100 ms). Once i reaches 100 the filter is false, so the
            // 101st SocketException reaches the caller.
            for (int i = 0; ; i++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Polls for about 10 s. An IOException counts as not yet. The last check runs outside the
        /// catch, so a false result fails the assertion and an IOException propagates.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (condition())
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                    // the server still writes the file
                }
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// The client channel and factory close before the host stops. The folder is deleted last,
        /// after the host no longer uses it.
        /// </summary>
        public void Dispose()
        {
            ((IClientChannel)Client).Close();
            factory.Close();
            server.StopWebServiceHost();
            Directory.Delete(Root, true);
        }
    }
}
