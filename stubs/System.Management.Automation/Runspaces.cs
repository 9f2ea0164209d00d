// Stand-in for the Exchange Online remote shell: a runspace that opens for any user name with a
// non-empty password, as the remote shell does for valid credentials.
namespace System.Management.Automation.Runspaces
{
    public enum RunspaceState
    {
        BeforeOpen,
        Opened,
        Closed,
    }

    public enum AuthenticationMechanism
    {
        Default,
        Basic,
    }

    public sealed class RunspaceStateInfo
    {
        internal RunspaceStateInfo(RunspaceState state)
        {
            State = state;
        }

        public RunspaceState State { get; }
    }

    public sealed class WSManConnectionInfo
    {
        /// <summary>
        /// The connectionUri and shellUri are dropped, so Open never contacts a server; the real
        /// runspace connects to that endpoint and the server checks the credential.
        /// </summary>
        public WSManConnectionInfo(Uri connectionUri, string shellUri, PSCredential credential)
        {
            Credential = credential;
        }

        public PSCredential Credential { get; }

        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo) => new Runspace(connectionInfo);
    }

    public sealed class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo connectionInfo;

        internal Runspace(WSManConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        public RunspaceStateInfo RunspaceStateInfo { get; private set; } = new RunspaceStateInfo(RunspaceState.BeforeOpen);

        public void Open()
        {
            var credential = connectionInfo.Credential;
            if (string.IsNullOrEmpty(credential.UserName) || credential.Password == null || credential.Password.Length == 0)
                throw new RuntimeException("Connecting to remote server failed: Access is denied.");
            RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.Opened);
        }

        public void Close() => RunspaceStateInfo = new RunspaceStateInfo(RunspaceState.Closed);

        public void Dispose() => Close();
    }
}
