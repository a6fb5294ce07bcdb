/*
 * Opens the HKLM subkey named by the first argument, grants the current user full control of it
 * and sets its LatencyTimer value to 1, reporting the outcome as an exit code.
 */
using Microsoft.Win32;
using System;
using System.Security.AccessControl;

namespace WPClatencySetter
{
    class LatencySetter
    {
        private enum ExitCode : int
        {
            Success = 0,
            NotAuthorized = 1,
            NoKey = 2,
            UnknownError = 10
        }
        static int Main(string[] args)
        {
            try
            {
                // make this admin user
                Console.WriteLine(args[0]);
                string adminName = Environment.UserDomainName + "\\" + Environment.UserName;
                RegistryKey key = Registry.LocalMachine;
                // The path is relative to HKLM; ChangePermissions must be requested here or
                // SetAccessControl below fails.
                RegistryKey edit = key.OpenSubKey(args[0],
                    RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions);
                if (edit == null)
                    return (int)ExitCode.NoKey;
                RegistrySecurity acl = edit.GetAccessControl();
                // With no inheritance flags the rule covers only this key, not its subkeys.
                acl.AddAccessRule(new RegistryAccessRule(adminName, RegistryRights.FullControl,
                    InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                edit.SetAccessControl(acl);
                // An int value is stored as a DWORD.
                edit.SetValue("LatencyTimer", 1);
                edit.Close();
                return (int)ExitCode.Success;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                return (int)ExitCode.NotAuthorized;
            }
            catch (Exception)
            {
                // Any other failure lands here, including a missing argument at args[0].
                return (int)ExitCode.UnknownError;
            }
        }
    }
}
