/*
 * Removes what the agent leaves behind at uninstall. It first deletes uninstall entries in the
 * native and WOW6432Node views whose BundleUpgradeCode list holds the bundle's code, then the
 * agent folder named in deferred custom action data, then the agent's key under HKLM. A failed
 * entry scan is only logged and never stops the later steps, while a failed folder or key removal
 * ends the action with Failure.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Forms;

namespace InstallHelper
{
    public class CleanUp
    {
        /// <summary>
        /// Agent settings key under HKLM, deleted whole as the last step of UninstallCleanup.
        /// </summary>
        private const string RegistryRoot = "Software\\Talvivel\\InfoStage\\Agent";
        private const string RegistryUninstallKeyX64 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string RegistryUninstallKeyX86 = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string BundleUpgradeCode = "{B14FF264-33E0-4CF6-8FB3-5E9566F101A9}";

        /// <summary>
        /// Opens the uninstall root writable so matching child keys can be deleted through it. Any
        /// exception during the scan is logged and turns into false, and keys removed before it
        /// stay removed.
        /// </summary>
        private static bool RemoveVRABundleInstallerRegistry(Session session, string subKeyRoot)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyRoot, true))
                {
                    var subKeys = key.GetSubKeyNames();
                    session.Log("Found {0} sub keys", subKeys.Length);

                    // find sub keys with matching Bundle Upgrade Code
                    foreach (var subKey in subKeys)
                    {
                        session.Log("Checking sub key {0}", subKey);
                        RegistryKey subKeyReg = key.OpenSubKey(subKey);
                        if (subKeyReg == null)
                        {
                            continue;
                        }
                        // Only a multi-string value comes back as string[]; a value stored as a
                        // single string, or no value at all, gives null and the entry is skipped.
                        var upgradeCodes = subKeyReg.GetValue("BundleUpgradeCode") as string[];
                        subKeyReg.Close();

                        if (upgradeCodes == null) // no BundleUpgradeCode, skip
                        {
                            continue;
                        }

                        foreach (var id in upgradeCodes) // check for matching BundleUpgradeCode, if found, delete it
                        {
                            session.Log("Found BundleUpgradeCode = {0}", id);

                            if (String.Compare(BundleUpgradeCode, id, true) == 0)
                            {
                                session.Log("Delete sub key {0}", subKey);
                                // Passing false means a key that is already gone does not throw.
                                // The names array was read before the loop, so deleting here does
                                // not disturb the iteration.
                                key.DeleteSubKeyTree(subKey, false);

                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("Exception: \n{0}\n", ex.ToString());

                return false;
            }

            return true;
        }

        [CustomAction]
        public static ActionResult UninstallCleanup(Session session)
        {
            session.Log("Begin UninstallCleanup");

            // Each result is ignored, so a failed scan of one view still lets the other view and
            // the later steps run.
            RemoveVRABundleInstallerRegistry(session, RegistryUninstallKeyX86); // x86
            RemoveVRABundleInstallerRegistry(session, RegistryUninstallKeyX64); // the default uninstall key for x64 registry

            try
            {
                // Reads deferred CustomActionData, so this must run as a deferred action with
                // AGENTDIR passed in; a folder already removed is passed over, any other failure
                // here stops the registry step below.
                Directory.Delete(session.CustomActionData["AGENTDIR"], true);
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch(Exception ex)
            {
                session.Log("Exception: \n{0}\n", ex.ToString());

                return ActionResult.Failure;
            }

            try
            {
                // With false, an agent key that is already absent is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(RegistryRoot, false);
            }
            catch (Exception ex)
            {
                session.Log("Exception: \n{0}\n", ex.ToString());

                return ActionResult.Failure;
            }

            session.Log("End UninstallCleanup");

            return ActionResult.Success;
        }
    }
}
