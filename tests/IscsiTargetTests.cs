/*
 * Exercises the iSCSI target wrappers end to end. Targets, virtual disks, LUN mappings and access
 * grants are created through the two managers and then read back, so each assertion checks what
 * the library actually stored. Target names come from fresh GUIDs and disk files from a per-test
 * temp folder. Several tests leave their targets behind, so these unique names keep tests from
 * seeing each other's objects.
 */
using System;
using System.IO;
using IscsiSoftwareTargetManagement;
using Xunit;

public class IscsiTargetTests : IDisposable
{
    private readonly IscsiSoftwareTargetManager m_Targets = new IscsiSoftwareTargetManager();
    private readonly IscsiVirtualDiskManager m_Disks = new IscsiVirtualDiskManager();
    private readonly string m_Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose() => Directory.Delete(m_Folder, true);

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits without hyphens, so every name is lowercase and
    /// unique.
    /// </summary>
    private static string NewName() => "t" + Guid.NewGuid().ToString("N");

    private string NewPath() => Path.Combine(m_Folder, Path.GetRandomFileName() + ".vhd");

    [Fact]
    public void CreatedTargetIsFoundByNameAndUnknownNameGivesNull()
    {
        string name = NewName();
        m_Targets.CreateNewSoftwareTarget(name);

        IscsiSoftwareTarget target = m_Targets.GetTargetByName(name);
        Assert.Equal(name, target.Name());
        // The name is all lowercase, so this holds even if the IQN is lowercased.
        Assert.Contains(name, target.Iqn());
        Assert.Equal(0, target.Disks().count());
        // An unknown name must give null, not throw.
        Assert.Null(m_Targets.GetTargetByName(NewName()));
    }

    [Fact]
    public void AllTargetsAreListed()
    {
        string first = NewName(), second = NewName();
        m_Targets.CreateNewSoftwareTarget(first);
        m_Targets.CreateNewSoftwareTarget(second);

        IscsiSoftwareTargetCollection all = m_Targets.GetAllTargets();
        // The listing may also hold targets other tests left behind, so only presence is checked,
        // not the count.
        Assert.Contains(all, t => t.Name() == first);
        Assert.Contains(all, t => t.Name() == second);
    }

    [Fact]
    public void VirtualDiskIsCreatedFoundAndRemoved()
    {
        string path = NewPath();
        IscsiVirtualDisk disk = m_Disks.CreateNewVirtualDisk(path, 2);
        Assert.Equal(path, disk.DevicePath());
        Assert.False(string.IsNullOrEmpty(disk.SerialNumber()));
        // 2 MB is 2 × 1024 × 1024 = 2,097,152 bytes.
        Assert.Equal(2 * 1024 * 1024, new FileInfo(path).Length);
        Assert.Equal(disk.SerialNumber(), m_Disks.GetDiskByWTD(disk.Wtd()).SerialNumber());

        // A size of 0 takes the existing file's own size.
        string existing = NewPath();
        File.WriteAllBytes(existing, new byte[3 * 1024 * 1024]);
        // The 3 MB file already exists, so the disk takes its size from it and must get a WTD
        // different from the first disk's.
        IscsiVirtualDisk fromFile = m_Disks.CreateVirtualDisk(existing);
        Assert.NotEqual(disk.Wtd(), fromFile.Wtd());
        Assert.Equal(fromFile.Wtd(), m_Disks.GetDiskByDevicePath(existing).Wtd());

        // A backslash, as in every Windows path, is escaped in the query like a quote.
        string windowsPath = m_Folder + "\\" + Path.GetRandomFileName();
        Assert.Equal(windowsPath, m_Disks.CreateNewVirtualDisk(windowsPath, 1).DevicePath());
        Assert.True(m_Disks.GetDiskByDevicePath(windowsPath).Remove());

        Assert.True(disk.Remove());
        Assert.Null(m_Disks.GetDiskByWTD(disk.Wtd()));
        Assert.True(fromFile.Remove());
    }

    [Fact]
    public void DisksFollowMappingAndUnmapping()
    {
        IscsiSoftwareTarget target = m_Targets.CreateNewSoftwareTarget(NewName());
        string firstPath = NewPath();
        IscsiVirtualDisk first = m_Disks.CreateNewVirtualDisk(firstPath, 1);
        IscsiVirtualDisk second = m_Disks.CreateNewVirtualDisk(NewPath(), 1);

        Assert.True(target.AddDiskByDevicePath(firstPath));
        Assert.True(target.AddDiskByDiskWtd(second.Wtd()));
        Assert.Equal(2, target.Disks().count());
        // A path with no virtual disk behind it cannot be mapped, and mapping the same disk twice
        // also fails.
        Assert.False(target.AddDiskByDevicePath(NewPath()));
        Assert.False(target.AddDiskByDevicePath(firstPath));

        Assert.True(target.UnmapDisk(firstPath));
        Assert.False(target.UnmapDisk(firstPath));
        // After the first disk is unmapped, the remaining disk moves to index 0.
        Assert.Equal(second.Wtd(), target.Disks().Get(0).Wtd());
        Assert.True(target.UnmapDisk(second.Wtd()));
        // The target is read again through the manager, so this checks the stored mappings rather
        // than the object held here.
        Assert.Equal(0, m_Targets.GetTargetByName(target.Name()).Disks().count());

        target.AddDiskByDiskWtd(first.Wtd());
        target.AddDiskByDiskWtd(second.Wtd());
        Assert.True(target.UnmapAllDisks());
        Assert.Equal(0, target.Disks().count());
        // Remove(false) removes the target but keeps its disks.
        Assert.True(target.Remove(false));
    }

    [Fact]
    public void GrantsAreListedOnceAndCleanedUp()
    {
        IscsiSoftwareTarget target = m_Targets.CreateNewSoftwareTarget(NewName());
        Assert.True(target.AllowAccessFromDNSName("host.example.com"));
        Assert.True(target.AllowAccessFromIpAddress("192.0.2.7"));
        Assert.True(target.AllowAccessFromIpV6Address("2001:db8::7"));
        Assert.True(target.AllowAccessFromIqn("iqn.1991-05.com.example:host"));
        Assert.True(target.AllowAccessFromMacAddress("00-00-5E-00-53-07"));
        // Granting the same IQN a second time fails, which is why the count below is 5 and not 6.
        Assert.False(target.AllowAccessFromIqn("iqn.1991-05.com.example:host"));

        IscsiIdMethodCollection grants = target.GetIDMethods();
        Assert.Equal(5, grants.count());
        Assert.Contains(grants, g => g.Method() == IdentificationMethod.IQN && g.HostName() == "iqn.1991-05.com.example:host");
        Assert.Contains(grants, g => g.Method() == IdentificationMethod.IPv6Address && g.HostName() == "2001:db8::7");

        Assert.True(target.CleanupIDMethods());
        Assert.Equal(0, target.GetIDMethods().count());
    }

    [Fact]
    public void RemovingTargetRemovesItsDisksOnlyWhenAsked()
    {
        string keptPath = NewPath(), removedPath = NewPath();
        IscsiSoftwareTarget keeping = m_Targets.CreateNewSoftwareTarget(NewName());
        m_Disks.CreateNewVirtualDisk(keptPath, 1);
        keeping.AddDiskByDevicePath(keptPath);
        IscsiSoftwareTarget removing = m_Targets.CreateNewSoftwareTarget(NewName());
        m_Disks.CreateNewVirtualDisk(removedPath, 1);
        removing.AddDiskByDevicePath(removedPath);

        Assert.True(keeping.Remove(false));
        Assert.True(removing.Remove(true));

        Assert.Null(m_Targets.GetTargetByName(keeping.Name()));
        Assert.Null(m_Targets.GetTargetByName(removing.Name()));
        // The disk of the target removed with false is still found and is removed here. The disk
        // of the target removed with true is already gone.
        Assert.True(m_Disks.GetDiskByDevicePath(keptPath).Remove());
        Assert.Null(m_Disks.GetDiskByDevicePath(removedPath));
    }

    [Fact]
    public void FeatureIsInstalledAndTargetsStillWorkAfterTheCheck()
    {
        // The feature check runs first, so the create and list calls afterwards show the check
        // leaves the managers usable.
        Assert.True(new MsIscsiTargetFeature().isInstalled());

        string name = NewName();
        Assert.NotNull(m_Targets.CreateNewSoftwareTarget(name));
        Assert.Contains(m_Targets.GetAllTargets(), t => t.Name() == name);
    }
}
