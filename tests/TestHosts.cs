using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The engines share the Config folder's files and the stand-in tenant, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyverex.Migrator.Tests
{
    public static class TestHosts
    {
        public static readonly string RepoRoot = FindRepoRoot();

        static string FindRepoRoot()
        {
            var dir = Path.GetDirectoryName(typeof(TestHosts).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "CyverexMigrator.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The directory stand-in (stubs/ldap) on its sample directory, one for the whole run. It
    /// outlives the tests: Mono's directory connections can deadlock in their finalizers once the
    /// server is gone, so it stops only after the test process has ended.
    /// </summary>
    public sealed class LdapStandIn
    {
        private static readonly Lazy<int> port = new Lazy<int>(Start);

        public int Port => port.Value;

        public string Domain => "127.0.0.1:" + Port;

        private static int Start()
        {
            int port = TestHosts.FreePort();
            Process.Start(new ProcessStartInfo("sh", $"-c \"node server.js sample.json {port} & while kill -0 $PPID 2>/dev/null; do sleep 1; done; kill $! 2>/dev/null\"")
            {
                WorkingDirectory = Path.Combine(TestHosts.RepoRoot, "stubs", "ldap"),
                UseShellExecute = false,
            });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return port;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The directory stand-in did not start");
        }
    }
}
