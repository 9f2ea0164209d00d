// Stand-in for the Exchange Online remote shell: the PowerShell, PSObject and PSCredential members
// the migrator calls. Commands run against the in-memory tenant in Tenant.cs.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Security;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private string command;
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private PowerShell()
        {
        }

        public static PowerShell Create() => new PowerShell();

        public Runspace Runspace { get; set; }

        public PowerShell AddCommand(string cmdlet)
        {
            command = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            parameters[parameterName] = value;
            return this;
        }

        /// <summary>
        /// A switch parameter.
        /// </summary>
        public PowerShell AddParameter(string parameterName) => AddParameter(parameterName, true);

        public Collection<PSObject> Invoke()
        {
            if (Runspace?.RunspaceStateInfo.State != RunspaceState.Opened)
                throw new RuntimeException("The runspace is not open.");
            return Tenant.Run(command, parameters, Streams.Error);
        }

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public void Dispose()
        {
        }
    }

    public sealed class PSDataStreams
    {
        /// <summary>
        /// The errors a remote command reports without throwing.
        /// </summary>
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class ErrorRecord
    {
        internal ErrorRecord(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class PSObject
    {
        /// <summary>
        /// Takes property names and values in turn: name, value, name, value...
        /// </summary>
        internal PSObject(params object[] namesAndValues)
        {
            for (int i = 0; i < namesAndValues.Length; i += 2)
                Properties.Items[(string)namesAndValues[i]] = new PSPropertyInfo(namesAndValues[i + 1]);
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();
    }

    public class PSMemberInfoCollection<T>
    {
        internal readonly Dictionary<string, T> Items = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public T this[string name] => Items.TryGetValue(name, out var member) ? member : default(T);
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public SecureString Password { get; }
    }

    /// <summary>
    /// Thrown for a failed connection or a failed remote command, or carried by its error record.
    /// </summary>
    public class RuntimeException : SystemException
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }
}
