// Stand-in for Windows' WMI (System.Management), which Mono doesn't implement: an unsigned
// assembly of the same name that answers the library's WQL queries from a data file that
// describes one Windows PC (WELVOZO_WINDOWS_XML, or windows.xml beside this assembly).
// Only the members the library calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

[assembly: InternalsVisibleTo("System.ServiceProcess")]

namespace System.Management
{
    /// <summary>The data file: namespaces, their classes, and instances whose attributes are property values.</summary>
    internal static class Machine
    {
        internal static string DataFile
        {
            get
            {
                return Environment.GetEnvironmentVariable("WELVOZO_WINDOWS_XML") is string path && path.Length > 0
                    ? path
                    : Path.Combine(Path.GetDirectoryName(typeof(Machine).Assembly.Location), "windows.xml");
            }
        }

        internal static XDocument Load()
        {
            return XDocument.Load(DataFile);
        }

        internal static void Save(XDocument data)
        {
            data.Save(DataFile);
        }

        // "\\.\root\wmi" and "root\wmi" are the same namespace.
        internal static string Namespace(string path)
        {
            path = string.IsNullOrEmpty(path) ? @"root\cimv2" : path;
            return path.StartsWith(@"\\.\") ? path.Substring(4) : path;
        }

        internal static IEnumerable<XElement> Instances(XDocument data, string ns, string className)
        {
            return data.Root.Elements("namespace")
                .Where(n => string.Equals((string)n.Attribute("name"), Namespace(ns), StringComparison.OrdinalIgnoreCase))
                .Elements("class")
                .Where(c => string.Equals((string)c.Attribute("name"), className, StringComparison.OrdinalIgnoreCase))
                .Elements("instance");
        }

        internal static XElement Class(XDocument data, string ns, string className)
        {
            XElement space = data.Root.Elements("namespace")
                .FirstOrDefault(n => string.Equals((string)n.Attribute("name"), Namespace(ns), StringComparison.OrdinalIgnoreCase));
            if (space == null) data.Root.Add(space = new XElement("namespace", new XAttribute("name", Namespace(ns))));
            XElement found = space.Elements("class")
                .FirstOrDefault(c => string.Equals((string)c.Attribute("name"), className, StringComparison.OrdinalIgnoreCase));
            if (found == null) space.Add(found = new XElement("class", new XAttribute("name", className)));
            return found;
        }

        internal static object Value(XElement instance, string property)
        {
            XAttribute a = instance.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, property, StringComparison.OrdinalIgnoreCase));
            if (a == null) return null;
            if (a.Value == "true") return true;
            if (a.Value == "false") return false;
            return a.Value;
        }
    }

    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path)
        {
            Path = path;
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObject
    {
        internal readonly XElement Instance;

        internal ManagementObject(XElement instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// A property the instance lacks gives null here, whereas System.Management throws
        /// ManagementException; every value comes back only as a bool or a string, not in the
        /// property's own CIM type such as uint32.
        /// </summary>
        public object this[string propertyName]
        {
            get { return Machine.Value(Instance, propertyName); }
        }
    }

    /// <summary>A class in a namespace ("\\.\root\default:SystemRestore"), whose methods can be called.</summary>
    public class ManagementClass : ManagementObject
    {
        private readonly string space, name;

        public ManagementClass(string path) : base(null)
        {
            int colon = path.LastIndexOf(':');
            space = Machine.Namespace(path.Substring(0, Math.Max(0, colon)));
            name = path.Substring(colon + 1);
        }

        /// <summary>Calls a static method of the class with its arguments in order; returns its ReturnValue.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // Only SystemRestore.CreateRestorePoint is answered: it appends an instance to the
            // data file and always returns 0, unlike System.Management, which runs the method
            // through WMI and returns its real ReturnValue; any other method throws here.
            if (name.Equals("SystemRestore", StringComparison.OrdinalIgnoreCase) && methodName == "CreateRestorePoint")
            {
                XDocument data = Machine.Load();
                XElement restore = Machine.Class(data, space, name);
                restore.Add(new XElement("instance",
                    new XAttribute("Description", Convert.ToString(args[0])),
                    new XAttribute("RestorePointType", Convert.ToString(args[1])),
                    new XAttribute("EventType", Convert.ToString(args[2])),
                    new XAttribute("SequenceNumber", restore.Elements("instance").Count() + 1),
                    new XAttribute("CreationTime", DateTime.UtcNow.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000")));
                Machine.Save(data);
                return 0u;
            }
            throw new ManagementException("Invalid method " + name + "." + methodName);
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> found)
        {
            objects = found;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        /// <summary>
        /// Does nothing, unlike System.Management, whose collection releases the objects it holds.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Answers SELECT props FROM Class [WHERE Prop = 'value'] in one namespace.</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string scope, query;

        public ManagementObjectSearcher(string queryString) : this(null, queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            query = queryString;
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString) { }

        public ManagementObjectCollection Get()
        {
            // Only SELECT with one FROM class and at most one equality WHERE is understood, and
            // the select list is ignored, so each instance keeps all its properties, unlike full
            // WQL in System.Management.
            Match m = Wql.Match(query);
            if (!m.Success) throw new ManagementException("Invalid query");
            IEnumerable<XElement> found = Machine.Instances(Machine.Load(), scope, m.Groups[1].Value);
            if (m.Groups[2].Success)
                found = found.Where(i => string.Equals(Convert.ToString(Machine.Value(i, m.Groups[2].Value)), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            return new ManagementObjectCollection(found.Select(i => new ManagementObject(i)).ToList());
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>A DMTF time, "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes from UTC), as local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime at = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (dmtfDate.Length >= 21 && int.TryParse(dmtfDate.Substring(15, 6), out int micro)) at = at.AddTicks(micro * 10L);
            if (dmtfDate.Length >= 25 && int.TryParse(dmtfDate.Substring(21), out int offset))
                at = DateTime.SpecifyKind(at.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
            return at;
        }
    }
}
