/*
 * Declares the WCF service contract through which clients connect with a device id and guid, list
 * and transfer files, sync time, check for updates, inspect, delete and merge data files, and
 * insert ODBC data. Most operations take the guid as their first argument; GetFiles and
 * GetWorkingDir take none.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography;

namespace zenvaRio
{
    /// <summary>
    /// WCF exposes to clients only the interface members marked OperationContract.
    /// </summary>
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        bool Connect(string deviceId, string guid);

        [OperationContract]
        bool Connect2(string deviceId, string guid, string appName);

        /// <summary>
        /// GetFileInfo, GetUserList and Download all return Service.RemoteFileInfo, a type nested
        /// in the Service class, and each takes a bufferSize.
        /// </summary>
        [OperationContract]
        Service.RemoteFileInfo GetFileInfo(string guid, string fileName, Int32 bufferSize);

        [OperationContract]
        Service.RemoteFileInfo GetUserList(string guid, Int32 bufferSize);

        [OperationContract]
        string[] GetFiles(string path);

        [OperationContract]
        string GetWorkingDir();

        /// <summary>
        /// Upload sends the file name, total size and buffer size, and gets back an Int32 instead
        /// of file content.
        /// </summary>
        [OperationContract]
        Int32 Upload(string guid, string fileName, long size, Int32 bufferSize);

        [OperationContract]
        Service.RemoteFileInfo Download(string guid, string fileName, Int32 bufferSize);

        [OperationContract]
        DateTime TimeSync(string guid);

        [OperationContract]
        UpdateVersionInfo CheckUpdate(string guid, string executableName);

        [OperationContract]
        LoadDataFileInfo GetDataFileInfo(string guid);

        [OperationContract]
        LoadDataFileInfo GetDataFileInfo2(string guid, string pattern);

        [OperationContract]
        void DeleteFile(string guid, string fileToDelete);

        [OperationContract]
        void InsertODBCData(string guid, string sqlCommand, string dataFileName);

        /// <summary>
        /// includesHeader and deleteFile are two independent flags sent with the two file names.
        /// </summary>
        [OperationContract]
        void MergeDataFile(string guid, string dataFile, string dataFileAppend, bool includesHeader, bool deleteFile);
    }
}
