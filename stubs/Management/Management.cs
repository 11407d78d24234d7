// Stand-in for System.Management (WMI) off Windows, where the served package throws PlatformNotSupportedException.
// Written from its callers (Garbedor.Infra.Sensor.WMI's sensor and WmiGetQueryResults action): the same namespace and types with only
// the members they call. A query is answered from the JSON file that the environment variable GARBEDOR_WMI_DATA names
// (see Wql.cs and example-data.json), for any machine; connection options and credentials are kept but not checked.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Default = 0,
        PacketPrivacy = 6
    }

    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    /// <summary>The CIM type of a property; the data file names it for each property of a class.</summary>
    public enum CimType
    {
        SInt16 = 2,
        SInt32 = 3,
        Real32 = 4,
        Real64 = 5,
        String = 8,
        Boolean = 11,
        UInt8 = 17,
        UInt16 = 18,
        UInt32 = 19,
        SInt64 = 20,
        UInt64 = 21
    }

    /// <summary>WMI's HRESULT codes for the failures the stand-in gives (and access denied, which callers test for).</summary>
    public enum ManagementStatus
    {
        AccessDenied = unchecked((int)0x80041003),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017)
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementScope
    {
        /// <param name="path">\\machine\namespace</param>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
            Options = options;
        }

        internal string Path { get; }
        internal ConnectionOptions Options { get; }

        /// <summary>The namespace part of the path (root\cimv2 of \\host\root\cimv2).</summary>
        internal string NamespacePath
        {
            get
            {
                string path = Path ?? string.Empty;
                if (path.StartsWith(@"\\"))
                {
                    int end = path.IndexOf('\\', 2);
                    path = end < 0 ? string.Empty : path.Substring(end + 1);
                }
                return path.Trim('\\');
            }
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) : this("WQL", query)
        {
        }

        public ObjectQuery(string language, string query)
        {
            QueryLanguage = language;
            QueryString = query;
        }

        public string QueryLanguage { get; }
        public string QueryString { get; }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        /// <summary>Runs the WQL query over the data file's instances of the scope's namespace.</summary>
        public ManagementObjectCollection Get()
        {
            if (!string.Equals(_query.QueryLanguage, "WQL", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, "Invalid query language " + _query.QueryLanguage);
            }
            return new ManagementObjectCollection(Wql.Run(_scope.NamespacePath, _query.QueryString));
        }
    }

    /// <summary>
    /// Neither disposable nor countable, unlike the System.Management collection, which implements
    /// IDisposable and ICollection.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(List<PropertyData> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties)
        {
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            _properties = properties;
        }

        public IEnumerator GetEnumerator() => _properties.GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, CimType type, object value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; }
        public CimType Type { get; }
        public object Value { get; }
    }
}
