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
            var dir = AppDomain.CurrentDomain.BaseDirectory;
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
    /// Runs the directory stand-in (stubs/ldap) on its sample directory for one test class.
    /// </summary>
    public sealed class LdapStandIn : IDisposable
    {
        private readonly Process process;

        public LdapStandIn()
        {
            Port = TestHosts.FreePort();
            var folder = Path.Combine(TestHosts.RepoRoot, "stubs", "ldap");
            process = Process.Start(new ProcessStartInfo("node", $"server.js sample.json {Port}")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
            });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The directory stand-in did not start");
        }

        public int Port { get; }

        public string Domain => "127.0.0.1:" + Port;

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
