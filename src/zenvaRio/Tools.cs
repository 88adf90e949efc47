/*
 * Extension method that creates a directory together with any missing parent folders.
 */
using System;
using System.IO;
using System.Data.Odbc;
using System.Security.Cryptography;
using System.Security;
using System.Security.Principal;

namespace zenvaRio
{
    public static class Tools
    {
        public static void CreateDirectory(this DirectoryInfo dirInfo)
        {
            // Recursing to the parent first creates folders from the root down. Creation errors
            // are swallowed, so callers must check Exists, which Refresh keeps current.
            if ((dirInfo.Parent != null) && (!dirInfo.Exists))
                dirInfo.Parent.CreateDirectory();

            if (!dirInfo.Exists)
                try
                {
                    dirInfo.Create();
                    dirInfo.Refresh();
                }
                catch (Exception) { /* ignore */ }
        }
    }
}
