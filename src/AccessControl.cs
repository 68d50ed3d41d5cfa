/*
 * Static helpers that mark a file or directory hidden, or add a rule granting a named account full
 * control of a file or directory. Each helper swallows every exception, so a caller gets no signal
 * when the path is missing or access is denied.
 */
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;

namespace dnppodps2eps
{
    class AccessControl
    {
        public static void SetHiddenFile(string targetFile)
        {
            try
            {
                FileAttributes attribute = File.GetAttributes(targetFile);
                // ORs Hidden into the existing attributes so flags already set, such as ReadOnly,
                // are kept.
                File.SetAttributes(targetFile, attribute | FileAttributes.Hidden);
            }
            catch { }
        }

        public static void SetHiddenDir(string targetDir)
        {
            try
            {
                FileAttributes attribute = File.GetAttributes(targetDir);
                File.SetAttributes(targetDir, attribute | FileAttributes.Hidden);
            }
            catch { }
        }

        public static void SetAccessRuleFile(string targetFile, string identity)
        {
            try
            {
                // A missing file returns early without changing anything.
                if (!File.Exists(targetFile))
                    return;

                FileInfo fileInfo = new FileInfo(targetFile);
                FileSecurity security = fileInfo.GetAccessControl();
                FileSystemAccessRule rule =
                    new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow);
                // The rule is added to the rules already in the ACL rather than replacing them,
                // and it takes effect only when SetAccessControl writes the descriptor back.
                security.AddAccessRule(rule);
                fileInfo.SetAccessControl(security);
            }
            catch { }
        }
        public static void SetAccessRuleDir(string targetDirectory, string identity)
        {
            try
            {
                if (!Directory.Exists(targetDirectory))
                    return;
               
                DirectoryInfo directoryInfo = new DirectoryInfo(targetDirectory);

                DirectorySecurity security = directoryInfo.GetAccessControl();

                // InheritanceFlags.None applies the grant to the directory itself only, so files
                // and subdirectories inside do not inherit it.
                FileSystemAccessRule rule =
                    new FileSystemAccessRule(identity,
                    FileSystemRights.FullControl,
                    InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow);

                security.AddAccessRule(rule);
                directoryInfo.SetAccessControl(security);
            }
            catch { }
        }

    }
}
