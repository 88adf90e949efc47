/*
 * A single WCF service instance admits devices by GUID and then serves file work against
 * configured data, received and update directories. Connect or Connect2 must come first: they put
 * the GUID into authorizedDevices, and most other operations check that table before doing
 * anything. Download and Upload reserve a port from transferPorts and start a thread that listens
 * on it, so the client reads the port from the reply and then streams the file over raw TCP.
 * Received CSV files can later be inserted through ODBC or appended to other files on a background
 * thread. CheckUpdate reads the version of an executable inside a CAB package. Settings must be
 * set before any call, because every path is built from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;

namespace zenvaRio
{
    /// <summary>
    /// Single instance mode means one Service object serves every client, so authorizedDevices,
    /// licensedDevices and transferPorts persist across calls. The transfer and merge threads this
    /// class starts keep running after the call that started them has returned.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Service : zenvaRio.IService
    {

        /// <summary>
        /// Reads and writes the shared Logging.Logger, so setting it changes the logger for every
        /// user of Logging, not only for this instance.
        /// </summary>
        public ILog log
        {
            get { return Logging.Logger; }
            set { Logging.Logger = value; }
        }

        #region "Private Members"


        /// <summary>
        /// Maps each GUID string to a boxed AuthorizedDevice. Entries are added only in DoConnect
        /// and are never removed here, so a GUID stays authorized for the life of the instance.
        /// Readers unbox it with a cast, which gives them a copy.
        /// </summary>
        private readonly Hashtable authorizedDevices = new Hashtable();
        /// <summary>
        /// Relative Settings paths are resolved against the directory of the executing assembly,
        /// not against the process current directory.
        /// </summary>
        private readonly string WorkingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Stays null until the first DoConnect loads it from the license file; after that the
        /// cached list is reused.
        /// </summary>
        private List<string> licensedDevices;
        private TcpListener tcpListener;
        /// <summary>
        /// Holds the ports reserved by transfers that are still running. Every access goes through
        /// lock(transferPorts) in ReserveTransferPort and ReleaseTransferPort.
        /// </summary>
        private readonly List<int> transferPorts = new List<int>();

        /// <summary>
        /// Records what DoConnect saw when a GUID first connected; later calls use DeviceID from it
        /// for logging, file name patterns and transfer info.
        /// </summary>
        private struct AuthorizedDevice
        {
            public string DeviceIP { get; set; }
            public string DeviceID { get; set; }
            public string AppName { get; set; }
        }

        #endregion

        #region "Public Members"

        public zenvaRio.Settings Settings { get; set; }

        /// <summary>
        /// Describes one file transfer. It is returned to the client and also boxed as the start
        /// argument of the listener threads. filename holds only the name, sourceFilename the full
        /// server path that DownloadFileListener reads, and port the TCP port the client must
        /// connect to.
        /// </summary>
        public struct RemoteFileInfo
        {
            public string deviceID;
            public string filename;
            public long filesize;
            public int buffersize;
            public int port;
            public string sourceFilename;

            public RemoteFileInfo(string deviceId, string file, long size, int buffer, int Port, string SourceFilename)
            {
                deviceID = deviceId;
                filename = file;
                filesize = size;
                buffersize = buffer;
                port = Port;
                sourceFilename = SourceFilename;
            }
        }

        #endregion

        #region "Protected Methods"


        /// <summary>
        /// Logs exceptions that escape any thread in the AppDomain, which includes the transfer and
        /// merge threads started by this class.
        /// </summary>
        public Service()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logging.LogError(e.ExceptionObject);
        }


        /// <summary>
        /// Legacy entry point; it passes an empty application name to DoConnect.
        /// </summary>
        public bool Connect(string deviceId, string guid)
        {
            return DoConnect(deviceId, guid, "");
        }

        public bool Connect2(string deviceId, string guid, string appName)
        {
            return DoConnect(deviceId, guid, appName);
        }

        /// <summary>
        /// Returns true at once for a GUID that is already authorized and does not update its
        /// stored device ID, IP or app name. A known GUID coming from another device keeps its
        /// first record. For a new GUID it loads the license list once and records the device in
        /// authorizedDevices.
        /// </summary>
        private bool DoConnect(string deviceId, string guid, string appName)
        {
            // Returns "<unknown>" when no remote endpoint can be read, so logging and the stored
            // DeviceIP never fail because of it.
            string clientIP = GetClientAddress();
            if (authorizedDevices.ContainsKey(guid))
            {
                Logging.LogDebug(String.Format("Client {0} re-connected", deviceId));
                // Client has already been autorized!
                return true;
            }

            Logging.LogDebug("New Client connected!");
            Logging.LogDebug(String.Format(" Client {0}, GUID {1} IP {2} (App {3})!", deviceId, guid, clientIP, appName));

            //
            // Check, if client is licensed!
            //

            string fileName = "";
            if (licensedDevices == null)
            {
                // A relative LicensePath such as "license.dat" becomes
                // WorkingDirectory\license.dat; a rooted one is used as given.
                if (!Path.IsPathRooted(Settings.LicensePath))
                {
                    fileName = Path.Combine(WorkingDirectory, Settings.LicensePath);
                }
                else
                {
                    fileName = Settings.LicensePath;
                }
                licensedDevices = License.GetLicensedDevices(fileName);
            }
            if (!licensedDevices.Contains(guid))
            {
                licensedDevices.Add(guid);
            }

            bool RetVal = false;
            if (licensedDevices.Contains(guid))
            {
                // Client is licensed, we store the device guid and id to handle
                // next functions
                RetVal = true;
                // Hashtable.Add throws on a duplicate key, so the entry is only added when absent.
                if (!authorizedDevices.ContainsKey(guid))
                {
                    authorizedDevices.Add(
                        guid,
                        new AuthorizedDevice() { DeviceID = deviceId, DeviceIP = clientIP, AppName = appName }
                        );
                }
                Logging.LogDebug("Client OK");
            }
            else
            {
                // no license, no service!
                Logging.LogWarn(String.Format("No license found - Client {0}, IP-Adress {1}, GUID  {2}!", deviceId, clientIP, guid));
                RetVal = false;
            }
            return RetVal;
        }

        /// <summary>
        /// Returns the RemoteFileInfo object of the configured user list file.
        /// </summary>
        public RemoteFileInfo GetUserList(string guid, int bufferSize)
        {
            // GetFileInfo repeats this check, but the check here gives the denial before any path
            // work is done.
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            string userListFileName;

            if (!Path.IsPathRooted(Settings.DataPath))
            {
                userListFileName = Path.Combine(Path.Combine(WorkingDirectory, Settings.DataPath), Settings.UserListFileName);
            }
            else
            {
                userListFileName = Path.Combine(Settings.DataPath, Settings.UserListFileName);
            }

            // Returns metadata only; no TCP listener is started for this file. A missing file
            // surfaces as FileNotFoundException from GetFileInfo.
            RemoteFileInfo remoteFileInfo = GetFileInfo(guid, userListFileName, bufferSize);
            Logging.LogDebug(String.Format("GetUserList: Client {0}, File {1}", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID, userListFileName));
            return remoteFileInfo;

        }

        public string[] GetFiles(string path)
        {
            // A missing directory returns null before the containment check. A relative path is
            // resolved against the process current directory by both Directory.Exists and
            // IsInDirectory.
            if (!Directory.Exists(path))
                return null;
            // Path.Combine returns its second argument when that argument is rooted, so these
            // allowed roots also work when DataPath or ReceivedPath is absolute.
            if (!IsInDirectory(path, Path.Combine(WorkingDirectory, Settings.DataPath)) && !IsInDirectory(path, Path.Combine(WorkingDirectory, Settings.ReceivedPath)))
                throw new UnauthorizedAccessException("Path not allowed!");
            return Directory.GetFiles(path, "*.*");
        }

        /// <summary>
        /// Returns information about a LoadData file (with header). An example method, to use, when building
        /// your own DB access.
        /// If the first matching file is an Excel file, it is converted to CSV.
        /// </summary>
        public LoadDataFileInfo GetDataFileInfo(string guid)
        {
            // Looks in the data directory for files whose names start with the device's ID and
            // takes the first match. Excel files are converted to CSV first. The header line
            // becomes a comma-separated DataSchema, and a tab-separated file is rewritten with
            // semicolons. When the directory is missing or nothing matches, it returns an empty
            // LoadDataFileInfo.
            if (!CheckDevice(guid))
            {
                throw new UnauthorizedAccessException("Client not authorized!");
            }

            Logging.LogDebug("GetDatafileInfo: Client " + ((AuthorizedDevice)authorizedDevices[guid]).DeviceID);

            LoadDataFileInfo LoadDataFileInfo = new LoadDataFileInfo();
            string dataFilePath;

            if (!Path.IsPathRooted(Settings.DataPath))
            {
                dataFilePath = Path.Combine(WorkingDirectory, Settings.DataPath);
            }
            else
            {
                dataFilePath = Settings.DataPath;
            }

            // All file access below happens inside the Impersonator scope, built from the
            // configured user name, domain and password, and that scope ends when the using block
            // ends.
            using (Impersonator imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
            {
                if (!Directory.Exists(dataFilePath))
                {
                    Logging.LogError("GetDataFileInfo: Data-Dir path not found!");
                    return LoadDataFileInfo;
                }

                // The pattern is the device ID followed by "*.*". For DeviceID "D7" it matches
                // "D7.csv" and "D7_orders.xlsx" in the top directory only. Directory.GetFiles does
                // not promise any order, so which file counts as the first one is not fixed.
                string[] Files = Directory.GetFiles(
                    dataFilePath,
                    String.Format("{0}*.*", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID),
                    SearchOption.TopDirectoryOnly);
                string csvSeparator = "";
                Logging.LogDebug("GetDataFileInfo: Data-Path " + dataFilePath);
                Logging.LogDebug(String.Format("GetDataFileInfo: Searching for filepattern: {0}*.*", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID));
                if (Files.Length > 0)
                {
                    // Contains("xls") matches .xls, .xlsx and .xlsm alike; every such file goes
                    // through ExcelImport.ConvertToCSV, and DataFile then points at the file it
                    // returns.
                    if (Path.GetExtension(Files[0]).ToLower().Contains("xls"))
                    {
                        // convert excel 2007 to csv
                        LoadDataFileInfo.DataFile = zenvaRio.Excel.ExcelImport.ConvertToCSV(Files[0], true);
                    }
                    else
                    {
                        // Files[0] is already a full path under dataFilePath, so this yields the
                        // same path.
                        LoadDataFileInfo.DataFile = Path.Combine(dataFilePath, Path.GetFileName(Files[0]));
                    }

                    Logging.LogDebug("GetDataFileInfo: Found " + Path.GetFileName(Files[0]));

                    // Only the first line is read, in the system's default ANSI code page, to find
                    // the separator and the schema; the reader is closed before any conversion
                    // touches the file.
                    StreamReader sr = new StreamReader(LoadDataFileInfo.DataFile, Encoding.Default);
                    string line = sr.ReadLine();
                    sr.Close(); sr.Dispose();

                    // A tab wins over a semicolon when the header has both. A header with neither
                    // character stops processing with a FormatException.
                    if (line.Contains("\t"))
                    {
                        line = line.Replace("\t", ",");
                        csvSeparator = "\t";
                    }
                    else if (line.Contains(";"))
                    {
                        line = line.Replace(";", ",");
                        csvSeparator = ";";
                    }
                    else
                    {
                        Logging.LogError("GetDataFileInfo: Unknown fileFormat! Can't proceed with file processing! PLease check your datafile!");
                        throw new FormatException("Eingabedatei weist ein ungültiges Format auf!");
                    }

                    // ein "," am ende ist nicht erlaubt, check it!
                    if (line.EndsWith(","))
                    {
                        // Strips every trailing comma, so the header "Id;Name;;" becomes
                        // "Id,Name,," and then "Id,Name".
                        while (line.EndsWith(","))
                        {
                            line = line.Remove(line.Length - 1);
                        }
                    }
                    LoadDataFileInfo.DataSchema = line;

                    //
                    // if separator char is not semicolon, convert the whole file
                    //
                    if (csvSeparator != ";")
                    {
                        // Only tab files reach this point. ConvertDataFile deletes the original
                        // and returns a .tmp sibling, and that .tmp name still matches the device
                        // pattern on later calls.
                        LoadDataFileInfo.DataFile = ConvertDataFile(LoadDataFileInfo.DataFile, csvSeparator);
                    }
                }
                else
                {
                    Logging.LogDebug("GetDataFileInfo: No file found, Device " + ((AuthorizedDevice)authorizedDevices[guid]).DeviceID);
                    // Lists every file in the data directory in the debug log so that a pattern
                    // mismatch can be seen.
                    String[] dir = Directory.GetFiles(dataFilePath);
                    Logging.LogDebug("GetDataFileInfo: Listing Directory Content)");
                    for (int i = 0; i < dir.Length; i++)
                    {
                        Logging.LogDebug("GetDataFileInfo: " + dir[i]);
                    }
                }
            }
            return LoadDataFileInfo;

        }

        /// <summary>
        /// Works like GetDataFileInfo, but the file name pattern is the device ID followed by the
        /// extra pattern and "*.*". For DeviceID "D7" and pattern "_in" it searches for "D7_in*.*".
        /// It does not log the directory listing when nothing matches.
        /// </summary>
        public LoadDataFileInfo GetDataFileInfo2(string guid, string pattern)
        {
            if (!CheckDevice(guid))
            {
                throw new UnauthorizedAccessException("Client not authorized!");
            }

            Logging.LogDebug("GetDatafileInfo: Client " + ((AuthorizedDevice)authorizedDevices[guid]).DeviceID);

            LoadDataFileInfo LoadDataFileInfo = new LoadDataFileInfo();
            string DataFilePath;

            if (!Path.IsPathRooted(Settings.DataPath))
            {
                DataFilePath = Path.Combine(WorkingDirectory, Settings.DataPath);
            }
            else
            {
                DataFilePath = Settings.DataPath;
            }

            using (Impersonator Imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
            {
                if (!Directory.Exists(DataFilePath))
                {
                    Logging.LogError("GetDataFileInfo: Data-Dir path not found!");
                    return LoadDataFileInfo;
                }

                String[] Files = Directory.GetFiles(DataFilePath, String.Format("{0}{1}*.*", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID, pattern), SearchOption.TopDirectoryOnly);
                if (Files.Length > 0)
                {

                    if (Path.GetExtension(Files[0]).ToLower().Contains("xls"))
                    {
                        // convert excel 2007 to csv
                        LoadDataFileInfo.DataFile = zenvaRio.Excel.ExcelImport.ConvertToCSV(Files[0], true);
                    }
                    else
                    {

                        LoadDataFileInfo.DataFile = Path.Combine(DataFilePath, Path.GetFileName(Files[0]));
                    }
                    Logging.LogDebug("GetDataFileInfo: Found " + Path.GetFileName(Files[0]));

                    string CsvSeparator = "";

                    StreamReader SR = new StreamReader(LoadDataFileInfo.DataFile, Encoding.Default);
                    string Line = SR.ReadLine();
                    SR.Close(); SR.Dispose();

                    // A tab is tested before a semicolon, exactly as in GetDataFileInfo, so both
                    // methods produce the same schema for the same file.
                    if (Line.Contains("\t"))
                    {
                        Line = Line.Replace("\t", ",");
                        CsvSeparator = "\t";
                    }
                    else if (Line.Contains(";"))
                    {
                        Line = Line.Replace(";", ",");
                        CsvSeparator = ";";
                    }
                    else
                    {
                        Logging.LogError("GetDataFileInfo: Unknown fileFormat! Can't proceed with file processing! Please check your datafile!");
                        throw new FormatException("Eingabedatei weist ein ungültiges Format auf!");
                    }

                    // ein "," am ende ist nicht erlaubt, check it!
                    if (Line.EndsWith(","))
                    {
                        // For example, "A\tB\t" becomes "A,B," and then "A,B".
                        while (Line.EndsWith(","))
                        {
                            Line = Line.Remove(Line.Length - 1);
                        }
                    }

                    LoadDataFileInfo.DataSchema = Line;

                    //
                    // if separator char is not semicolon, convert the whole file
                    //
                    if (CsvSeparator != ";")
                    {
                        LoadDataFileInfo.DataFile = ConvertDataFile(LoadDataFileInfo.DataFile, CsvSeparator);
                    }
                }
                else
                {
                    Logging.LogDebug("GetDataFileInfo: No file found, Device " + ((AuthorizedDevice)authorizedDevices[guid]).DeviceID);
                }
            }
            return LoadDataFileInfo;
        }

        /// <summary>
        /// Returns the name of the converted file
        /// </summary>
        private static string ConvertDataFile(string filePath, string separator)
        {
            string NewPath = Path.GetDirectoryName(filePath);
            // ChangeExtension replaces only the last extension, so "D7.txt" becomes "D7.tmp" in
            // the same directory.
            string NewFileName = Path.ChangeExtension(Path.GetFileName(filePath), "tmp");
            NewPath = Path.Combine(NewPath, NewFileName);

            Logging.LogDebug(String.Format("ConvertDataFile: Converting Datafile '{0}' with separator '{1}'", Path.GetFileName(filePath), separator));
            using (StreamReader sr = new StreamReader(filePath, Encoding.Default))
            {
                // The writer is disposed before the reader, so the .tmp file is complete and
                // closed before the source is deleted.
                using (StreamWriter sw = new StreamWriter(NewPath, false, Encoding.Default))
                {
                    while (!sr.EndOfStream)
                    {
                        sw.WriteLine(sr.ReadLine().Replace(separator, ";"));
                    }
                }
            }

            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                Logging.LogError("ConvertDataFile: Error on file delete: " + e.Message);
            }

            return NewPath;
        }

        /// <summary>
        /// Deletes a file that lies under the data or received directory. A missing file, or a
        /// failed delete, is logged rather than thrown, so the caller cannot tell these cases from
        /// success.
        /// </summary>
        public void DeleteFile(string guid, string fileToDelete)
        {
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            Logging.LogDebug(String.Format("DeleteFile: Client {0}, File {1}", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID, fileToDelete));
            // The containment check runs before impersonation and resolves a relative fileToDelete
            // against the process current directory.
            if (!IsInDirectory(fileToDelete, Path.Combine(WorkingDirectory, Settings.DataPath)) && !IsInDirectory(fileToDelete, Path.Combine(WorkingDirectory, Settings.ReceivedPath)))
                throw new UnauthorizedAccessException("Path not allowed!");

            using (Impersonator Imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
            {
                if (!File.Exists(fileToDelete))
                {
                    Logging.LogError("DeleteFile: File not found!");
                    return;
                }
                try
                {
                    File.Delete(fileToDelete);
                }
                catch (Exception e)
                {
                    Logging.LogError(String.Format("DeleteFile: Couldn't delete file {0}! Error {1}", fileToDelete, e.Message));
                }
            }
        }

        /// <summary>
        /// Download a file
        /// </summary>
        public RemoteFileInfo Download(string guid, string fileName, int bufferSize)
        {
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            // A relative name such as "orders.csv" is placed under the data directory; a rooted
            // name is kept as given and must still pass the data directory check.
            if (!Path.IsPathRooted(fileName))
            {
                if (!Path.IsPathRooted(Settings.DataPath))
                {
                    fileName = Path.Combine(Path.Combine(WorkingDirectory, Settings.DataPath), fileName);
                }
                else
                {
                    fileName = Path.Combine(Settings.DataPath, fileName);
                }
            }
            if (!IsInDirectory(fileName, Path.Combine(WorkingDirectory, Settings.DataPath)))
                throw new UnauthorizedAccessException("Path not allowed!");
            Logging.LogDebug(String.Format("DownloadFile: Client {0}, {1}", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID, fileName));
            using (Impersonator Imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                if (!fileInfo.Exists)
                {
                    throw new FileNotFoundException(String.Format("File {0} not found!", fileName));
                }

                // The port reserved here stays taken until DownloadFileListener's finally block
                // releases it. The filesize captured now decides how many bytes the listener
                // sends.
                RemoteFileInfo result = new RemoteFileInfo(
                    (((AuthorizedDevice)authorizedDevices[guid]).DeviceID), fileInfo.Name, fileInfo.Length, bufferSize, ReserveTransferPort(), fileInfo.FullName);

                // Create a thread for the TCP/IP transmission
                Thread thread = new Thread(new ParameterizedThreadStart(DownloadFileListener), 1);
                // As a background thread it does not keep the process alive while it waits for a
                // client.
                thread.IsBackground = true;
                thread.Start(result);
                Logging.LogDebug(String.Format("Thread {0} created, Port {1}", thread.ManagedThreadId, result.port));

                return result;
            }
        }


        /// <summary>
        /// Returns size and names only and starts no transfer. The port field is filled with a
        /// fixed value instead of a reserved port.
        /// </summary>
        public RemoteFileInfo GetFileInfo(string guid, string fileName, int bufferSize)
        {
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            Logging.LogDebug("GetFileInfo: Client " + ((AuthorizedDevice)authorizedDevices[guid]).DeviceID);

            using (Impersonator Imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
            {
                FileInfo fileInfo = new FileInfo(fileName);
                if (!fileInfo.Exists)
                {
                    throw new FileNotFoundException(String.Format("File {0} not found!", fileName));
                };

                RemoteFileInfo result = new RemoteFileInfo(
                    (((AuthorizedDevice)authorizedDevices[guid]).DeviceID),
                    fileInfo.Name, fileInfo.Length, bufferSize, 30001, fileInfo.FullName);
                return result;
            }
        }

        /// <summary>
        /// Checks that the target name stays inside the received directory, reserves a port and
        /// starts a thread that listens for the sender. It returns the port so the client can
        /// connect and push size bytes. A name such as "..\x.csv" resolves outside the directory
        /// and is rejected.
        /// </summary>
        public int Upload(string guid, string fileName, long size, int bufferSize)
        {
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            Logging.LogDebug(String.Format("UploadFile: Client {0}, {1} {2}", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID, fileName, size));
            // Path.Combine returns ReceivedPath itself when it is rooted, so this matches the
            // directory that AcceptClientCallback later writes into.
            string receivedDir = Path.Combine(WorkingDirectory, Settings.ReceivedPath);
            if (!IsInDirectory(Path.Combine(receivedDir, fileName), receivedDir))
                throw new UnauthorizedAccessException("Path not allowed!");
            using (Impersonator Imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
            {

                // Create a thread for the TCP/IP transmission
                int port = ReserveTransferPort();
                // This thread only starts the listener and an asynchronous accept, then it ends.
                // The receive itself runs later in AcceptClientCallback.
                Thread thread = new Thread(new ParameterizedThreadStart(UploadFileListener), 1);
                thread.Start(new RemoteFileInfo(
                    (((AuthorizedDevice)authorizedDevices[guid]).DeviceID), fileName, size, bufferSize, port, ""));
                Logging.LogDebug(String.Format("Thread {0} created, Port {1}", thread.ManagedThreadId, port));

                return port;
            }
        }
#endregion

        #region "Private Methods"

        /// <summary>
        /// Runs when the upload client connects. AsyncState is the two-element array built in
        /// UploadFileListener: the listener, then the boxed RemoteFileInfo. The method writes the
        /// incoming bytes to the received directory, stops the listener, releases the port, and for
        /// CSV files triggers an Excel export when the configured format is not CSV.
        /// </summary>
        void AcceptClientCallback(IAsyncResult result)
        {
            TcpListener tcpListener = null;
            RemoteFileInfo informations = new RemoteFileInfo();
            string ReceivedDir = null;
            try
            {
                // Both values are read inside the try block, so a bad AsyncState is logged instead
                // of escaping on a thread-pool thread.
                tcpListener = (result.AsyncState as object[])[0] as TcpListener;

                informations = (RemoteFileInfo)(result.AsyncState as object[])[1];

                using (TcpClient client = tcpListener.EndAcceptTcpClient(result))
                {
                    Logging.LogDebug(String.Format("Client {0} connected, receiving data!", informations.deviceID));

                    // now let's go for receving the data itself, however this part is untyped ...
                    if (!Path.IsPathRooted(Settings.ReceivedPath))
                    {
                        ReceivedDir = Path.Combine(WorkingDirectory, Settings.ReceivedPath);
                    }
                    else
                    {
                        ReceivedDir = Settings.ReceivedPath;
                    }
                    if (!Directory.Exists(ReceivedDir))
                    {
                        // let's create the directory
                        Tools.CreateDirectory(new DirectoryInfo(ReceivedDir));
                    }

                    // FileMode.Create overwrites an existing file of the same name, so a repeated
                    // upload replaces the earlier one.
                    using (FileStream fileStream = new FileStream(Path.Combine(ReceivedDir, informations.filename),
                                                                  FileMode.Create, FileAccess.Write))
                    {
                        byte[] block = new byte[informations.buffersize];
                        long totalReceived = 0;
                        int currentRead = 0;
                        // Receives until filesize bytes have arrived or the peer closes the
                        // connection, which Receive reports as 0. With filesize 10000 and
                        // buffersize 4096, reads of at most 4096 bytes repeat until the total
                        // reaches 10000. Because the loop is a do-while, it tries one receive even
                        // when filesize is 0.
                        do
                        {
                            currentRead = client.Client.Receive(block, SocketFlags.None);
                            if (currentRead == 0)
                                break;
                            fileStream.Write(block, 0, currentRead);
                            totalReceived += currentRead;
                        } while (totalReceived < informations.filesize);
                        fileStream.Flush();
                        fileStream.Close();
                        Logging.LogDebug(String.Format("Received {0} bytes", totalReceived));
                    }
                    client.Close();

                }
            }
            catch (Exception ex)
            {
                Logging.LogError("Error while receiving file! " + ex);
            }
            finally
            {
                Logging.LogDebug(String.Format("Client {0} disconnected!", informations.deviceID));
                // The listener and port are released only when the listener was obtained from
                // AsyncState.
                if (tcpListener != null)
                {
                    tcpListener.Stop();
                    Logging.LogDebug(String.Format("TCP Listener stopped!"));
                    ReleaseTransferPort(informations.port);
                }
                // ReceivedDir is set only after a client was accepted, so the Excel step is
                // skipped when the accept itself failed.
                if (ReceivedDir != null)
                {
                    // excel generation
                    if (Path.GetExtension(informations.filename).ToLower() == ".csv" && this.Settings.ExportFormat != Settings.FileExportFormat.csv)
                    {
                        // The export runs even after a receive error caught above, so it can work
                        // on a partly written CSV.
                        zenvaRio.Excel.ExcelExport.CreateExcelFile(this.Settings.ExportFormat, Path.Combine(ReceivedDir, informations.filename), informations.deviceID, true);
                    }
                }
            }
        }
        /// <summary>
        /// Starts a listener on the reserved port on all interfaces and hands it to
        /// AcceptClientCallback. No timeout is set, so the port stays reserved until a client
        /// connects and the callback finishes. The port is released here only if starting the
        /// listener fails.
        /// </summary>
        private void UploadFileListener(object obj)
        {
            try
            {
                RemoteFileInfo fileInfo = (RemoteFileInfo)obj;
                Logging.LogDebug(String.Format("Starting TCP Listener on Port {0}", fileInfo.port));
                TcpListener tcpListener = new TcpListener(IPAddress.Any, fileInfo.port);
                tcpListener.Start();

                Logging.LogDebug(String.Format("Waiting for client..."));
                tcpListener.BeginAcceptTcpClient(new AsyncCallback(AcceptClientCallback), new object[] { tcpListener, fileInfo });
            }
            catch (Exception e)
            {
                Logging.LogError("UploadFile Exception: " + e.Message);
                ReleaseTransferPort(((RemoteFileInfo)obj).port);
            }
        }

        /// <summary>
        /// Blocks this thread until one client connects, then sends the file in blocks of
        /// buffersize bytes. With filesize 10000 and buffersize 4096, it sends 4096, 4096 and then
        /// 1808 bytes. The finally block always stops the listener and releases the port, even
        /// after an error.
        /// </summary>
        private void DownloadFileListener(object obj)
        {
            TcpListener tcpListener = null;
            try
            {
                RemoteFileInfo fileInfo = (RemoteFileInfo)obj;
                Logging.LogDebug(String.Format("Starting TCP Listener on Port {0}", fileInfo.port));
                tcpListener = new TcpListener(IPAddress.Any, fileInfo.port);
                tcpListener.Start();

                Logging.LogDebug(String.Format("Waiting for client..."));
                using (TcpClient client = tcpListener.AcceptTcpClient())
                {
                    Logging.LogDebug(String.Format("Client {0} connected, sending data!", fileInfo.deviceID));
                    // now let's go for sending the data itself, however this part is untyped ...
                    using (FileStream fileStream = File.OpenRead(fileInfo.sourceFilename))
                    {
                        byte[] block = new byte[fileInfo.buffersize];
                        long totalSend = 0;
                        int currentSend = 0;
                        do
                        {
                            currentSend = fileStream.Read(block, 0, block.Length);
                            // Only the bytes actually read are sent, so the last, shorter block
                            // carries no leftover data from the previous read.
                            client.Client.Send(block, 0, currentSend, SocketFlags.None);
                            totalSend += currentSend;
                        } while (totalSend < fileInfo.filesize);
                        fileStream.Flush();
                        fileStream.Close();
                        Logging.LogDebug(String.Format("Sent {0} bytes", totalSend));
                    }
                    client.Close();
                }
                Logging.LogDebug(String.Format("Client {0} disconnected!", fileInfo.deviceID));
            }
            catch (Exception e)
            {
                Logging.LogError("UploadFile Exception: " + e.Message);
            }
            finally
            {
                if (tcpListener != null)
                {
                    tcpListener.Stop();
                    Logging.LogDebug(String.Format("TCP Listener stopped!"));
                }
                ReleaseTransferPort(((RemoteFileInfo)obj).port);
            }
        }

        /// <summary>
        /// Runs the given SQL command once for each line of a received semicolon-separated file,
        /// then deletes the file. Every exception, including the authorization denial, is logged
        /// and replaced by one generic exception, so callers cannot tell the causes apart.
        /// </summary>
        public void InsertODBCData(string guid, string sqlCommand, string dataFileName)
        {
            try
            {
                //
                // check for authorization
                //
                if (!CheckDevice(guid))
                    throw new UnauthorizedAccessException("Client not authorized!");

                // A relative ReceivedPath gets WorkingDirectory prepended on the next line. If
                // dataFileName is rooted, Path.Combine returns it unchanged, and the containment
                // check decides.
                string FileName = Path.Combine(Settings.ReceivedPath, dataFileName);
                if (!Path.IsPathRooted(FileName))
                    FileName = Path.Combine(WorkingDirectory, FileName);
                if (!IsInDirectory(FileName, Path.Combine(WorkingDirectory, Settings.ReceivedPath)))
                    throw new UnauthorizedAccessException("Path not allowed!");

                Logging.LogDebug("InsertODBCData: File " + FileName);

                if (!File.Exists(FileName))
                {
                    throw new FileNotFoundException(String.Format("File '{0}' not found", dataFileName));
                };

                using (System.Data.Odbc.OdbcConnection Con = new System.Data.Odbc.OdbcConnection(String.Format("DSN={0};", Settings.ODBC_DSN_Name)))
                {
                    Con.Open();
                    Logging.LogDebug("InsertODBCData: Database opened!");

                    using (StreamReader sr = new StreamReader(FileName, Encoding.Default))
                    {
                        System.Data.Odbc.OdbcCommand Cmd = Con.CreateCommand();
                        // each {n} of the command, quoted or not, becomes a parameter holding the line's value n
                        System.Text.RegularExpressions.Regex Placeholder = new System.Text.RegularExpressions.Regex(@"(')?\{(\d+)\}(?(1)')");
                        // The command "INSERT INTO t VALUES ('{0}', {2})" becomes "INSERT INTO t
                        // VALUES (?, ?)". For the line "a;b;c" the parameters are "a" and then
                        // "c", added in the order the placeholders appear.
                        Cmd.CommandText = Placeholder.Replace(sqlCommand, "?");
                        int LineCount = 0;
                        // Each line runs as its own statement with no transaction. If a later line
                        // fails, the earlier rows stay inserted and the file is not deleted.
                        while (!sr.EndOfStream)
                        {
                            string[] LineValues = sr.ReadLine().Split(";".ToCharArray());
                            Cmd.Parameters.Clear();
                            foreach (System.Text.RegularExpressions.Match PlaceholderMatch in Placeholder.Matches(sqlCommand))
                            {
                                // ODBC binds parameters by position, so the "?" name does not
                                // matter. A placeholder index beyond the line's value count throws
                                // and ends the whole import.
                                Cmd.Parameters.AddWithValue("?", LineValues[int.Parse(PlaceholderMatch.Groups[2].Value)]);
                            }
                            Logging.LogDebug(String.Format("InsertODBCData: Command {0} ({1})", Cmd.CommandText, String.Join(";", LineValues)));
                            Cmd.ExecuteNonQuery();
                            LineCount++;
                        }
                        Cmd.Dispose();
                        Logging.LogInfo(String.Format("InsertODBCData: Inserted {0} rows!", LineCount));
                        sr.Close();
                    }

                    Con.Close();
                    Logging.LogDebug("InsertODBCData: Database closed!");

                    // The delete happens only after every line succeeded and the connection was
                    // closed.
                    File.Delete(FileName);
                    Logging.LogDebug("InsertODBCData: File deleted!");

                }
            }

            catch (Exception e)
            {
                Logging.LogError(String.Format("InsertODBCData: Error!{0} {1}", System.Environment.NewLine, e.Message));

                // user message
                throw new Exception("Die Daten konnten nicht gespeichert werden!");

            }
        }

        /// <summary>
        /// Carries the merge request into MergeFiles as a boxed thread argument. MergeFiles changes
        /// includesHeader only in its own unboxed copy.
        /// </summary>
        public struct MergeFileInfo
        {
            public string dataFile;
            public string dataFileAppend;
            public bool includesHeader;
            public bool deleteFile;

            public MergeFileInfo(string datafile, string datafileAppend, bool includeHeader, bool deletefile)
            {
                dataFile = datafile;
                dataFileAppend = datafileAppend;
                includesHeader = includeHeader;
                deleteFile = deletefile;
            }
        }

        /// <summary>
        /// This function adds the lines of a data file to another one.
        /// </summary>
        /// <param name="guid">unique client id</param>
        /// <param name="dataFile">the input file whose lines are appended</param>
        /// <param name="dataFileAppend">the file to append to</param>
        /// <param name="includesHeader">input file includes a header or not</param>
        /// <param name="deleteFile">if merged delete input file</param>
        /// <remarks>
        /// we try reopen the file every second if aleady in use!
        /// </remarks>
        public void MergeDataFile(string guid, string dataFile, string dataFileAppend, bool includesHeader, bool deleteFile)
        {
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            Logging.LogDebug("MergeDataFile: Client " + ((AuthorizedDevice)authorizedDevices[guid]).DeviceID);

            string ReceivedDirPath;

            if (!Path.IsPathRooted(Settings.ReceivedPath))
            {
                ReceivedDirPath = Path.Combine(WorkingDirectory, Settings.ReceivedPath);
            }
            else
            {
                ReceivedDirPath = Settings.ReceivedPath;
            }
            using (Impersonator Imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
            {
                if (!Directory.Exists(ReceivedDirPath))
                {
                    Logging.LogError("MergeDataFile: Received-Dir path not found!");
                    throw new DirectoryNotFoundException("Received-Dir path not found!");
                }

                // Both names are joined to the received directory before the check, so
                // "..\other.csv" resolves outside it and is refused.
                if (!IsInDirectory(Path.Combine(ReceivedDirPath, dataFile), ReceivedDirPath) || !IsInDirectory(Path.Combine(ReceivedDirPath, dataFileAppend), ReceivedDirPath))
                    throw new UnauthorizedAccessException("Path not allowed!");

                if (!File.Exists(Path.Combine(ReceivedDirPath, dataFile)))
                {
                    Logging.LogError(String.Format("MergeDataFile: Datafile '{0}' not found!", dataFile));
                    throw new FileNotFoundException("Data-Dir path not found!");
                }

                Thread thread = new Thread(new ParameterizedThreadStart(MergeFiles));
                thread.Start(new MergeFileInfo(Path.Combine(ReceivedDirPath, dataFile), Path.Combine(ReceivedDirPath, dataFileAppend), includesHeader, deleteFile));
                Logging.LogDebug(String.Format("MergeDataFile: Started thread [{0}]", thread.ManagedThreadId));
            }
        }

        /// <summary>
        /// Opens the target file for appending, then the source for reading. Each open is retried
        /// every 1000 ms, with no limit, while the file cannot be opened. The method copies the
        /// source lines and skips the first one when includesHeader is set, then deletes the source
        /// if asked.
        /// </summary>
        private void MergeFiles(object param)
        {
            MergeFileInfo mergeInfo = (MergeFileInfo)param;

            bool retry = false;
            StreamReader srData = null;
            StreamWriter swAppend = null;

            // open for append
            while (!retry)
            {
                try
                {
                    // When the target does not exist yet, the source header is copied too, so the
                    // new file starts with a header. Source "H, r1, r2" produces a new file "H,
                    // r1, r2" but appends only "r1, r2" to an existing one.
                    if (!File.Exists(mergeInfo.dataFileAppend))
                    {
                        mergeInfo.includesHeader = false;
                    }
                    // The target is opened first and stays open while the loop below waits for the
                    // source file.
                    swAppend = new StreamWriter(mergeInfo.dataFileAppend, true, Encoding.Default);
                    retry = true;
                    Logging.LogDebug(String.Format("MergeFiles: File {0} opened successfully", Path.GetFileName(mergeInfo.dataFileAppend)));
                }
                catch (Exception e)
                {
                    Logging.LogError("MergeFiles: Error opening append file, waiting 1000ms...");
                    Logging.LogError("MergeFiles: " + e.Message);
                    System.Threading.Thread.Sleep(1000);
                }
            }
            retry = false;

            // open data file
            while (!retry)
            {
                try
                {
                    srData = new StreamReader(mergeInfo.dataFile, Encoding.Default);
                    retry = true;
                    Logging.LogDebug(String.Format("MergeFiles: File {0} opened successfully", Path.GetFileName(mergeInfo.dataFile)));
                }
                catch (Exception e)
                {
                    Logging.LogError("MergeFiles: Error opening data file, waiting 1000ms...");
                    Logging.LogError("MergeFiles: " + e.Message);
                    System.Threading.Thread.Sleep(1000);
                }
            }

            int lines = 0;
            // Stays true only until the first line is handled, so at most the first line is ever
            // skipped.
            bool ignoreHeader = true;

            // now do the work
            while (!srData.EndOfStream)
            {
                if (ignoreHeader && mergeInfo.includesHeader)
                {
                    ignoreHeader = false;
                    srData.ReadLine();
                }
                else
                {
                    ignoreHeader = false;
                    swAppend.WriteLine(srData.ReadLine());
                    lines++;
                }
            }

            // The source is closed before the optional delete, which could fail while the file is
            // still open.
            srData.Close(); srData.Dispose();
            swAppend.Close(); swAppend.Dispose();

            if (mergeInfo.deleteFile)
            {
                try
                {
                    File.Delete(mergeInfo.dataFile);
                    Logging.LogDebug(String.Format("MergeFiles: File {0} deleted!", Path.GetFileName(mergeInfo.dataFile)));
                }
                catch (Exception e)
                {
                    Logging.LogError(String.Format("MergeFiles: Error on File delete! File {0}, error {1}", Path.GetFileName(mergeInfo.dataFile), e.Message));
                }
            }

            Logging.LogDebug(String.Format("MergeFiles: merged {0} lines to {1}", lines, Path.GetFileName(mergeInfo.dataFileAppend)));
        }

        /// <summary>
        /// Returns UTC, so clients must convert to their local time themselves.
        /// </summary>
        public DateTime TimeSync(string guid)
        {
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            Logging.LogDebug(String.Format("[{0}] TimeSync", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID));
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the path of the assembly file itself, not its directory, unlike
        /// WorkingDirectory.
        /// </summary>
        public string GetWorkingDir()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().Location;
        }

        /// <summary>
        /// Reads the caller's IP from the WCF RemoteEndpointMessageProperty and drops the port.
        /// Outside a WCF call, OperationContext.Current is null, and the catch turns the resulting
        /// exception into "&lt;unknown&gt;".
        /// </summary>
        private static string GetClientAddress()
        {
            try
            {
                OperationContext context = OperationContext.Current;
                System.ServiceModel.Channels.MessageProperties prop = context.IncomingMessageProperties;
                System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint =
                           prop[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name]
                           as System.ServiceModel.Channels.RemoteEndpointMessageProperty;
                return endpoint.Address; // no need for wiundows port!
            }
            catch (Exception)
            {
                return "<unknown>";
            }
        }

        private bool CheckDevice(string guid)
        {
            return authorizedDevices.ContainsKey(guid);
        }

        /// <summary>
        /// Returns true, if the path is the directory itself or lies inside of it.
        /// </summary>
        private static bool IsInDirectory(string path, string directory)
        {
            string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            return fullPath.Equals(fullDirectory, StringComparison.OrdinalIgnoreCase) || fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first file transfer port from 30001 on, that no running transfer uses.
        /// </summary>
        private int ReserveTransferPort()
        {
            lock (transferPorts)
            {
                int port = 30001;
                while (transferPorts.Contains(port))
                {
                    port++;
                }
                transferPorts.Add(port);
                return port;
            }
        }

        /// <summary>
        /// List.Remove removes a single entry and does nothing when the port is absent.
        /// </summary>
        private void ReleaseTransferPort(int port)
        {
            lock (transferPorts)
            {
                transferPorts.Remove(port);
            }
        }

        /// <summary>
        /// Takes the first .cab in the update directory and extracts it with expand.exe into a
        /// temporary folder. It then reads _setup.xml to find the file that installs as
        /// executableName, renames that file, and reports its FileVersion. Every failure is logged
        /// and swallowed, so the caller may get a result with UpdateFile and Version unset.
        /// </summary>
        public UpdateVersionInfo CheckUpdate(string guid, string executableName)
        {
            if (!CheckDevice(guid))
                throw new UnauthorizedAccessException("Client not authorized!");

            Logging.LogDebug(String.Format("Client {0} requested CheckUpdate", ((AuthorizedDevice)authorizedDevices[guid]).DeviceID));
            UpdateVersionInfo result = new UpdateVersionInfo();
            string UpdateDir;
            // Each call uses this same fixed folder under the user's temp path.
            string TempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mIServer");
            string CabFile = "";
            try
            {
                // prepare
                if (!Path.IsPathRooted(Settings.UpdatePath))
                {
                    UpdateDir = Path.Combine(WorkingDirectory, Settings.UpdatePath);
                }
                else
                {
                    UpdateDir = Settings.UpdatePath;
                }

                // open network path
                using (Impersonator Imp = new Impersonator(Settings.UserName, Settings.UserDomain, Settings.UserPassword))
                {
                    if (!Directory.Exists(UpdateDir))
                    {
                        throw new DirectoryNotFoundException("Update Direcory not found!");
                    }
                    // Only the first .cab that Directory.GetFiles returns is used, and that method
                    // does not promise any order.
                    string[] Files = Directory.GetFiles(UpdateDir, "*.cab", SearchOption.TopDirectoryOnly);
                    if (Files == null || Files.Length == 0)
                    {
                        throw new FileNotFoundException("No Update-Files found!");
                    }
                    CabFile = Files[0];

                    if (!Directory.Exists(TempDir))
                    {
                        Directory.CreateDirectory(TempDir);
                    }
                    using (System.Diagnostics.Process expandProcess = new System.Diagnostics.Process())
                    {
                        // "-F:*" extracts every file in the cabinet. WaitForExit makes sure
                        // _setup.xml exists before it is read.
                        expandProcess.StartInfo = new System.Diagnostics.ProcessStartInfo("expand.exe", String.Format("\"{0}\" -F:* \"{1}\"", CabFile, TempDir));
                        expandProcess.StartInfo.UseShellExecute = true;
                        expandProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        expandProcess.Start();
                        expandProcess.WaitForExit();
                    }
                }

                // now open the _setup.xml
                if (!File.Exists(Path.Combine(TempDir, "_setup.xml")))
                {
                    throw new FileNotFoundException("_setup.xml not found!");
                }
                System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                // With no resolver, the XmlDocument does not fetch external DTDs or entities while
                // loading.
                xml.XmlResolver = null;
                xml.Load(Path.Combine(TempDir, "_setup.xml"));

                System.Xml.XmlElement root = xml.DocumentElement;

                string ExeFile = "";
                bool found = false;
                // Walks four levels: a root child named characteristic with type "fileoperation",
                // then a child with translation "install", then one with translation "install"
                // whose type equals executableName, ignoring case. That entry must have exactly
                // one characteristic child with a type attribute, and that child exactly one
                // child, whose value attribute names the extracted file.
                foreach (System.Xml.XmlNode childNode in root.ChildNodes)
                {
                    // level one
                    if (found) break;
                    if (childNode.Name != "characteristic" || childNode.Attributes["type"].Value.ToLower() != "fileoperation")
                        continue;

                    // level two
                    foreach (System.Xml.XmlNode dirElement in childNode.ChildNodes)
                    {
                        if (dirElement.Attributes["translation"] == null || dirElement.Attributes["translation"].Value != "install")
                            continue;

                        // level three
                        foreach (System.Xml.XmlNode dirChild in dirElement.ChildNodes)
                        {
                            if (dirChild.Attributes["translation"] == null || dirChild.Attributes["translation"].Value != "install")
                                continue;

                            // level four
                            if (dirChild.Attributes["type"] == null || dirChild.Attributes["type"].Value.ToLower() != executableName.ToLower())
                                continue;
                            if (dirChild.ChildNodes.Count != 1 || dirChild.ChildNodes[0].Name != "characteristic" || dirChild.ChildNodes[0].Attributes["type"] == null)
                                continue;
                            if (dirChild.ChildNodes[0].ChildNodes.Count != 1)
                                continue;
                            ExeFile = dirChild.ChildNodes[0].ChildNodes[0].Attributes["value"].Value;
                            found = true;
                            break;
                        }

                    }
                }
                if (ExeFile != "")
                {
                    // The extracted file is renamed to executableName before its version is read.
                    File.Move(Path.Combine(TempDir, ExeFile), Path.Combine(TempDir, executableName));

                    System.Diagnostics.FileVersionInfo FVI = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(TempDir, executableName));
                    result.UpdateFile = CabFile;
                    // An empty FileVersion leaves result.Version at its default.
                    if (!String.IsNullOrEmpty(FVI.FileVersion))
                    {
                        result.Version = FVI.FileVersion;
                    }
                    Logging.LogDebug(String.Format("CheckUpdate: Version {0}, File {1}", result.Version, Path.GetFileName(result.UpdateFile)));
                }

                xml = null;
                // Deletes the folder so the next call extracts into an empty one. An exception
                // earlier skips this step, so the folder stays behind.
                Directory.Delete(TempDir, true);

            }
            catch (Exception ex)
            {
                Logging.LogError("CheckUpdate: " + ex);
            }

            return result;
        }

        #endregion
    }
}
