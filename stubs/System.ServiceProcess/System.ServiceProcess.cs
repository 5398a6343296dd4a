// Stand-in for System.ServiceProcess (the Service Control Manager): Mono's own throws
// NotImplementedException. It holds only the members InstallHelper calls. A service is the registry
// key Windows keeps it under, HKLM\SYSTEM\CurrentControlSet\Services\NAME, where a Type value of 1
// marks a kernel driver; a registered service runs until Stop, which holds for the rest of the process.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
    }

    public class ServiceController : IDisposable
    {
        private const string kServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private static readonly HashSet<string> s_Stopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kServicesKey + "\\" + ServiceName))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                    }
                }
                return s_Stopped.Contains(ServiceName) ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
            }
        }

        public void Stop()
        {
            s_Stopped.Add(ServiceName);
        }

        public void Refresh() { }

        public void Dispose() { }

        public static ServiceController[] GetDevices()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(kServicesKey))
            {
                if (services == null)
                {
                    return new ServiceController[0];
                }
                return services.GetSubKeyNames().Where(name =>
                {
                    using (RegistryKey service = services.OpenSubKey(name))
                    {
                        return Equals(service?.GetValue("Type"), 1);
                    }
                }).Select(name => new ServiceController(name)).ToArray();
            }
        }
    }
}
