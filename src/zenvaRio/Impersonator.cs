/*
 * Runs code under another Windows account for the lifetime of an instance. The constructor logs
 * the account on through advapi32, duplicates the token and impersonates it, keeping the returned
 * context. Dispose undoes the impersonation, so the object belongs in a using block around the
 * work. Without a user name or password nothing changes, and Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
namespace zenvaRio
{
    public class Impersonator : IDisposable
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private WindowsImpersonationContext impersonationContext;

        public Impersonator(string userName, string domainName, string password)
        {
            // If the logon fails, the constructor throws Win32Exception, so no instance exists to
            // be disposed.
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
                ImpersonateValidUser(userName, domainName, password);
        }

        public void Dispose()
        {
            UndoImpersonation();
        }

        private void ImpersonateValidUser(string userName, string domain, string password)
        {
            WindowsIdentity tempWindowsIdentity = null;
            IntPtr token = IntPtr.Zero;
            IntPtr tokenDuplicate = IntPtr.Zero;

            try
            {
                // RevertToSelf first drops any impersonation already on the thread. If it,
                // LogonUser or DuplicateToken fails, a Win32Exception with the last Win32 error
                // code is thrown.
                if (RevertToSelf())
                {
                    if (LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token) != 0)
                    {
                        if (DuplicateToken(token, 2, ref tokenDuplicate) != 0)
                        {
                            tempWindowsIdentity = new WindowsIdentity(tokenDuplicate);
                            impersonationContext = tempWindowsIdentity.Impersonate();
                        }
                        else
                        {
                            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        }
                    }
                    else
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Both handles are closed whether or not impersonation succeeded; IntPtr.Zero
                // means the handle was never filled.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                if (tokenDuplicate != IntPtr.Zero)
                {
                    CloseHandle(tokenDuplicate);
                }
            }
        }

        private void UndoImpersonation()
        {
            // The context is null when the constructor skipped impersonation.
            if (impersonationContext != null)
                impersonationContext.Undo();
        }
    }
}
