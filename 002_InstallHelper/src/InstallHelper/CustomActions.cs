/*
 * Supplies the installer's managed custom actions; each reads session properties or deferred
 * custom action data and answers Success or Failure, often after setting a property the installer
 * can test. They keep buagent.cfg across an upgrade through a versioned backup copy, check portal
 * credentials through a native library, and stop an upgrade or uninstall while a VV process runs
 * or a driver will not stop. They also validate the install folder and restrict folder
 * permissions, and after install they clear old installer logs once and refresh shell icons.
 * Backup and restore share only the file name they each build.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;
using Microsoft.Win32;

namespace InstallHelper
{
    public class CustomActions
    {

        /// <summary>
        /// Shell notification call used only by ForceUpdateIconCache, with the two constants below
        /// as event and flags and no item pointers.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        private static int SHCNE_ASSOCCHANGED = 0x08000000; // from winapi
        private static uint SHCNF_IDLIST = 0;   // from winapi

        private static string kVDDKDriverName = "vstor2-mntapi20-shared";

        /// <summary>
        /// Native credential check from InstallationCA.dll, called by ValidatePortalCredential with
        /// a temporary folder holding global.vvc; its bool result becomes PORTAL_VERIFIED.
        /// </summary>
        [DllImport("InstallationCA.dll", CharSet = CharSet.Auto)]
        public static extern bool DoVerifyPortalCredential(string configPath, string url, int port, string userName, string password);
        

        /// <summary>
        /// Folder of this assembly, taken from its CodeBase file URI. Unescaping turns encoded
        /// characters back, so a folder written as Program%20Files in the URI comes back as Program
        /// Files.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Copies AGENTDIR\buagent.cfg to buagent.cfg.&lt;ProductVersion&gt; in the same folder,
        /// overwriting an older copy of that name; with no config present there is nothing to keep
        /// and it succeeds. RestorePreviousConfig builds the same name, so the pair only meet when
        /// Application.ProductVersion is the same in both calls, e.g. 1.2 gives buagent.cfg.1.2.
        /// </summary>
        [CustomAction]
        public static ActionResult BackupPreviousConfig(Session session)
        {
            string agentDir = session["AGENTDIR"];
            string currentFile = Path.Combine(agentDir, "buagent.cfg");

            if (File.Exists(currentFile))
            {
                string bakFile = "buagent.cfg." + Application.ProductVersion;
                bakFile = Path.Combine(agentDir, bakFile);

                session.Log("Saving existing {0} to {1}", currentFile, bakFile);
                try
                {
                    File.Copy(currentFile, bakFile, true);
                }
                catch (Exception ex)
                {
                    session.Log("Unable to save existing {0}", currentFile);
                    session.Log(ex.ToString());
                    return ActionResult.Failure;
                }
            }

            return ActionResult.Success;
        }
        
        /// <summary>
        /// Acts only when buagent.cfg is missing, so a config that already exists is never
        /// overwritten. A missing backup leaves nothing to copy and still succeeds.
        /// </summary>
        [CustomAction]
        public static ActionResult RestorePreviousConfig(Session session)
        {
            string agentDir = session["AGENTDIR"];
            string currentFile = Path.Combine(agentDir, "buagent.cfg");

            if (!File.Exists(currentFile))
            {
                string bakFile = "buagent.cfg." + Application.ProductVersion;
                bakFile = Path.Combine(agentDir, bakFile);

                session.Log("Restoring existing {0} to {1}", bakFile, currentFile);
                try
                {
                    if (File.Exists(bakFile))
                    {
                        File.Copy(bakFile, currentFile, true);
                    }
                }
                catch (Exception ex)
                {
                    session.Log("Unable to restore existing {0}", bakFile);
                    session.Log(ex.ToString());
                    return ActionResult.Failure;
                }

                try
                {
                    // Runs whether or not a backup existed. File.Delete does not throw for a
                    // missing file, and other delete failures are only logged, leaving the action
                    // a Success.
                    File.Delete(bakFile);
                }
                catch (Exception ex)
                {
                    session.Log("Unable to delete file {0}", bakFile);
                    session.Log(ex.ToString());
                }
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Verifies PORTAL_ADDRESS, PORTAL_USER, PORTAL_PASSWORD and PORTAL_PORT by copying
        /// global.vvc from this assembly's folder into a fresh temporary folder and passing that
        /// folder to the native check. Any exception, such as a non-numeric port or a missing
        /// global.vvc, is logged and leaves the result false without the message box. The box shows
        /// only when the native check itself returns false.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidatePortalCredential(Session session)
        {
            bool verifyResult = false;
            string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            tempDir += @"\";

            string globalVVC = "global.vvc";
            string srcFile = Path.Combine(AssemblyDirectory, globalVVC);
            string dstFile = Path.Combine(tempDir, globalVVC);
            session.Log("Begin ValidatePortalCredential");

            try
            {
                
                string portalAddress = session["PORTAL_ADDRESS"];
                string portalUserName = session["PORTAL_USER"];
                string portalPassword = session["PORTAL_PASSWORD"];
                string portalPort = session["PORTAL_PORT"];

                int port;
                if (string.IsNullOrEmpty(portalPort))
                {
                    // An empty port property falls back to 8086; a value like 443 is parsed as
                    // given.
                    port = 8086;
                }
                else
                {
                    port = int.Parse(portalPort);
                }
                               
                Directory.CreateDirectory(tempDir);
                File.Copy(srcFile, dstFile, true);

                verifyResult = DoVerifyPortalCredential(tempDir, portalAddress, port, portalUserName, portalPassword);
                session.Log("DoVerifyPortalCredential completed with result = {0}", verifyResult);

                if (!verifyResult)
                {
                    System.Windows.Forms.MessageBox.Show("Unable to verify credential using the provided information\nPlease check your input, network and try again", "Verify credential failed", MessageBoxButtons.OK);
                }
            }
            catch (Exception ex)
            {
                session.Log("Exception from DoVerifyPortalCredential: \n{0}\n", ex.ToString());
            }

            // Set on every path, as lower-case true or false, together with BUAGENTCFG. BUAGENTCFG
            // names buagent.cfg inside the temporary folder whether or not that file exists.
            session["PORTAL_VERIFIED"] = verifyResult.ToString().ToLower();
            session["BUAGENTCFG"] = Path.Combine(tempDir, "buagent.cfg");
            session.Log("End ValidatePortalCredential");

            if (!verifyResult)
            {
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Takes a process name without its .exe extension and is true when at least one instance
        /// runs under that name.
        /// </summary>
        private static bool IsProcessRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }
        
        /// <summary>
        /// Sets JOB_RUNNING to true or false before answering, and fails, after telling the user,
        /// while any process named VV runs.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateBeforeUninstall(Session session)
        {
            bool jobRunning = IsProcessRunning("VV");
            
            session["JOB_RUNNING"] = jobRunning.ToString().ToLower();

            // for some reason, the following dialog appears behind the installer window. So explicitly set its owner to a topmost window.
            if (jobRunning)
            {
                MessageBox.Show(new Form { TopMost = true }, "Aborting the upgrade/uninstall because a backup or restore is in progress." + Environment.NewLine +
                    "Please stop the backup or restore, and retry.",
                    "Validate upgrade/uninstall failed", MessageBoxButtons.OK);
            }

            if (!jobRunning)
            {
                return ActionResult.Success;
            }

            return ActionResult.Failure;
        }

        /// <summary>
        /// Sets WIXUI_INSTALLDIR_VALID to 1 and succeeds only for a non-empty AGENTDIR whose
        /// directory has a parent. C:\Agent passes with parent C:\, while C:\ itself or an empty
        /// value gives 0 and Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateInstallDirectory(Session session)
        {
            string installDir = session["AGENTDIR"];

            // anything but a drive root shouldn't equal to a null Parent
            if (!string.IsNullOrEmpty(installDir))
            {
                DirectoryInfo info;
                try
                {
                    info = new DirectoryInfo(installDir);
                }
                catch (Exception)
                {
                    // A path the system can't take, such as one with invalid characters, is invalid.
                    info = null;
                }
                if (info?.Parent != null)
                {
                    session["WIXUI_INSTALLDIR_VALID"] = "1"; // valid

                    return ActionResult.Success;
                }
            }

            session["WIXUI_INSTALLDIR_VALID"] = "0"; // invalid

            return ActionResult.Failure;
        }

        /// <summary>
        /// Asks only when PREVIOUSVERSIONSINSTALLED is non-empty, and any answer but Yes fails the
        /// action. With no earlier version it succeeds without a prompt.
        /// </summary>
        [CustomAction]
        public static ActionResult ShouldUpgrade(Session session)
        {
            if (String.IsNullOrEmpty(session["PREVIOUSVERSIONSINSTALLED"]) == false)
            {
                // for some reason, the following dialog appears behind the installer window. So explicitly set its owner to a topmost window.
                if (MessageBox.Show(new Form { TopMost = true },"A previous version of the vSphere Recovery Agent is installed" + Environment.NewLine + 
                    "Do you want to upgrade the Agent?", "Previous installed version detected", MessageBoxButtons.YesNo) !=
                    DialogResult.Yes)
                {
                    return ActionResult.Failure; // don't continue, abort the install
                }
            }
            
            return ActionResult.Success;
        }
        

        /// <summary>
        /// Stop does not wait, so after one Refresh a service still in StopPending, or one that was
        /// already StopPending, counts as not stopped and the user is told to restart. Any
        /// InvalidOperationException, whether from reading Status of a service that does not exist
        /// or from Stop, ends in Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckForVDDKReadiness(Session session)
        {
            session.Log("Checking VDDK driver status...");

            using (ServiceController ctrl = new ServiceController(kVDDKDriverName))
            {
                try
                {
                    if(ctrl.Status == ServiceControllerStatus.Stopped)
                    {
                        session.Log("VDDK driver is already stopped");
                        return ActionResult.Success;
                    }
                    
                    if (ctrl.Status != ServiceControllerStatus.StopPending)
                    {
                        session.Log("Stopping VDDK driver...");
                        ctrl.Stop();
                        ctrl.Refresh();
                    }

                    if(ctrl.Status != ServiceControllerStatus.Stopped)
                    {
                        session.Log("VDDK driver failed to stop. A reboot is needed.");
                        MessageBox.Show(new Form { TopMost = true }, "A required driver did not stop. Please restart the server and run the installation again.",
                            "Driver failed to stop", MessageBoxButtons.OK);
                        return ActionResult.Failure;
                    }

                    session.Log("VDDK driver stopped successfully");
                    return ActionResult.Success;
                }
                catch(InvalidOperationException ex)
                {
                    session.Log("Exception caught. VDDK driver likely doesn't exist on the server, which is the expected case for a fresh install.");
                    session.Log(ex.ToString());
                    return ActionResult.Success;
                }
            }
        }

        /// <summary>
        /// Fails with a restart message while a driver service named exactly kVDDKDriverName is
        /// still listed among the device drivers; the name match is case-sensitive.
        /// </summary>
        [CustomAction]
        public static ActionResult DidVDDKFullyUninstall(Session session)
        {
            session.Log("Checking if VDDK is fully uninstalled...");
            ServiceController[] svcs = ServiceController.GetDevices();
            var vddkDriver = svcs.FirstOrDefault(d => d.ServiceName == kVDDKDriverName);

            if(vddkDriver != null)
            {
                session.Log("VDDK driver is still found. A reboot is needed.");
                MessageBox.Show(new Form { TopMost = true }, "A driver was not fully removed. Please restart the server to finish the uninstallation.",
                    "Driver not fully removed", MessageBoxButtons.OK);
                return ActionResult.Failure;
            }

            session.Log("Verified VDDK is fully uninstalled.");
            return ActionResult.Success;
        }

        // Grants Administrators and Backup Operators full control over the provided directory and everything below it
        [CustomAction]
        public static ActionResult SetAgentDirectoryPermissions(Session session)
        {
            session.Log("Setting agent directory permissions...");
            try
            {
                // Reads AgentDir from deferred custom action data, so this runs as a deferred
                // action. A trailing backslash is trimmed, turning C:\Agent\ into C:\Agent.
                string AgentDirPath = session.CustomActionData["AgentDir"].TrimEnd('\\');
                SecurityIdentifier AdminSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                SecurityIdentifier BackupOpsSID = new SecurityIdentifier(WellKnownSidType.BuiltinBackupOperatorsSid, null);
                DirectoryInfo AgentDir = new DirectoryInfo(AgentDirPath);
                // Starts from an empty security object, so the directory ends with only the
                // entries added below.
                DirectorySecurity AgentDirSecurity = new DirectorySecurity();

                // These two entries apply to the directory itself only.
                FileSystemAccessRule AdminAccess = new FileSystemAccessRule(AdminSID, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                FileSystemAccessRule BackupOpsAccess = new FileSystemAccessRule(BackupOpsSID, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
                AgentDirSecurity.AddAccessRule(AdminAccess);
                AgentDirSecurity.AddAccessRule(BackupOpsAccess);

                // InheritOnly with container and object inheritance puts these two on the
                // subfolders and files below, but not on the directory itself.
                FileSystemAccessRule AdminAccessChildDir = new FileSystemAccessRule(AdminSID, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
                FileSystemAccessRule BackupOpsAccessChildDir = new FileSystemAccessRule(BackupOpsSID, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
                AgentDirSecurity.AddAccessRule(AdminAccessChildDir);
                AgentDirSecurity.AddAccessRule(BackupOpsAccessChildDir);

                // Blocks inheritance from the parent and drops the inherited entries rather than
                // copying them, so only the four explicit entries remain.
                AgentDirSecurity.SetAccessRuleProtection(true, false);

                AgentDir.SetAccessControl(AgentDirSecurity);

                session.Log("Agent directory permissions set successfully");
                return ActionResult.Success;
            }
            catch(Exception e)
            {
                session.Log("Failed to set Agent directory permissions: ");
                session.Log(e.ToString());
                return ActionResult.Failure;
            }
        }

        #region Installer Log Files Cleanup

        /// <summary>
        /// Registry value name under the agent key whose presence records that installer log
        /// cleanup already ran.
        /// </summary>
        private static string CaseName3368183 = "3368183";

        /// <summary>
        /// True only when the value is absent, which Registry.GetValue reports as the null default
        /// both for a missing value and a missing key. An exception is logged and returns false, so
        /// cleanup is skipped.
        /// </summary>
        private static bool ShouldCleanupInstallerLogFiles(Session session)
        {
            string appRootKey = string.Format(@"{0}\{1}", Registry.LocalMachine.Name, session["AGENTROOTKEY"]);

            try
            {
                session.Log(@"Querying {0}\{1}", appRootKey, CaseName3368183);
                var res = Registry.GetValue(appRootKey, CaseName3368183, null);

                if (res == null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                session.Log("Failed to get Agent root key: ");
                session.Log(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Writes the marker as the string 1 under HKLM\&lt;AGENTROOTKEY&gt;, creating the key if
        /// needed, so later runs skip cleanup.
        /// </summary>
        private static void MarkCleanupInstallerLogFiles(Session session)
        {
            string appRootKey = string.Format(@"{0}\{1}", Registry.LocalMachine.Name, session["AGENTROOTKEY"]);

            Registry.SetValue(appRootKey, CaseName3368183, "1");
        }

        // current bootstrapper generates HTM and install log file in %userprofile%\appdata\local\temp
        // MSI generates tmp log in its working folder specified with '/l*+ <abusolute path of the log file>'
        private static void CleanupInstallerLogFiles(Session session)
        {
            if (!ShouldCleanupInstallerLogFiles(session))
            {
                session.Log("skip cleanup installer files");

                return;
            }

            // Looks only at top-level .log files in the current user's temp folder; the
            // case-sensitive Contains tests the full path, not just the file name.
            foreach (var filename in Directory.EnumerateFiles(Path.GetTempPath(), "*.log", SearchOption.TopDirectoryOnly).Where(s => s.Contains("VRAInstaller") ||
                s.Contains("vSphere_Recovery_Agent")))
            {
                session.Log("Deleting file {0}", filename);
                try
                {
                    File.Delete(filename);
                }
                catch (Exception ex)
                {
                    session.Log("Failed to delete file {0}", filename);
                    session.Log(ex.ToString());
                }
            }

            // The marker is written even when some deletes failed, so cleanup is not retried.
            MarkCleanupInstallerLogFiles(session);
        }

        #endregion

        /// <summary>
        /// Tells the shell that file associations changed so cached icons are refreshed.
        /// </summary>
        public static void ForceUpdateIconCache()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Runs the once-only log cleanup first, then the icon refresh, and returns Success when
        /// both finish.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallCompleted(Session session)
        {
            CleanupInstallerLogFiles(session);
            ForceUpdateIconCache();

            return ActionResult.Success;
        }
    }
}
