// Stand-in for System.Management (WMI): Mono's own throws NotImplementedException. It holds only the
// members MsIscsiTargetLibrary calls, over an in-memory repository that plays the iSCSI Software
// Target provider (root\wmi: WT_Host, WT_Disk, WT_LunMapping, WT_IDMethod) on a server that lists
// the target feature (Root\CIMV2: Win32_ServerFeature, ID 435). A virtual disk is a file of its size.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum AuthenticationLevel { PacketPrivacy = 6 }

    public enum ImpersonationLevel { Impersonate = 3 }

    public enum PutType { UpdateOrCreate = 3, CreateOnly = 2 }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class PutOptions
    {
        public PutType Type { get; set; } = PutType.UpdateOrCreate;
    }

    public class ManagementPath
    {
        public ManagementPath() { }

        /// <summary>
        /// The whole string is stored as the class name. System.Management's constructor parses a
        /// full path into server, namespace and class parts.
        /// </summary>
        public ManagementPath(string className) { ClassName = className; }

        public string NamespacePath { get; set; }
        public string ClassName { get; }
    }

    public class ManagementScope
    {
        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path;
            Options = options;
        }

        public ManagementPath Path { get; }
        public ConnectionOptions Options { get; }

        public ManagementScope Clone()
        {
            return new ManagementScope(new ManagementPath { NamespacePath = Path.NamespacePath }, Options);
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className) : this(className, string.Empty) { }

        public SelectQuery(string className, string condition)
        {
            ClassName = className;
            Condition = condition;
        }

        public string ClassName { get; }
        public string Condition { get; }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            Scope = scope;
            Query = query;
        }

        public ManagementScope Scope { get; set; }
        public SelectQuery Query { get; }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Repository.Select(Scope.Path.NamespacePath, Query.ClassName, Query.Condition));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> m_Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { m_Objects = objects; }

        public int Count => m_Objects.Count;

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(m_Objects.GetEnumerator());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public class ManagementObjectEnumerator : IEnumerator
        {
            private List<ManagementObject>.Enumerator m_Inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner) { m_Inner = inner; }

            public ManagementBaseObject Current => m_Inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => m_Inner.MoveNext();
            public void Reset() => throw new NotSupportedException();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // In this stub, a property that was never set reads as null and any name can be set.
            // System.Management throws a ManagementException for a name the class does not define.
            get => Properties.TryGetValue(propertyName, out object value) ? value : null;
            set => Properties[propertyName] = value;
        }

        public object GetPropertyValue(string propertyName) => this[propertyName];

        /// <summary>
        /// Does nothing in this stub. System.Management's Dispose releases the underlying WMI
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string Namespace;
        internal string ClassName;

        /// <summary>
        /// Any method name gives an empty property bag here. System.Management returns an object
        /// shaped by the method's declared in-parameters and throws for an unknown method.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Repository.Invoke(this, methodName, inParameters);
            // Always null in this stub. System.Management returns the method's out-parameters,
            // including its ReturnValue.
            return null;
        }

        public void Delete() => Repository.Delete(this);

        /// <summary>
        /// Returns nothing here. System.Management's Put returns the ManagementPath of the stored
        /// object.
        /// </summary>
        public void Put(PutOptions options) => Repository.Put(this, options.Type);
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            Namespace = scope.Path.NamespacePath;
            ClassName = path.ClassName;
        }

        public ManagementObject CreateInstance() => new ManagementObject { Namespace = Namespace, ClassName = ClassName };
    }

    /// <summary>The provider's objects, shared by the whole process as WMI's are by the machine.</summary>
    internal static class Repository
    {
        private const string kTargetNamespace = @"root\wmi";
        private static readonly List<ManagementObject> s_Objects = new List<ManagementObject>
        {
            Make(@"Root\CIMV2", "Win32_ServerFeature", ("ID", 435u), ("Name", "iSCSI Target Server")),
        };

        private static ManagementObject Make(string ns, string className, params (string Name, object Value)[] properties)
        {
            var result = new ManagementObject { Namespace = ns, ClassName = className };
            foreach (var property in properties)
            {
                result[property.Name] = property.Value;
            }
            return result;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static bool Has(ManagementObject o, string className, string property, object value) =>
            Same(o.ClassName, className) && Equals(o[property], value);

        /// <summary>The condition is empty or Key='Value', where a backslash escapes the character after it.</summary>
        internal static List<ManagementObject> Select(string ns, string className, string condition)
        {
            lock (s_Objects)
            {
                IEnumerable<ManagementObject> found = s_Objects.Where(o => Same(o.Namespace, ns) && Same(o.ClassName, className));
                if (!string.IsNullOrWhiteSpace(condition))
                {
                    // Only a single Key='Value' test is understood. A condition without '=' throws
                    // on the Substring, and other WQL such as AND or LIKE is not evaluated as WMI
                    // would evaluate it.
                    int equals = condition.IndexOf('=');
                    string key = condition.Substring(0, equals).Trim();
                    string value = condition.Substring(equals + 1).Trim();
                    if (value.Length < 2 || value[0] != '\'' || value[value.Length - 1] != '\'')
                    {
                        throw new ArgumentException("Invalid query condition: " + condition);
                    }
                    value = Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1");
                    found = found.Where(o => Same(Convert.ToString(o[key], CultureInfo.InvariantCulture), value));
                }
                return found.ToList();
            }
        }

        internal static void Invoke(ManagementObject target, string methodName, ManagementBaseObject inParameters)
        {
            lock (s_Objects)
            {
                if (!Same(target.Namespace, kTargetNamespace))
                {
                    throw new InvalidOperationException("Invalid namespace " + target.Namespace);
                }
                string hostName = target["HostName"] as string;
                switch (target.ClassName + "." + methodName)
                {
                    case "WT_Host.NewHost":
                        hostName = (string)inParameters["HostName"];
                        if (string.IsNullOrEmpty(hostName) || s_Objects.Any(o => Has(o, "WT_Host", "HostName", hostName)))
                        {
                            throw new InvalidOperationException("Cannot create host " + hostName);
                        }
                        string iqn = string.Format("iqn.1991-05.com.microsoft:{0}-{1}-target", Environment.MachineName, hostName).ToLowerInvariant();
                        s_Objects.Add(Make(kTargetNamespace, "WT_Host", ("HostName", hostName), ("TargetIQN", iqn)));
                        break;
                    case "WT_Disk.NewWTDisk":
                        s_Objects.Add(NewDisk((string)inParameters["DevicePath"], (uint)inParameters["SizeInMB"]));
                        break;
                    case "WT_Host.AddWTDisk":
                        uint wtd = (uint)(int)inParameters["WTD"];
                        if (!s_Objects.Any(o => Has(o, "WT_Disk", "WTD", wtd)) || Mapping(hostName, wtd) != null)
                        {
                            throw new InvalidOperationException("Cannot map disk " + wtd + " to " + hostName);
                        }
                        s_Objects.Add(Make(kTargetNamespace, "WT_LunMapping", ("HostName", hostName), ("WTD", wtd)));
                        break;
                    case "WT_Host.RemoveWTDisk":
                        ManagementObject mapping = Mapping(hostName, (uint)(int)inParameters["WTD"]);
                        if (mapping == null)
                        {
                            throw new InvalidOperationException("The disk is not mapped to " + hostName);
                        }
                        s_Objects.Remove(mapping);
                        break;
                    case "WT_Host.RemoveAllWTDisks":
                        s_Objects.RemoveAll(o => Has(o, "WT_LunMapping", "HostName", hostName));
                        break;
                    default:
                        throw new InvalidOperationException("Invalid method " + target.ClassName + "." + methodName);
                }
            }
        }

        private static ManagementObject Mapping(string hostName, uint wtd) =>
            s_Objects.FirstOrDefault(o => Has(o, "WT_LunMapping", "HostName", hostName) && Equals(o["WTD"], wtd));

        /// <summary>
        /// A size makes a new file of that many MB; a size of 0 takes the size of the file that is
        /// there. The disk gets the lowest free WTD and a new serial number.
        /// </summary>
        private static ManagementObject NewDisk(string devicePath, uint sizeInMB)
        {
            const long kMB = 1024 * 1024;
            if (string.IsNullOrEmpty(devicePath) || s_Objects.Any(o => Has(o, "WT_Disk", "DevicePath", devicePath)))
            {
                throw new InvalidOperationException("Cannot create disk " + devicePath);
            }
            if (sizeInMB == 0)
            {
                sizeInMB = (uint)(new FileInfo(devicePath).Length / kMB);
            }
            else
            {
                using (FileStream file = new FileStream(devicePath, FileMode.CreateNew))
                {
                    file.SetLength(sizeInMB * kMB);
                }
            }
            uint wtd = 0;
            while (s_Objects.Any(o => Has(o, "WT_Disk", "WTD", wtd)))
            {
                wtd++;
            }
            return Make(kTargetNamespace, "WT_Disk", ("WTD", wtd), ("DevicePath", devicePath), ("Size", sizeInMB),
                ("SerialNumber", Guid.NewGuid().ToString("N").ToUpperInvariant()));
        }

        /// <summary>A deleted host or disk takes its LUN mappings with it; the disk's file stays.</summary>
        internal static void Delete(ManagementObject target)
        {
            lock (s_Objects)
            {
                if (!s_Objects.Remove(target))
                {
                    throw new InvalidOperationException("Not found");
                }
                s_Objects.RemoveAll(o => Same(o.ClassName, "WT_LunMapping") &&
                    (Same(target.ClassName, "WT_Host") && Equals(o["HostName"], target["HostName"]) ||
                     Same(target.ClassName, "WT_Disk") && Equals(o["WTD"], target["WTD"])));
            }
        }

        /// <summary>A CreateOnly put fails when an object of the class has the same values.</summary>
        internal static void Put(ManagementObject target, PutType type)
        {
            lock (s_Objects)
            {
                if (s_Objects.Contains(target))
                {
                    return;
                }
                if (type == PutType.CreateOnly && s_Objects.Any(o => Same(o.ClassName, target.ClassName) &&
                    target.Properties.All(p => Equals(o[p.Key], p.Value))))
                {
                    throw new InvalidOperationException("Already exists");
                }
                s_Objects.Add(target);
            }
        }
    }
}
