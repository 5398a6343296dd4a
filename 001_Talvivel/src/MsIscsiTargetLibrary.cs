/*
 * Wraps the WMI classes WT_Host, WT_IDMethod, WT_LunMapping and WT_Disk in the root\wmi namespace
 * in COM-visible objects, and adds a feature check against Win32_ServerFeature in Root\CIMV2.
 * Callers get targets from IscsiSoftwareTargetManager and disks from IscsiVirtualDiskManager. Each
 * target or disk loads a snapshot from WMI when it is constructed. Every method that changes a
 * target first finds its WT_Host row again by name, then invokes the WMI method, then reloads the
 * snapshot. All queries go through Utility, which builds the escaped WQL conditions and keeps one
 * lazily created ManagementScope for every call. Most public methods catch every exception and
 * report failure as false or null instead of throwing.
 */
namespace Talvivel
{
	using System;
    using System.Runtime.InteropServices;

    
	/// <summary>
	/// Compile-time product and build strings; being const, their values are copied into any
	/// assembly that references them when that assembly is compiled.
	/// </summary>
	public class Version
	{
		public const string PRODUCT_VERSION = "9.22.1011";
		public const string BUILD_DATE = "11/08/2024";
		public const string BUILD_TIME = "12:37";
        public const string COMPANY_NAME = "AlraVia Corporation";
        public const string PRODUCT_NAME = "AlraVia Server Backup vSphere Recovery Agent";
        public const string PROCESS_TYPE = "(64-bit)";
        public const string COPYRIGHT_TEXT = "Copyright 2024 AlraVia Corporation";
	}
}
namespace IscsiSoftwareTargetManagement
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Immutable pair holding an access identifier and its IdentificationMethod, built by
    /// GetIDMethods from each WT_IDMethod row; because of ClassInterfaceType.None, COM clients
    /// reach it only through IIscsiIdMethod.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiIdMethod : IIscsiIdMethod
    {
        /// <summary>
        /// Filled from the row's Value property, which is the identifier passed to AllowAccess, not
        /// the target's HostName.
        /// </summary>
        private string m_HostName;
        private IdentificationMethod m_Method;

        public IscsiIdMethod(string hostName, IdentificationMethod method)
        {
            m_HostName = hostName;
            m_Method = method;
        }

        public string HostName()
        {
            return m_HostName;
        }

        public IdentificationMethod Method()
        {
            return m_Method;
        }
    }

    /// <summary>
    /// Gives COM clients a count and an indexed Get, since the generic List members are not exposed
    /// to COM.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiIdMethodCollection : List<IscsiIdMethod>, IIscsiIdMethodCollection
    {
        public int count()
        {
            return Count;
        }

        /// <summary>
        /// An out-of-range index makes the indexer throw, and that exception is swallowed so the
        /// caller gets null instead; for example, Get(3) on a three-item list returns null.
        /// </summary>
        public IscsiIdMethod Get(int index)
        {
            try
            {
                return this[index];
            }
            catch
            {
            }

            return null;
        }
    }

    /// <summary>
    /// Caches one WT_Host's IQN and mapped disks, keyed only by m_Name. It keeps no
    /// ManagementObject between calls, so each change first queries the host again by name and then
    /// refreshes the cache with RepopulateProperties.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiSoftwareTarget : IIscsiSoftwareTarget
    {
		/// <summary>
		/// Property and class names used in the WQL queries below; they must match the WMI schema
		/// exactly.
		/// </summary>
		const string kHostNameParameter = "HostName";
		const string kMethodParameter = "Method";
		const string kTargetIqnParameter = "TargetIQN";
		const string kValueParameter = "Value";
		const string kWtdParameter = "WTD";
		const string kHostClassName = "WT_Host";
		const string kIdMethodClassName = "WT_IDMethod";
        const string kLunMappingClassName = "WT_LunMapping";

        /// <summary>
        /// The WT_Host HostName and the only key used in every query, so it stays fixed after
        /// construction.
        /// </summary>
        private readonly string m_Name;
        /// <summary>
        /// m_Iqn and m_Disks are reset together by CleanupProperties and refilled together by
        /// RepopulateFromManagedObject.
        /// </summary>
        private string m_Iqn;
        private IscsiVirtualDiskCollection m_Disks;

        /// <summary>
        /// Throws when no single WT_Host has this name, because RepopulateProperties lets the
        /// exception from SingleOrThrow escape; the manager methods catch it and return null.
        /// </summary>
        public IscsiSoftwareTarget(string name)
        {
            m_Name = name;
            RepopulateProperties();
        }

        /// <summary>
        /// Calls AddWTDisk on this host with the disk's WTD, then reloads the cache. Any failure
        /// returns false, including zero or several matching hosts.
        /// </summary>
        public bool AddDiskByDiskWtd(uint diskWtd)
        {
            try
            {
                // Create the query to find the desired host.
                string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, this.m_Name));
                SelectQuery query = new SelectQuery(kHostClassName, condition);

                // Execute the query and get the resulting ManagementObject.
                ManagementObject target = Utility.SingleOrThrow(Utility.MakeSearcher(query).Get());

                // Create and populate a ManagementBaseObject for the method parameters.
                using (ManagementBaseObject methodParameters = target.GetMethodParameters("AddWTDisk"))
                {
                    // The WTD is passed as a signed int; under default unchecked arithmetic a
                    // value above int.MaxValue turns negative, for example 4294967295 becomes -1.
                    methodParameters[kWtdParameter] = (int)diskWtd;

                    // Invoke the method.
                    target.InvokeMethod("AddWTDisk", methodParameters, null);
                }

                // Synchronize our cached properties with the target.
                RepopulateProperties();

                // Reached only if the refresh after the WMI call also succeeds; a failed refresh
                // returns false even though the disk was already added.
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Converts the path to a WTD by loading the disk. GetDiskByDevicePath returns null when
        /// the path is unknown, so disk.Wtd() then throws NullReferenceException, which the catch
        /// turns into false.
        /// </summary>
        public bool AddDiskByDevicePath(string diskPath)
        {
            try
            {
                // Get the disk's WTD.
                IscsiVirtualDiskManager diskManager = new IscsiVirtualDiskManager();
                IscsiVirtualDisk disk = diskManager.GetDiskByDevicePath(diskPath);
                uint deviceWtd = disk.Wtd();

                // Map the disk.
                return AddDiskByDiskWtd(deviceWtd);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Each of these five wrappers only chooses the IdentificationMethod code that AllowAccess
        /// stores with the value.
        /// </summary>
        public bool AllowAccessFromDNSName(string DnsName)
        {
            return this.AllowAccess(IscsiSoftwareTargetManagement.IdentificationMethod.DNSName, DnsName);
        }

        public bool AllowAccessFromIpAddress(string ipAddress)
        {
            return this.AllowAccess(IscsiSoftwareTargetManagement.IdentificationMethod.IPAddress, ipAddress);
        }
        
        public bool AllowAccessFromIpV6Address(string ipV6Address)
        {
            return this.AllowAccess(IscsiSoftwareTargetManagement.IdentificationMethod.IPv6Address, ipV6Address);
        }

        public bool AllowAccessFromIqn(string iqn)
        {
            return this.AllowAccess(IscsiSoftwareTargetManagement.IdentificationMethod.IQN, iqn);
        }

        public bool AllowAccessFromMacAddress(string macAddress)
        {
            return this.AllowAccess(IscsiSoftwareTargetManagement.IdentificationMethod.MACAddress, macAddress);
        }

        /// <summary>
        /// Calls the host's RemoveAllWTDisks method with no parameters, then reloads the cache so
        /// that Disks() matches what WMI now reports.
        /// </summary>
        public bool UnmapAllDisks()
        {
            try
            {
                // Create the query to find the desired host.
                string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, this.m_Name));
                SelectQuery query = new SelectQuery(kHostClassName, condition);

                // Execute the query and get the resulting ManagementObject.
                ManagementObject target = Utility.SingleOrThrow(Utility.MakeSearcher(query).Get());
                
                // Invoke the RemoveAllWTDisks method.
                target.InvokeMethod("RemoveAllWTDisks", null, null);

                // Synchronize our cached properties with the target.
                RepopulateProperties();

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Works like AddDiskByDiskWtd, but calls RemoveWTDisk with the same WTD parameter and
        /// follows the same rules for the refresh and for returning false.
        /// </summary>
        public bool UnmapDisk(uint diskWtd)
        {
            try
            {
                // Create the query to find the desired host.
                string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, this.m_Name));
                SelectQuery query = new SelectQuery(kHostClassName, condition);

                // Execute the query and get the resulting ManagementObject.
                ManagementObject target = Utility.SingleOrThrow(Utility.MakeSearcher(query).Get());
                
                // Create and populate a ManagementBaseObject for the method parameters.
                using (ManagementBaseObject methodParameters = target.GetMethodParameters("RemoveWTDisk"))
                {
                    methodParameters[kWtdParameter] = (int)diskWtd;

                    // Invoke the method.
                    target.InvokeMethod("RemoveWTDisk", methodParameters, null);
                }

                // Synchronize our cached properties with the target.
                RepopulateProperties();

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Uses the same path-to-WTD lookup as AddDiskByDevicePath; an unknown path ends in the
        /// null dereference and returns false.
        /// </summary>
        public bool UnmapDisk(string diskPath)
        {
            try
            {
                // Get the disk's WTD.
                IscsiVirtualDiskManager diskManager = new IscsiVirtualDiskManager();
                IscsiVirtualDisk disk = diskManager.GetDiskByDevicePath(diskPath);
                uint deviceWtd = disk.Wtd();

                // Unmap the disk.
                return UnmapDisk(deviceWtd);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The host is deleted first. Its disks can then only come from the m_Disks list cached
        /// before the delete, since the host can no longer be queried. Once target.Delete succeeds
        /// the method returns true, because the results of the cleanup calls are ignored.
        /// </summary>
        public bool Remove(bool removeDisks)
        {
            try
            {
                // Create the query to find the desired host.
                string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, m_Name));
                SelectQuery query = new SelectQuery(kHostClassName, condition);

                // Execute the query and get the resulting ManagementObject.
                ManagementObject target = Utility.SingleOrThrow(Utility.MakeSearcher(query).Get());
                
                // Delete the target.
                target.Delete();

                // Should we remove all the disks?
                if (removeDisks == true)
                {
                    // Works from the cached list only, so a disk mapped by another client since
                    // the last refresh is not removed.
                    this.RemoveAllDisks();
                }

                // Cleanup anything we cached.
                this.CleanupIDMethods();
                // The object stays usable with an empty IQN and no disks; a later change to it
                // fails to find the host and returns false.
                this.CleanupProperties();

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Always returns a collection. On a WMI error it returns the entries gathered so far,
        /// possibly none, so the caller cannot tell a failure from an empty list.
        /// </summary>
        public IscsiIdMethodCollection GetIDMethods()
        {
            IscsiIdMethodCollection idMethods = new IscsiIdMethodCollection();

            try
            {
                string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, this.m_Name));
                SelectQuery query = new SelectQuery(kIdMethodClassName, condition);

                ManagementObjectSearcher idMethodsSearcher = Utility.MakeSearcher(query);
                ManagementObjectCollection idMethodObjects = idMethodsSearcher.Get();

                foreach (ManagementObject idMethodObject in idMethodObjects)
                {
                    // The boxed value is unboxed straight to the enum, which works only if WMI
                    // boxed it as an int, the enum's underlying type; otherwise the cast throws
                    // and the partial list is returned.
                    IdentificationMethod method = (IdentificationMethod)idMethodObject.GetPropertyValue(kMethodParameter);
                    string hostName = idMethodObject.GetPropertyValue(kValueParameter) as string;
                    idMethods.Add(new IscsiIdMethod(hostName, method));
                }
            }
            catch
            {
            }

            return idMethods;
        }

        /// <summary>
        /// Deletes every WT_IDMethod row with this HostName. It stops at the first failed Delete
        /// and returns false, leaving the later rows in place.
        /// </summary>
        public bool CleanupIDMethods()
        {
            try
            {
                // Create the query to find the desired host.
                string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, m_Name));
                SelectQuery query = new SelectQuery(kIdMethodClassName, condition);

                // Execute the query and get the resulting ManagementObject.
                ManagementObjectCollection methods = Utility.MakeSearcher(query).Get();
                foreach (ManagementObject idMethod in methods)
                {
                    idMethod.Delete();
                }

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Creates a new WT_IDMethod instance instead of calling a method on the host. With
        /// PutType.CreateOnly, Put fails when an instance with the same key already exists, so a
        /// repeated grant returns false. The target's cache is not reloaded because it holds no ID
        /// methods.
        /// </summary>
        protected bool AllowAccess(IdentificationMethod idMethod, string value)
        {
            try
            {
                
                ManagementClass methodClass = Utility.MakeManagementClass(kIdMethodClassName);
                ManagementObject newIdMethod = methodClass.CreateInstance();
                newIdMethod[kHostNameParameter] = m_Name;
                // Stored as the enum's integer code; for example, IQN is 4 and IPv6Address is 5.
                newIdMethod[kMethodParameter] = (int)idMethod;
                newIdMethod[kValueParameter] = value;
                newIdMethod.Put(new PutOptions { Type = PutType.CreateOnly });

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Assigns a new collection instead of clearing the old one, so a list returned earlier by
        /// Disks() keeps its previous contents.
        /// </summary>
        protected void CleanupProperties()
        {
            this.m_Iqn = string.Empty;
            this.m_Disks = new IscsiVirtualDiskCollection();
        }
        
        /// <summary>
        /// The result of each disk.Remove is ignored, and the local list is emptied even when some
        /// deletes failed.
        /// </summary>
        protected void RemoveAllDisks()
        {
            // Delete all the disks, if necessary.
            foreach (IscsiVirtualDisk disk in m_Disks)
            {
                disk.Remove();
            }

            // Set the local list to empty.
            m_Disks.Clear();
        }

        protected void RepopulateProperties()
        {
            // The cache is reset before the lookup, so if the host lookup throws, the object is
            // left with an empty IQN and no disks.
            this.CleanupProperties();

            string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, m_Name));
            SelectQuery query = new SelectQuery(kHostClassName, condition);

            ManagementObjectSearcher hostSearcher = Utility.MakeSearcher(query);
            this.RepopulateFromManagedObject(Utility.SingleOrThrow(hostSearcher.Get()));
        }

        /// <summary>
        /// Reads TargetIQN, which becomes null if the property is null. It then turns each
        /// WT_LunMapping row for this host into a new IscsiVirtualDisk looked up by WTD.
        /// </summary>
        private void RepopulateFromManagedObject(ManagementObject managementObject)
        {
            // Get IQN
            this.m_Iqn = Utility.GetValueOrDefault<string>(managementObject, kTargetIqnParameter);

            // Create a searcher for the related LUN mapping WMI objects.
            string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kHostNameParameter, m_Name));
            SelectQuery query = new SelectQuery(kLunMappingClassName, condition);
            ManagementObjectSearcher lunSearcher = Utility.MakeSearcher(query);

            // Iterate each of the LUN mapping WMI objects.
            IscsiVirtualDiskManager diskManager = new IscsiVirtualDiskManager();
            ManagementObjectCollection lunObjectCollection = lunSearcher.Get();
            foreach (ManagementObject lunManagementObject in lunObjectCollection)
            {
                // Get the disk's WTD.
                uint diskWtd = Utility.GetValueOrDefault<uint>(lunManagementObject, kWtdParameter);

                // Get the corresponding Disk object.
                IscsiVirtualDisk disk = diskManager.GetDiskByWTD(diskWtd);

                // Add the disk to our local list, unless its lookup failed.
                if (disk != null)
                {
                    this.m_Disks.Add(disk);
                }
            }
        }

        #region IIscsiSoftwareTarget

        /// <summary>
        /// Returns the live cached list, not a copy, so a caller's edits change what RemoveAllDisks
        /// will delete.
        /// </summary>
        public IscsiVirtualDiskCollection Disks()
        {
            return m_Disks;
        }

        public string Name()
        {
            return m_Name;
        }

        public string Iqn()
        {
            return m_Iqn;
        }

        #endregion
    }

    /// <summary>
    /// COM-facing list returned by GetAllTargets, with the same null-on-bad-index Get as the other
    /// collections.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiSoftwareTargetCollection : List<IscsiSoftwareTarget>, IIscsiSoftwareTargetCollection
    {
        #region IIscsiSoftwareTargetCollection

        public int count()
        {
            return Count;
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing.
        /// </summary>
        public IscsiSoftwareTarget Get(int index)
        {
            try
            {
                return this[index];

            }
            catch
            {
            }

            return null;
        }

        #endregion
    }

    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiSoftwareTargetManager : IIscsiSoftwareTargetManager
    {
        #region IIscsiSoftwareTargetManager

        /// <summary>
        /// Queries every WT_Host with no condition and fully loads a target for each row, so each
        /// row costs further WMI queries. If any one target fails to load, the whole result is null
        /// rather than a partial list.
        /// </summary>
        public IscsiSoftwareTargetCollection GetAllTargets()
        {
            const string wtHostClassName = "WT_Host";
            const string hostNameParameter = "HostName";

            try
            {
                IscsiSoftwareTargetCollection targets = new IscsiSoftwareTargetCollection();

                SelectQuery query = new SelectQuery(wtHostClassName);
                ManagementObjectSearcher collectionSearcher = Utility.MakeSearcher(query);

                foreach (ManagementObject targetManagementObject in collectionSearcher.Get())
                {
                    string hostName = targetManagementObject.GetPropertyValue(hostNameParameter) as string;
                    targets.Add(new IscsiSoftwareTarget(hostName));
                }

                return targets;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Existence is checked only by the constructor: a name with no single matching host makes
        /// it throw, so this returns null.
        /// </summary>
        public IscsiSoftwareTarget GetTargetByName(string targetName)
        {
            try
            {
                return new IscsiSoftwareTarget(targetName);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Calls the NewHost method on the WT_Host class itself, not on an instance, then loads the
        /// new target by name. Null means either the creation or that reload failed.
        /// </summary>
        public IscsiSoftwareTarget CreateNewSoftwareTarget(string targetName)
        {
            const string methodName = "NewHost";
            try
            {
                ManagementClass mc = Utility.MakeManagementClass("WT_Host");

                // Obtain in-parameters for the method
                using (ManagementBaseObject inParams = mc.GetMethodParameters(methodName))
                {
                    // Add the input parameters.
                    inParams["HostName"] = targetName;

                    // Execute the method
                    mc.InvokeMethod(methodName, inParams, null);
                }
                return this.GetTargetByName(targetName);
            }
            catch
            {
            }
            return null;
        }

        #endregion
    }
    
    /// <summary>
    /// Snapshot of one WT_Disk's WTD, device path, size and serial number. The constructor loads it
    /// once and it is never reloaded afterwards.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiVirtualDisk : IIscsiVirtualDisk
    {
		const string kDiskClassName = "WT_Disk";
		const string kWtdParameter = "WTD";
		const string kDevicePathParameter = "DevicePath";
		const string kSizeParameter = "Size";
		const string kSerialNumberParameter = "SerialNumber";
        
        private string m_DevicePath;
        private uint m_DiskSize;
        private string m_SerialNumber;
        private uint m_Wtd;
        
        /// <summary>
        /// All fields keep their defaults: WTD 0 and null strings.
        /// </summary>
        public IscsiVirtualDisk()
        {
        }

        public IscsiVirtualDisk(uint diskWtd)
        {
            this.RepopulateProperties(diskWtd);
        }

        public IscsiVirtualDisk(string diskPath)
        {
            this.RepopulateProperties(diskPath);
        }

        /// <summary>
        /// Only stores the two values and does not query WMI; the WTD stays 0 and the serial number
        /// null, so Remove on such an object searches for WTD 0.
        /// </summary>
        public IscsiVirtualDisk(string diskPath, uint diskSize)
        {
            this.m_DevicePath = diskPath;
            this.m_DiskSize = diskSize;
        }

        /// <summary>
        /// Finds the WT_Disk by the cached WTD and deletes it. It returns false if no disk or
        /// several disks match or if the delete fails; the object's fields stay as they were.
        /// </summary>
        public bool Remove()
        {
            try
            {
                // Create the query to find the desired disk.
                string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kWtdParameter, this.Wtd().ToString()));
                SelectQuery query = new SelectQuery(kDiskClassName, condition);

                // Execute the query and get the resulting ManagementObject.
                ManagementObject target = Utility.SingleOrThrow(Utility.MakeSearcher(query).Get());
                
                // Delete the target.
                target.Delete();

                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Throws if the WTD does not match exactly one WT_Disk; the fields are assigned only after
        /// the lookup succeeds.
        /// </summary>
        private void RepopulateProperties(uint diskWtd)
        {
            // Create the query to find the desired disk.
            string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kWtdParameter, diskWtd.ToString()));
            SelectQuery query = new SelectQuery(kDiskClassName, condition);

            // Execute the query and get the resulting ManagementObject.
            ManagementObject diskObject = Utility.SingleOrThrow(Utility.MakeSearcher(query).Get());
            
            // Assign the member variables.
            this.m_Wtd = diskWtd;
            this.m_DevicePath = Utility.GetValueOrDefault<string>(diskObject, kDevicePathParameter);
            this.m_DiskSize = Utility.GetValueOrDefault<uint>(diskObject, kSizeParameter);
            this.m_SerialNumber = Utility.GetValueOrDefault<string>(diskObject, kSerialNumberParameter);
        }

        /// <summary>
        /// Keeps the caller's diskPath string rather than the value stored in WMI, and takes the
        /// WTD from the matched row.
        /// </summary>
        private void RepopulateProperties(string diskPath)
        {
            // Create the query to find the desired disk.
            string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>(kDevicePathParameter, diskPath));
            SelectQuery query = new SelectQuery(kDiskClassName, condition);

            // Execute the query and get the resulting ManagementObject.
            ManagementObject diskObject = Utility.SingleOrThrow(Utility.MakeSearcher(query).Get());
            
            // Assign the member variables.
            this.m_DevicePath = diskPath;
            this.m_Wtd = Utility.GetValueOrDefault<uint>(diskObject, kWtdParameter);
            this.m_DiskSize = Utility.GetValueOrDefault<uint>(diskObject, kSizeParameter);
            this.m_SerialNumber = Utility.GetValueOrDefault<string>(diskObject, kSerialNumberParameter);
        }

        #region IIscsiVirtualDisk

        public string DevicePath()
        {
            return m_DevicePath;
        }

        public string SerialNumber()
        {
            return m_SerialNumber;
        }

        public uint Wtd()
        {
            return m_Wtd;
        }

        #endregion
    }

    /// <summary>
    /// Serves as a target's cached disk list; Get returns null for an out-of-range index.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiVirtualDiskCollection : List<IscsiVirtualDisk>, IIscsiVirtualDiskCollection
    {
        #region IIscsiVirtualDiskCollection

        public int count()
        {
            return Count;
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing.
        /// </summary>
        public IscsiVirtualDisk Get(int index)
        {
            try
            {
                return this[index];

            }
            catch
            {
            }

            return null;
        }

        #endregion
    }

    /// <summary>
    /// Holds no state; its methods report failure by writing the exception to the console and
    /// returning null.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class IscsiVirtualDiskManager : IIscsiVirtualDiskManager
    {
        public IscsiVirtualDiskManager()
        {
        }

        /// <summary>
        /// Calls the NewWTDisk method on the WT_Disk class with the path and size, then loads the
        /// new disk by path. The result comes from GetDiskByDevicePath, which is null if that
        /// reload fails.
        /// </summary>
        public IscsiVirtualDisk CreateNewVirtualDisk(string diskPath, uint sizeInMB)
        {
            const string kClassName = "WT_Disk";     
			const string kDevicePathParameter = "DevicePath";
			const string kSizeParameter = "SizeInMB";
			const string kNewWtdMethodName = "NewWTDisk";
            
            try
            {
                ManagementClass mc = Utility.MakeManagementClass(kClassName);
                
                // Obtain in-parameters for the method
                using (ManagementBaseObject inParams = mc.GetMethodParameters(kNewWtdMethodName))
                {
                    // Add the input parameters.           
                    inParams[kDevicePathParameter] = diskPath;
                    inParams[kSizeParameter] = sizeInMB;

                    // Execute the method
                    mc.InvokeMethod(kNewWtdMethodName, inParams, null);

                    return this.GetDiskByDevicePath(diskPath);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
            return null;
        }

        public IscsiVirtualDisk CreateVirtualDisk(string diskPath)
        {
            try
            {
                // Passes a size of zero to NewWTDisk under this named constant.
                const uint kCreateUsingVirtualDiskParameters = 0x0;
                return this.CreateNewVirtualDisk(diskPath, kCreateUsingVirtualDiskParameters);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
            return null;

        }
        
        /// <summary>
        /// Turn the constructors' exceptions into a console message and a null result; the target
        /// methods and RepopulateFromManagedObject depend on that null.
        /// </summary>
        public IscsiVirtualDisk GetDiskByWTD(uint diskWtd)
        {
            try
            {
                return new IscsiVirtualDisk(diskWtd);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
            return null;
        }

        public IscsiVirtualDisk GetDiskByDevicePath(string diskPath)
        {
            try
            {
                return new IscsiVirtualDisk(diskPath);
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
            }
            return null;
        }
    }

    /// <summary>
    /// Reports whether a Win32_ServerFeature row with the given ID exists; any WMI failure reports
    /// false.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class MsIscsiTargetFeature : IMsIscsiTargetFeature
    {
        public MsIscsiTargetFeature()
        {
        }

        public bool isInstalled()
        {
            bool check = false;

            try
            {
            // The ID is matched as a quoted string through the shared condition builder, producing
            // ID='435'.
            string condition = Utility.MakeQueryCondition(new KeyValuePair<string, string>("ID", "435"));
            SelectQuery query = new SelectQuery("Win32_ServerFeature", condition);
            ManagementObjectSearcher collectionSearcher = Utility.MakeSearcher(query);
            // The namespace is changed on a private copy of the scope, so the scope that Utility
            // caches for every later query stays on root\wmi.
            collectionSearcher.Scope = collectionSearcher.Scope.Clone();
            collectionSearcher.Scope.Path.NamespacePath = "Root\\CIMV2";
            ManagementObjectCollection features = collectionSearcher.Get();
            // Only the row count matters, so zero rows means false.
            check = (features.Count != 0);
            }
            catch
            {
            }
            return check;
        }
    }

    /// <summary>Utility class</summary>
    internal sealed class Utility
    {
        /// <summary>
        /// The exact result count that SingleOrThrow requires.
        /// </summary>
        public const int kSingle = 1;
        const string kWmiNamespacePath = @"root\wmi";
        /// <summary>
        /// Created lazily on first use and then shared by every query and management class in this
        /// file.
        /// </summary>
        private static ConnectionOptions m_Options;
        private static ManagementPath m_NamespacePath;
        private static ManagementScope m_ManagementScope;

        /// <summary>
        /// Unboxes the value with a direct cast, so T must match the boxed type exactly. A null
        /// property yields default(T), for example 0 for uint or null for string.
        /// </summary>
        public static T GetValueOrDefault<T>(ManagementObject managementObject, string propertyName)
        {
            object value = managementObject[propertyName];
            if (value != null)
            {
                return (T)value;
            }
            return default(T);
        }

        /// <summary>
        /// Same lookup as the overload above, but a null property returns the caller's
        /// defaultValue.
        /// </summary>
        public static T GetValueOrDefault<T>(ManagementObject managementObject, string propertyName, T defaultValue)
        {
            object value = managementObject[propertyName];
            if (value != null)
            {
                return (T)value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Returns an empty string when the key or value is null or empty. A SelectQuery with an
        /// empty condition selects every instance of the class, so an empty target name matches all
        /// WT_Host rows and SingleOrThrow succeeds only when exactly one host exists.
        /// </summary>
        public static string MakeQueryCondition(KeyValuePair<string, string> condition)
        {
            if (!string.IsNullOrEmpty(condition.Key) && !string.IsNullOrEmpty(condition.Value))
            {
                // A backslash or single quote in the value is escaped with a backslash so it cannot
                // end the WQL string early; for example O'Brien becomes HostName='O\'Brien' and
                // C:\disk.vhd becomes DevicePath='C:\\disk.vhd'.
                return string.Format(CultureInfo.InvariantCulture, "{0}='{1}'", condition.Key, condition.Value.Replace("\\", "\\\\").Replace("'", "\\'"));
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins the non-empty pairs with AND and skips the rest, giving every clause a leading
        /// space; two pairs give " A='1' AND B='2'", and a list with no usable pairs gives an empty
        /// string.
        /// </summary>
        public static string MakeQueryCondition(IList<KeyValuePair<string, string>> conditions)
        {
            StringBuilder builder = new StringBuilder(128);
            foreach (KeyValuePair<string, string> condition in conditions)
            {
                if (!string.IsNullOrEmpty(condition.Key) && !string.IsNullOrEmpty(condition.Value))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(" AND");
                    }
                    builder.AppendFormat(CultureInfo.InvariantCulture, " {0}='{1}'", condition.Key, condition.Value.Replace("\\", "\\\\").Replace("'", "\\'"));
                }
            }
            return builder.ToString();
        }

        public static ManagementObjectSearcher MakeSearcher(SelectQuery query)
        {
            // Every searcher shares the one cached scope, so they all use the same namespace and
            // connection options.
            return new ManagementObjectSearcher(ManagementScope(), query);
        }

        public static ManagementClass MakeManagementClass(string className)
        {
            return new ManagementClass(ManagementScope(), new ManagementPath(className), null);
        }

        /// <summary>
        /// Requires a Count of exactly one. No match and duplicate matches both throw the same
        /// plain Exception, and the callers treat it as failure.
        /// </summary>
        public static ManagementObject SingleOrThrow(ManagementObjectCollection collection)
        {
            ManagementObjectCollection.ManagementObjectEnumerator enumerator = collection.GetEnumerator();
            if ((collection.Count == kSingle) && enumerator.MoveNext())
            {
                return enumerator.Current as ManagementObject;
            }
            throw new Exception("Not a single element collection");
        }

        /// <summary>
        /// Built once from the namespace path and the connection options. No Connect call is made
        /// here, so the connection is opened on the first query that uses the scope.
        /// </summary>
        static private ManagementScope ManagementScope()
        {
            if (m_ManagementScope == null)
            {
                m_ManagementScope = new ManagementScope(NamespacePath(), ConnectionOptions());
            }
            return m_ManagementScope;
        }

        /// <summary>
        /// PacketPrivacy has DCOM sign and encrypt each packet, and Impersonate lets WMI act with
        /// the caller's identity.
        /// </summary>
        static private ConnectionOptions ConnectionOptions()
        {
            if (m_Options == null)
            {
                m_Options = new ConnectionOptions();
                m_Options.Authentication = AuthenticationLevel.PacketPrivacy;
                m_Options.Impersonation = ImpersonationLevel.Impersonate;
            }
            return m_Options;
        }

        static private ManagementPath NamespacePath()
        {
            if (m_NamespacePath == null)
            {
                m_NamespacePath = new ManagementPath();
                m_NamespacePath.NamespacePath = kWmiNamespacePath;
            }
            return m_NamespacePath;
        }
    }

    #region interface



    #region IscsiIdMethod

    /// <summary>
    /// These interfaces are what COM clients see, because the classes use ClassInterfaceType.None.
    /// Adding or reordering members changes the layout that existing COM clients were built
    /// against.
    /// </summary>
    [ComVisible(true)]
    public interface IIscsiIdMethod
    {
        string HostName();
        IdentificationMethod Method();
    }

    /// <summary>
    /// The lowercase count() and Get exist because the generic List members are not visible through
    /// COM.
    /// </summary>
    [ComVisible(true)]
    public interface IIscsiIdMethodCollection
    {
        int count();
        IscsiIdMethod Get(int index);
    }

    #endregion

    #region IscsiSoftwareTarget

    [ComVisible(true)]
    public interface IIscsiSoftwareTarget
    {
        // Disk methods.
        bool AddDiskByDiskWtd(uint diskWtd);
        bool AddDiskByDevicePath(string diskPath);

        // ID Method methods.
        bool AllowAccessFromDNSName(string DnsName);
        bool AllowAccessFromIpAddress(string ipAddress);
        bool AllowAccessFromIpV6Address(string ipV6Address);
        bool AllowAccessFromIqn(string iqn);
        bool AllowAccessFromMacAddress(string macAddress);

        bool CleanupIDMethods();
        IscsiIdMethodCollection GetIDMethods();
        
        // Properties.
        IscsiVirtualDiskCollection Disks();
        string Iqn();
        string Name();

        // Remove target and disks.
        bool Remove(bool remove_disk);

        // Disk methods.
        bool UnmapAllDisks();
        bool UnmapDisk(string diskPath);
        bool UnmapDisk(uint diskWtd);
    }

    [ComVisible(true)]
    public interface IIscsiSoftwareTargetCollection
    {
        int count();
        IscsiSoftwareTarget Get(int index);
    }

    [ComVisible(true)]
    public interface IIscsiSoftwareTargetManager
    {
        IscsiSoftwareTargetCollection GetAllTargets();
        IscsiSoftwareTarget GetTargetByName(string targetName);
        IscsiSoftwareTarget CreateNewSoftwareTarget(string targetName);
    }

    #endregion

    #region IscsiVirtualDisk

    [ComVisible(true)]
    public interface IIscsiVirtualDisk
    {
        string DevicePath();
        bool Remove();
        string SerialNumber();
        uint Wtd();
    }

    [ComVisible(true)]
    public interface IIscsiVirtualDiskCollection
    {
        int count();
        IscsiVirtualDisk Get(int index);
    }

    [ComVisible(true)]
    public interface IIscsiVirtualDiskManager
    {
        IscsiVirtualDisk CreateNewVirtualDisk(string diskPath, uint sizeInMB);
        IscsiVirtualDisk CreateVirtualDisk(string diskPath);
        IscsiVirtualDisk GetDiskByDevicePath(string diskPath);
    }

    [ComVisible(true)]
    public interface IMsIscsiTargetFeature
    {
        bool isInstalled();
    }

    #endregion

    #endregion
    

    /// <summary>
    /// Integer codes that AllowAccess writes to WT_IDMethod.Method and that GetIDMethods reads
    /// back. The codes start at 1 and follow declaration order, so inserting a member would shift
    /// later codes, for example IQN from 4 to 5.
    /// </summary>
    [ComVisible(true)]
    public enum IdentificationMethod
    {
        DNSName = 1,
        IPAddress,
        MACAddress,
        IQN,
        IPv6Address,
    }
}
