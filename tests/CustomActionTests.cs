using System;
using System.IO;
using System.ServiceProcess;
using InstallHelper;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

// Each action gets a real DTF Session on the Windows Installer stand-in, whose one property table
// the tests of this class share, one at a time.
public class CustomActionTests : IDisposable
{
    private const string kUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string kUninstallKeyX86 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string kBundleUpgradeCode = "{B14FF264-33E0-4CF6-8FB3-5E9566F101A9}";
    private const string kDriverKey = @"SYSTEM\CurrentControlSet\Services\vstor2-mntapi20-shared";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder, which
    /// Dispose removes.
    /// </summary>
    private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose()
    {
        // UninstallCleanup deletes this folder itself, as asserted below, so Dispose only deletes
        // a folder that still exists.
        if (Directory.Exists(m_Folder))
        {
            Directory.Delete(m_Folder, true);
        }
    }

    /// <summary>
    /// Properties are given as name, value pairs, for example ("AGENTDIR", folder) sets one
    /// property. An odd count throws on properties[i + 1]. Passing false means disposing the
    /// Session does not close the handle.
    /// </summary>
    private static Session NewSession(params string[] properties)
    {
        Session session = Session.FromHandle((IntPtr)1, false);
        for (int i = 0; i < properties.Length; i += 2)
        {
            session[properties[i]] = properties[i + 1];
        }
        return session;
    }

    [Fact]
    public void ConfigIsBackedUpAndRestored()
    {
        string config = Path.Combine(m_Folder, "buagent.cfg");
        File.WriteAllText(config, "settings");
        Session session = NewSession("AGENTDIR", m_Folder);

        Assert.Equal(ActionResult.Success, CustomActions.BackupPreviousConfig(session));
        // The config is deleted before the restore, so its content can only come back from the
        // backup.
        File.Delete(config);
        // The folder must hold exactly one file, the backup. Only its name prefix, the config path
        // plus a dot, is checked.
        string backup = Assert.Single(Directory.GetFiles(m_Folder));
        Assert.StartsWith(config + ".", backup);
        Assert.Equal(ActionResult.Success, CustomActions.RestorePreviousConfig(session));

        Assert.Equal("settings", File.ReadAllText(config));
        Assert.False(File.Exists(backup));
    }

    [Fact]
    public void InstallDirectoryMustNotBeARoot()
    {
        Session session = NewSession("AGENTDIR", m_Folder);
        Assert.Equal(ActionResult.Success, CustomActions.ValidateInstallDirectory(session));
        Assert.Equal("1", session["WIXUI_INSTALLDIR_VALID"]);

        // GetPathRoot gives the drive or filesystem root of the temp folder, for example "/" or
        // "C:\".
        session["AGENTDIR"] = Path.GetPathRoot(m_Folder);
        Assert.Equal(ActionResult.Failure, CustomActions.ValidateInstallDirectory(session));
        Assert.Equal("0", session["WIXUI_INSTALLDIR_VALID"]);
    }

    [Fact]
    public void UninstallGoesOnWithNoJobRunning()
    {
        Session session = NewSession();
        Assert.Equal(ActionResult.Success, CustomActions.ValidateBeforeUninstall(session));
        Assert.Equal("false", session["JOB_RUNNING"]);
    }

    [Fact]
    public void InstallGoesOnWithNoPreviousVersion()
    {
        Assert.Equal(ActionResult.Success, CustomActions.ShouldUpgrade(NewSession("PREVIOUSVERSIONSINSTALLED", "")));
    }

    [Fact]
    public void InstallerLogsAreDeletedOncePerMachine()
    {
        // A random key under Software\TalvivelTests keeps the once-per-machine marker from any
        // earlier run out of the way. The finally block removes the whole subtree.
        string rootKey = @"Software\TalvivelTests\" + Path.GetRandomFileName();
        string installerLog = Path.Combine(Path.GetTempPath(), "VRAInstaller_" + Path.GetRandomFileName() + ".log");
        string otherLog = Path.Combine(m_Folder, "VRAInstaller.log");
        Session session = NewSession("AGENTROOTKEY", rootKey);
        try
        {
            File.WriteAllText(installerLog, "log");
            Assert.Equal(ActionResult.Success, CustomActions.InstallCompleted(session));
            Assert.False(File.Exists(installerLog));
            // Registry.GetValue returns the default, null, when the key is missing. The first run
            // is expected to leave the value "1".
            Assert.Equal("1", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + rootKey, "3368183", null));

            File.WriteAllText(installerLog, "log");
            Assert.Equal(ActionResult.Success, CustomActions.InstallCompleted(session));
            // With the marker set, the second run must leave the new log alone.
            Assert.True(File.Exists(installerLog));
        }
        finally
        {
            File.Delete(installerLog);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\TalvivelTests", false);
        }
    }

    [Fact]
    public void UninstallCleanupDeletesBundleEntriesFolderAndAgentRoot()
    {
        // The "B" format gives a braced GUID like the bundle code. The matching entry stores that
        // code in lower case, so the action is expected to match it regardless of case.
        string matching = Guid.NewGuid().ToString("B"), other = Guid.NewGuid().ToString("B");
        foreach (string uninstallKey in new[] { kUninstallKey, kUninstallKeyX86 })
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(uninstallKey + matching))
            {
                entry.SetValue("BundleUpgradeCode", new[] { kBundleUpgradeCode.ToLowerInvariant() }, RegistryValueKind.MultiString);
            }
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(uninstallKey + other))
            {
                entry.SetValue("BundleUpgradeCode", new[] { other }, RegistryValueKind.MultiString);
            }
        }
        Registry.LocalMachine.CreateSubKey(@"Software\Talvivel\InfoStage\Agent").Close();
        File.WriteAllText(Path.Combine(m_Folder, "buagent.cfg"), "settings");
        try
        {
            // The folder is passed inside CustomActionData, where Windows Installer gives data to
            // a deferred action, rather than as a plain property.
            Assert.Equal(ActionResult.Success, CleanUp.UninstallCleanup(NewSession("CustomActionData", "AGENTDIR=" + m_Folder)));

            foreach (string uninstallKey in new[] { kUninstallKey, kUninstallKeyX86 })
            {
                Assert.Null(Registry.LocalMachine.OpenSubKey(uninstallKey + matching));
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(uninstallKey + other));
            }
            Assert.False(Directory.Exists(m_Folder));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Talvivel\InfoStage\Agent"));

            // The installer may have removed the folder already: the agent's registry root still goes.
            Registry.LocalMachine.CreateSubKey(@"Software\Talvivel\InfoStage\Agent").Close();
            Assert.Equal(ActionResult.Success, CleanUp.UninstallCleanup(NewSession("CustomActionData", "AGENTDIR=" + m_Folder)));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Talvivel\InfoStage\Agent"));
        }
        finally
        {
            // Only the unrelated entries need removing here, because the action is expected to
            // have deleted the matching ones.
            Registry.LocalMachine.DeleteSubKeyTree(kUninstallKey + other, false);
            Registry.LocalMachine.DeleteSubKeyTree(kUninstallKeyX86 + other, false);
        }
    }

    [Fact]
    public void PortalCredentialIsVerifiedInANewTempFolder()
    {
        Session session = NewSession("PORTAL_ADDRESS", "portal.example.com", "PORTAL_USER", "user", "PORTAL_PASSWORD", "secret");

        Assert.Equal(ActionResult.Success, CustomActions.ValidatePortalCredential(session));
        Assert.Equal("true", session["PORTAL_VERIFIED"]);
        string config = session["BUAGENTCFG"];
        Assert.EndsWith("\\buagent.cfg", config);
        string folder = config.Substring(0, config.Length - "\\buagent.cfg".Length);
        // GetTempPath ends with a separator and GetDirectoryName does not, so the trailing '/' is
        // trimmed before the comparison.
        Assert.Equal(Path.GetFullPath(Path.GetTempPath()).TrimEnd('/'), Path.GetDirectoryName(folder));
        Assert.True(File.Exists(Path.Combine(folder, "global.vvc")));
        // The folder lies outside m_Folder, so Dispose would not remove it.
        Directory.Delete(folder, true);
    }

    [Fact]
    public void VDDKDriverIsStoppedWhenRunning()
    {
        Assert.Equal(ActionResult.Success, CustomActions.CheckForVDDKReadiness(NewSession()));

        using (RegistryKey driver = Registry.LocalMachine.CreateSubKey(kDriverKey))
        {
            // Type 1 in a service key makes GetDevices list the driver, so the action finds it and
            // is expected to stop it.
            driver.SetValue("Type", 1, RegistryValueKind.DWord);
        }
        try
        {
            Assert.Equal(ActionResult.Success, CustomActions.CheckForVDDKReadiness(NewSession()));
            Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("vstor2-mntapi20-shared").Status);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(kDriverKey, false);
        }
    }

    [Fact]
    public void VDDKIsFullyUninstalledWithNoDriver()
    {
        Assert.Equal(ActionResult.Success, CustomActions.DidVDDKFullyUninstall(NewSession()));
    }
}
