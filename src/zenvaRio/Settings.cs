/*
 * Program configuration read and written as XML under the root element "mIServer". Path and file
 * name settings default to relative names, and the account and ODBC settings default to empty. The
 * export format lives in one field shown twice: FileFormat as a string for XML, and ExportFormat
 * as the enum, which the serializer ignores.
 */
using System;
using System.Xml.Serialization;

namespace zenvaRio
{
    [XmlRoot("mIServer", IsNullable = false)]
    public class Settings
    {
        public enum FileExportFormat { csv, xls, xlsx };
        /// <summary>
        /// Defaults to csv, the enum's first member.
        /// </summary>
        FileExportFormat fileFormat;

        string port = "8080";
        public string Port
        {
            get { return port; }
            set { port = value; }
        }

        string licensePath = "Licenses";
        public string LicensePath
        {
            get { return licensePath; }
            set { licensePath = value; }
        }

        string receivedPath = "Received";
        public string ReceivedPath
        {
            get { return receivedPath; }
            set { receivedPath = value; }
        }

        string dataPath = "Data";
        public string DataPath
        {
            get { return dataPath; }
            set { dataPath = value; }
        }

        string updatePath = "Update";
        public string UpdatePath
        {
            get { return updatePath; }
            set { updatePath = value; }
        }

        string userListFileName = "Users.csv";
        public string UserListFileName
        {
            get { return userListFileName; }
            set { userListFileName = value; }
        }

        string odbcDSNName = "";
        public string ODBC_DSN_Name
        {
            get { return odbcDSNName; }
            set { odbcDSNName = value; }
        }

        string userName = "";
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        string userPassword = "";
        public string UserPassword
        {
            get { return userPassword; }
            set { userPassword = value; }
        }

        string userDomain = "";
        public string UserDomain
        {
            get { return userDomain; }
            set { userDomain = value; }
        }

        public string FileFormat
        {
            get { return fileFormat.ToString(); }
            set
            {
                try
                {
                    // Parsing ignores case, so "XLSX" gives xlsx. An unknown name such as "pdf",
                    // or null, is swallowed, and the previous format stays.
                    fileFormat = (FileExportFormat)Enum.Parse(typeof(FileExportFormat), value, true);
                }
                catch (Exception) { /* ignore */ }
            }
        }
        [XmlIgnore()]
        public FileExportFormat ExportFormat
        {
            get { return fileFormat; }
            set { fileFormat = value; }
        }
    }
}
