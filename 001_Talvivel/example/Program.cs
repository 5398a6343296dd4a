// The library's start: calls MsIscsiTargetLibrary as a COM client would, on the input it is given.
// usage: TalvivelExample.exe TARGET_NAME DISK_PATH SIZE_IN_MB INITIATOR_IQN
using System;
using IscsiSoftwareTargetManagement;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: TalvivelExample.exe TARGET_NAME DISK_PATH SIZE_IN_MB INITIATOR_IQN");
            return 2;
        }
        string targetName = args[0], diskPath = args[1], initiatorIqn = args[3];

        Console.WriteLine("iSCSI target feature installed: {0}", new MsIscsiTargetFeature().isInstalled());
        IscsiSoftwareTargetManager targetManager = new IscsiSoftwareTargetManager();
        IscsiVirtualDiskManager diskManager = new IscsiVirtualDiskManager();
        IscsiSoftwareTarget target = targetManager.CreateNewSoftwareTarget(targetName);
        Console.WriteLine("Created target {0}: {1}", targetName, target != null);
        // uint.Parse throws on a size that is not a whole non-negative number, so a bad third
        // argument ends the program with an exception instead of the usage message.
        IscsiVirtualDisk disk = diskManager.CreateNewVirtualDisk(diskPath, uint.Parse(args[2]));
        Console.WriteLine("Created disk {0}: {1}", diskPath, disk != null);
        // Each create call signals failure with null. Exit code 1 then stops the run, and a target
        // or disk that was created is left in place.
        if (target == null || disk == null)
        {
            return 1;
        }
        Console.WriteLine("Mapped {0}: {1}", diskPath, target.AddDiskByDevicePath(diskPath));
        Console.WriteLine("Allowed {0}: {1}", initiatorIqn, target.AllowAccessFromIqn(initiatorIqn));

        // The target is looked up again by name, so the listing below shows what the manager
        // stored, not the object returned by the create call.
        target = targetManager.GetTargetByName(targetName);
        Console.WriteLine("Target {0}, IQN {1}", target.Name(), target.Iqn());
        // Disks() is called again on each pass, so count and Get both read a fresh collection.
        for (int i = 0; i < target.Disks().count(); i++)
        {
            IscsiVirtualDisk mapped = target.Disks().Get(i);
            Console.WriteLine("  disk {0}, serial number {1}, WTD {2}", mapped.DevicePath(), mapped.SerialNumber(), mapped.Wtd());
        }
        IscsiIdMethodCollection grants = target.GetIDMethods();
        for (int i = 0; i < grants.count(); i++)
        {
            Console.WriteLine("  allowed {0} {1}", grants.Get(i).Method(), grants.Get(i).HostName());
        }
        IscsiSoftwareTargetCollection targets = targetManager.GetAllTargets();
        for (int i = 0; i < targets.count(); i++)
        {
            Console.WriteLine("Listed target {0}", targets.Get(i).Name());
        }

        // Arguments are evaluated left to right, so the disk count is read after UnmapDisk has run
        // and should not include the disk.
        Console.WriteLine("Unmapped {0}: {1}, disks left on target: {2}", diskPath, target.UnmapDisk(diskPath), target.Disks().count());
        // Remove(true) deletes the disks the target has mapped, so the disk is mapped again first.
        Console.WriteLine("Mapped WTD {0}: {1}", disk.Wtd(), target.AddDiskByDiskWtd(disk.Wtd()));
        Console.WriteLine("Removed target with its disks: {0}", target.Remove(true));
        Console.WriteLine("Targets left: {0}", targetManager.GetAllTargets().count());
        // This shows whether Remove(true) also removed the disk's record, so a lookup by its path
        // gives null.
        Console.WriteLine("Disk left at {0}: {1}", diskPath, diskManager.GetDiskByDevicePath(diskPath) != null);
        return 0;
    }
}
