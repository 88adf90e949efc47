/*
 * End-to-end tests of the zenvaRio service through the WCF client that HostFixture opens. They
 * cover device registration, time, file listing, TCP transfers in both directions, CSV and Excel
 * conversion, merging, ODBC inserts and the update check. Each test registers its own device id.
 * The Data and Received folders are shared by all tests of the collection, so every test uses file
 * names of its own. Input files are written straight into the host's folders, and results are read
 * back from disk once the server is done.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using zenvaRio;
using Xunit;

namespace calvaNor.Tests
{
    [Collection("Host")]
    public class ServiceTests
    {
        readonly HostFixture host;

        public ServiceTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Both helpers resolve against the folders HostFixture created under its temporary root
        /// and put into the shared settings.
        /// </summary>
        string Data(string fileName)
        {
            return Path.Combine(host.Settings.DataPath, fileName);
        }

        string Received(string fileName)
        {
            return Path.Combine(host.Settings.ReceivedPath, fileName);
        }

        [Fact]
        public void ConnectAndConnect2RegisterTheDevice()
        {
            // Registering the same id and guid twice must succeed both times. TimeSync on the
            // Connect2 guid proves it was registered, since an unknown guid faults, as the next
            // test shows.
            string guid = Guid.NewGuid().ToString();
            Assert.True(host.Client.Connect("CON1", guid));
            Assert.True(host.Client.Connect("CON1", guid));
            Assert.True(host.Client.Connect2("CON2", guid + "2", "Inventur"));
            host.Client.TimeSync(guid + "2");
        }

        [Fact]
        public void AnUnknownGuidIsRefused()
        {
            // An unregistered guid comes back to the client as a SOAP fault, not as a return
            // value.
            Assert.Throws<FaultException>(() => host.Client.TimeSync(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void TimeSyncAnswersTheServersUtcTime()
        {
            DateTime now = host.Client.TimeSync(host.Connect("TIME1"));
            // Comparing in UTC with a one-minute margin makes the DateTime kind on the wire, clock
            // skew and call latency irrelevant.
            Assert.True((now.ToUniversalTime() - DateTime.UtcNow).Duration() < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void GetWorkingDirAndGetFilesListTheServersFiles()
        {
            // Only the file name of the working dir is checked, so the test holds wherever the
            // host runs. A folder that does not exist gives null rather than an empty list.
            Assert.Equal("zenvaRio.dll", Path.GetFileName(host.Client.GetWorkingDir()));
            File.WriteAllText(Data("list.txt"), "x");
            Assert.Contains(Data("list.txt"), host.Client.GetFiles(host.Settings.DataPath));
            Assert.Null(host.Client.GetFiles(Data("missing")));
        }

        [Fact]
        public void GetFileInfoAndGetUserListDescribeTheFile()
        {
            string guid = host.Connect("INFO1");
            File.WriteAllText(Data("info.txt"), "12345");
            File.WriteAllText(Data("Users.csv"), "Name;Pin\r\nMeier;1\r\n");

            // The request names a full path, but the answer carries only the file name. filesize
            // is 5 for the five ASCII bytes of 12345, and the buffer size is echoed. The port is
            // the fixed file port the fixture's comment names.
            Service.RemoteFileInfo info = host.Client.GetFileInfo(guid, Data("info.txt"), 512);
            Assert.Equal("INFO1", info.deviceID);
            Assert.Equal("info.txt", info.filename);
            Assert.Equal(5, info.filesize);
            Assert.Equal(512, info.buffersize);
            Assert.Equal(30001, info.port);

            // No path is passed: the server finds Users.csv in the Data folder itself.
            Service.RemoteFileInfo users = host.Client.GetUserList(guid, 256);
            Assert.Equal("Users.csv", users.filename);
            Assert.Equal(new FileInfo(Data("Users.csv")).Length, users.filesize);
        }

        [Fact]
        public void UploadReceivesTheFileOverTcp()
        {
            string guid = host.Connect("UP1");
            byte[] content = Encoding.UTF8.GetBytes("Artikel;Menge\r\n4711;3\r\n");

            // The 23-byte content goes over in three 8-byte buffers (8 + 8 + 7). Closing the
            // TcpClient at the end of the using block is what tells the server the data has ended.
            Assert.Equal(30001, host.Client.Upload(guid, "up1.csv", content.Length, 8));
            using (TcpClient tcp = HostFixture.ConnectFilePort(30001))
            {
                tcp.GetStream().Write(content, 0, content.Length);
            }

            // The file appears before all bytes arrive, so the wait also checks the length.
            // WaitFor swallows the IOException raised while the server still holds the file.
            HostFixture.WaitFor(() => File.Exists(Received("up1.csv")) && File.ReadAllBytes(Received("up1.csv")).Length == content.Length);
            Assert.Equal(content, File.ReadAllBytes(Received("up1.csv")));

            // two devices upload at the same time: each is told a port of its own
            byte[] second = Encoding.UTF8.GetBytes("Artikel;Menge\r\n0815;7\r\n");
            // Both uploads are announced before either device connects, so the server must keep
            // two listeners open at once. Sending to the second port first checks that each port
            // writes its own file rather than serving uploads in the order asked.
            int port = host.Client.Upload(guid, "up1a.csv", content.Length, 8);
            int secondPort = host.Client.Upload(host.Connect("UP1B"), "up1b.csv", second.Length, 8);
            Assert.NotEqual(port, secondPort);
            using (TcpClient tcp = HostFixture.ConnectFilePort(secondPort))
            {
                tcp.GetStream().Write(second, 0, second.Length);
            }
            using (TcpClient tcp = HostFixture.ConnectFilePort(port))
            {
                tcp.GetStream().Write(content, 0, content.Length);
            }
            HostFixture.WaitFor(() => File.Exists(Received("up1a.csv")) && File.ReadAllBytes(Received("up1a.csv")).Length == content.Length);
            HostFixture.WaitFor(() => File.Exists(Received("up1b.csv")) && File.ReadAllBytes(Received("up1b.csv")).Length == second.Length);
            Assert.Equal(content, File.ReadAllBytes(Received("up1a.csv")));
            Assert.Equal(second, File.ReadAllBytes(Received("up1b.csv")));
        }

        [Theory]
        [InlineData("xlsx")]
        [InlineData("xls")]
        public void UploadTurnsAReceivedCsvIntoExcel(string fileFormat)
        {
            // FileFormat is a global setting of the running host. The finally block puts it back
            // to csv so later uploads in other tests stay CSV.
            string guid = host.Connect("UP2");
            string longer = "4711-Sechskantschraube";
            // The second row's first cell, 22 characters, is the longest in column A. It is used
            // for the width check below.
            byte[] content = Encoding.UTF8.GetBytes("Artikelnummer;Menge\r\n4711;3\r\n" + longer + ";5\r\n");
            string csv = Received("up2" + fileFormat + ".csv");
            host.Settings.FileFormat = fileFormat;
            try
            {
                int port = host.Client.Upload(guid, Path.GetFileName(csv), content.Length, 1024);
                using (TcpClient tcp = HostFixture.ConnectFilePort(port))
                {
                    tcp.GetStream().Write(content, 0, content.Length);
                }
                // The conversion replaces the upload, so the wait ends when the CSV is gone and
                // the Excel file with the same base name exists.
                HostFixture.WaitFor(() => !File.Exists(csv) && File.Exists(Path.ChangeExtension(csv, fileFormat)));
            }
            finally
            {
                host.Settings.FileFormat = "csv";
            }

            IWorkbook book = WorkbookFactory.Create(Path.ChangeExtension(csv, fileFormat));
            ISheet sheet = book.GetSheetAt(0);
            // The header row comes out bold. Values stay text, 4711 and 3 being read as strings,
            // and column A is at least 22 × 256 = 5632 width units, wide enough for the longest
            // cell.
            Assert.Equal("Artikelnummer", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.True(sheet.GetRow(0).GetCell(0).CellStyle.GetFont(book).IsBold);
            Assert.Equal("4711", sheet.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("3", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.True(sheet.GetColumnWidth(0) >= longer.Length * 256);
        }

        [Fact]
        public void DownloadSendsTheFileOverTcp()
        {
            string guid = host.Connect("DL1");
            byte[] content = Encoding.UTF8.GetBytes("Artikel;Menge\r\n4711;3\r\n0815;7\r\n");
            File.WriteAllBytes(Data("dl1.csv"), content);

            // Only the file name is sent and the server looks it up in the Data folder. CopyTo
            // reads until the server closes the socket, so equal bytes also show that the server
            // closes after the last 8-byte buffer.
            Service.RemoteFileInfo info = host.Client.Download(guid, "dl1.csv", 8);
            Assert.Equal(content.Length, info.filesize);
            using (TcpClient tcp = HostFixture.ConnectFilePort(info.port))
            using (MemoryStream received = new MemoryStream())
            {
                tcp.GetStream().CopyTo(received);
                Assert.Equal(content, received.ToArray());
            }

            // the file is gone before the device connects: the server stops listening on the port all the same
            File.WriteAllBytes(Data("dl2.csv"), content);
            info = host.Client.Download(guid, "dl2.csv", 8);
            File.Delete(Data("dl2.csv"));
            using (TcpClient tcp = HostFixture.ConnectFilePort(info.port))
            {
                Assert.Equal(0, tcp.GetStream().Read(new byte[8], 0, 8));
            }
            // Binding a fresh listener to the same port only succeeds once the server has released
            // it, so the wait proves the port is freed.
            HostFixture.WaitFor(() =>
            {
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Any, info.port);
                    listener.Start();
                    listener.Stop();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        [Fact]
        public void GetDataFileInfoReadsTheSchemaAndConvertsTabsToSemicolons()
        {
            // The files carry the device id as their prefix, and each test registers that id. The
            // header Artikel;Menge;; yields the schema Artikel,Menge: the empty trailing columns
            // are dropped and the names joined with commas.
            File.WriteAllText(Data("DFA_stock.csv"), "Artikel;Menge;;\r\n4711;3;;\r\n");
            LoadDataFileInfo semicolon = host.Client.GetDataFileInfo(host.Connect("DFA"));
            Assert.Equal(Data("DFA_stock.csv"), semicolon.DataFile);
            Assert.Equal("Artikel,Menge", semicolon.DataSchema);

            // A tab-separated .txt is rewritten with semicolons into a .tmp beside it and the .txt
            // is removed. DataFile then points at the .tmp.
            File.WriteAllText(Data("DFB_stock.txt"), "Artikel\tMenge\r\n4711\t3\r\n");
            LoadDataFileInfo tab = host.Client.GetDataFileInfo(host.Connect("DFB"));
            Assert.Equal(Data("DFB_stock.tmp"), tab.DataFile);
            Assert.Equal("Artikel,Menge", tab.DataSchema);
            Assert.Equal(new[] { "Artikel;Menge", "4711;3" }, File.ReadAllLines(tab.DataFile));
            Assert.False(File.Exists(Data("DFB_stock.txt")));
        }

        [Fact]
        public void GetDataFileInfo2TurnsTheMatchingExcelFileIntoCsv()
        {
            // DFC_other.csv shares the device prefix but not the _stock suffix, so
            // GetDataFileInfo2 must choose by that suffix and leave it alone.
            DateTime date = new DateTime(2026, 12, 10, 8, 30, 0);
            File.WriteAllText(Data("DFC_other.csv"), "Other;Schema\r\n");
            // the table starts in B2, column E stays empty
            XSSFWorkbook book = new XSSFWorkbook();
            ISheet sheet = book.CreateSheet("Bestand");
            IRow header = sheet.CreateRow(1);
            header.CreateCell(1).SetCellValue("Artikel");
            header.CreateCell(2).SetCellValue("Bezeichnung");
            header.CreateCell(3).SetCellValue("Datum");
            // Cells sit in columns B, C, D and F (indexes 1, 2, 3 and 5). The schema starts at B
            // and skips the empty E, giving Artikel,Bezeichnung,Datum,Preis.
            header.CreateCell(5).SetCellValue("Preis");
            IRow row = sheet.CreateRow(2);
            row.CreateCell(1).SetCellValue(4711);
            row.CreateCell(2).SetCellValue("Schraube; M8");
            ICell dateCell = row.CreateCell(3);
            dateCell.SetCellValue(date);
            dateCell.CellStyle = book.CreateCellStyle();
            dateCell.CellStyle.DataFormat = book.CreateDataFormat().GetFormat("dd.mm.yyyy hh:mm");
            ICell priceCell = row.CreateCell(5);
            priceCell.SetCellValue(1234.5);
            priceCell.CellStyle = book.CreateCellStyle();
            priceCell.CellStyle.DataFormat = book.CreateDataFormat().GetFormat("#,##0.00 \"€\"");
            using (FileStream fs = File.Create(Data("DFC_stock.xlsx")))
            {
                book.Write(fs, false);
            }

            LoadDataFileInfo info = host.Client.GetDataFileInfo2(host.Connect("DFC"), "_stock");
            Assert.Equal(Data("DFC_stock.csv"), info.DataFile);
            Assert.Equal("Artikel,Bezeichnung,Datum,Preis", info.DataSchema);
            // The description holds a semicolon, so it is quoted in the CSV. The date comes out in
            // the current culture's G format and the price as the plain number 1234.5, both with
            // the Excel number formats dropped.
            Assert.Equal(new[] { "Artikel;Bezeichnung;Datum;Preis", "4711;\"Schraube; M8\";" + date.ToString("G") + ";" + 1234.5 }, File.ReadAllLines(info.DataFile));
            Assert.False(File.Exists(Data("DFC_stock.xlsx")));
        }

        [Fact]
        public void GetDataFileInfoRefusesAFileWithoutSeparator()
        {
            // The only separator in this file is a comma, which the server does not accept for the
            // data file.
            File.WriteAllText(Data("DFE.csv"), "Artikel,Menge\r\n");
            string guid = host.Connect("DFE");
            Assert.Throws<FaultException>(() => host.Client.GetDataFileInfo(guid));
        }

        [Fact]
        public void DeleteFileRemovesTheFile()
        {
            File.WriteAllText(Received("del.csv"), "x");
            // Unlike Download, DeleteFile takes a full path.
            host.Client.DeleteFile(host.Connect("DEL1"), Received("del.csv"));
            Assert.False(File.Exists(Received("del.csv")));
        }

        [Fact]
        public void MergeDataFileAppendsTheLinesWithAndWithoutHeader()
        {
            string guid = host.Connect("MERGE1");
            File.WriteAllText(Received("merged.csv"), "Artikel;Menge\r\n0815;1\r\n");
            File.WriteAllText(Received("in1.csv"), "Artikel;Menge\r\n4711;3\r\n");
            // The merge runs after the call returns, so the test waits until the server removes
            // the input file. Passing true for an input that starts with a header keeps the
            // target's single header line.
            host.Client.MergeDataFile(guid, "in1.csv", "merged.csv", true, true);
            HostFixture.WaitFor(() => !File.Exists(Received("in1.csv")));
            Assert.Equal(new[] { "Artikel;Menge", "0815;1", "4711;3" }, File.ReadAllLines(Received("merged.csv")));

            File.WriteAllText(Received("in2.csv"), "4712;5\r\n");
            // This input has no header line and false is passed, so its one line is appended as
            // data.
            host.Client.MergeDataFile(guid, "in2.csv", "merged.csv", false, true);
            HostFixture.WaitFor(() => !File.Exists(Received("in2.csv")));
            Assert.Equal(new[] { "Artikel;Menge", "0815;1", "4711;3", "4712;5" }, File.ReadAllLines(Received("merged.csv")));

            // a new file keeps the header of the first one merged into it
            File.WriteAllText(Received("in3.csv"), "Artikel;Menge\r\n4713;9\r\n");
            // The target does not exist yet, so the input's header becomes the new file's first
            // line.
            host.Client.MergeDataFile(guid, "in3.csv", "new.csv", true, true);
            HostFixture.WaitFor(() => !File.Exists(Received("in3.csv")));
            Assert.Equal(new[] { "Artikel;Menge", "4713;9" }, File.ReadAllLines(Received("new.csv")));
        }

        [Fact]
        public void InsertODBCDataWritesTheLinesOfTheReceivedFileToTheDatabase()
        {
            // An odbc.ini with one SQLite3 DSN, found through the ODBCINI variable, gives the
            // server and the test the same database file under the fixture's root.
            string odbcIni = Path.Combine(host.Root, "odbc.ini");
            File.WriteAllText(odbcIni, String.Format("[calvaNorTest]\nDriver=SQLite3\nDatabase={0}\n", Path.Combine(host.Root, "stock.db")));
            Environment.SetEnvironmentVariable("ODBCINI", odbcIni);
            host.Settings.ODBC_DSN_Name = "calvaNorTest";
            using (OdbcConnection db = new OdbcConnection("DSN=calvaNorTest;"))
            {
                db.Open();
                new OdbcCommand("CREATE TABLE stock (article TEXT, quantity INTEGER)", db).ExecuteNonQuery();
                string guid = host.Connect("ODBC1");
                // The template gets one line's fields at a time as {0} and {1}. The article is
                // quoted in the SQL and the quantity is not.
                const string insert = "INSERT INTO stock VALUES ('{0}', {1})";

                // A received file that does not exist faults and leaves the table empty.
                Assert.Throws<FaultException>(() => host.Client.InsertODBCData(guid, insert, "missing.csv"));
                Assert.Equal(0L, Convert.ToInt64(new OdbcCommand("SELECT COUNT(*) FROM stock", db).ExecuteScalar()));

                // Three lines are sent, one with a quote in the article and one with a decimal
                // comma in the quantity. The asserts below expect O'Brien stored as written and
                // Mehl's quantity stored as the text 1,5.
                File.WriteAllText(Received("odbc.csv"), "4711;3\r\nO'Brien;5\r\nMehl;1,5\r\n");
                host.Client.InsertODBCData(guid, insert, "odbc.csv");
                Assert.False(File.Exists(Received("odbc.csv")));
                Assert.Equal(1L, Convert.ToInt64(new OdbcCommand("SELECT COUNT(*) FROM stock WHERE article = 'Mehl' AND quantity = '1,5'", db).ExecuteScalar()));
                // SQLite sorts integers before text, so ORDER BY quantity yields 3, 5 and then
                // Mehl's text quantity last, and no fourth row.
                using (OdbcDataReader rows = new OdbcCommand("SELECT article, quantity FROM stock ORDER BY quantity", db).ExecuteReader())
                {
                    Assert.True(rows.Read());
                    Assert.Equal("4711", rows.GetString(0));
                    Assert.Equal(3, rows.GetInt32(1));
                    Assert.True(rows.Read());
                    Assert.Equal("O'Brien", rows.GetString(0));
                    Assert.Equal(5, rows.GetInt32(1));
                    Assert.True(rows.Read());
                    Assert.False(rows.Read());
                }
            }
        }

        [Fact]
        public void CheckUpdateAnswersTheVersionOfTheExecutableInTheCab()
        {
            string guid = host.Connect("UPD1");
            // Without a cab in the Update folder the answer is 0.0.0.0.
            Assert.Equal("0.0.0.0", host.Client.CheckUpdate(guid, "Inventur.exe").Version);

            string executable = typeof(mobileInventServer).Assembly.Location;
            string source = host.Folder("CabSource");
            // The packed file is a copy of the test's own zenvaRio assembly, so its file version
            // is known. _setup.xml names it Inventur.exe and maps it to the cab entry
            // INVENT~1.001.
            File.Copy(executable, Path.Combine(source, "INVENT~1.001"));
            File.WriteAllText(Path.Combine(source, "_setup.xml"),
                "<wap-provisioningdoc><characteristic type=\"FileOperation\">" +
                "<characteristic type=\"%CE1%\\Inventur\" translation=\"install\"><characteristic type=\"MakeDir\" />" +
                "<characteristic type=\"Inventur.exe\" translation=\"install\"><characteristic type=\"Extract\">" +
                "<parm name=\"Source\" value=\"INVENT~1.001\" /></characteristic></characteristic>" +
                "</characteristic></characteristic></wap-provisioningdoc>");
            string cab = Path.Combine(host.Settings.UpdatePath, "Inventur.cab");
            // gcab -c creates the cab and -n stores the entries without their folder, so the names
            // match those in _setup.xml. The cab takes the executable's base name, Inventur.cab
            // for Inventur.exe.
            Process.Start(new ProcessStartInfo("gcab", String.Format("-c -n \"{0}\" \"{1}/_setup.xml\" \"{1}/INVENT~1.001\"", cab, source)) { UseShellExecute = false }).WaitForExit();

            // The server reads the version from the executable inside the cab and returns the
            // cab's full path as the update file.
            UpdateVersionInfo update = host.Client.CheckUpdate(guid, "Inventur.exe");
            Assert.Equal(FileVersionInfo.GetVersionInfo(executable).FileVersion, update.Version);
            Assert.Equal(cab, update.UpdateFile);
        }
    }
}
