// Stand-in for Windows' Service Control Manager (System.ServiceProcess), which Mono doesn't
// implement: an unsigned assembly of the same name whose services are the root\cimv2
// Win32_Service instances of the System.Management stand-in's data file, so WMI and the
// service controller see one machine. Only the members the library calls are here.
using System.Linq;
using System.Management;
using System.Xml.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceController : IDisposable
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public static ServiceController[] GetServices()
        {
            return Machine.Instances(Machine.Load(), null, "Win32_Service")
                .Select(s => new ServiceController((string)s.Attribute("Name"))).ToArray();
        }

        // The service's instance in data, or InvalidOperationException as on Windows.
        private XElement Service(XDocument data)
        {
            XElement found = Machine.Instances(data, null, "Win32_Service")
                .FirstOrDefault(s => string.Equals((string)s.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
            if (found == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            return found;
        }

        public string ServiceName { get { return (string)Service(Machine.Load()).Attribute("Name"); } }

        public string DisplayName { get { return (string)Service(Machine.Load()).Attribute("DisplayName") ?? name; } }

        public ServiceControllerStatus Status { get { return StatusOf(Service(Machine.Load())); } }

        private static ServiceControllerStatus StatusOf(XElement service)
        {
            string state = ((string)service.Attribute("State") ?? "").Replace(" ", "");
            return Enum.TryParse(state, true, out ServiceControllerStatus status) ? status : ServiceControllerStatus.Stopped;
        }

        public ServiceStartMode StartType
        {
            get
            {
                string mode = (string)Service(Machine.Load()).Attribute("StartMode") ?? "";
                if (mode.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return ServiceStartMode.Automatic;
                return Enum.TryParse(mode, true, out ServiceStartMode start) ? start : ServiceStartMode.Manual;
            }
        }

        public void Stop()
        {
            SetState(ServiceControllerStatus.Running, "Stopped");
        }

        public void Start()
        {
            SetState(ServiceControllerStatus.Stopped, "Running");
        }

        // Windows refuses to stop a service that isn't running, or start one that is.
        private void SetState(ServiceControllerStatus from, string to)
        {
            XDocument data = Machine.Load();
            XElement service = Service(data);
            if (StatusOf(service) != from) throw new InvalidOperationException("Cannot " + (to == "Running" ? "start" : "stop") + " service " + name + " on computer '.'.");
            service.SetAttributeValue("State", to);
            Machine.Save(data);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        }

        public void Dispose() { }
    }
}
