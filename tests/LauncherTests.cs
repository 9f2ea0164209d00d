/*
 * Checks that the launcher reads the LaunchUrl value under the local-machine registry key and
 * opens it with xdg-open. A fake xdg-open script in a fresh temp folder is put first on PATH and
 * records the URL it receives. The launcher runs under Mono through sh while the test polls for
 * the script's output file. The finally block removes the registry value and the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Cyverex.Migrator.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void OpensTheRegisteredUrlInTheDesktopBrowser()
        {
            // A browser command on PATH that records the URL it is given.
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var opened = Path.Combine(bin, "opened");
            // The script writes to a .new file and then renames it, so the poll never reads a
            // half-written file.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}.new' && mv '{opened}.new' '{opened}'\n");

            const string key = @"SOFTWARE\Cyverex\Cyverex Software | Office365Migrator";
            using (var launcherKey = Registry.LocalMachine.CreateSubKey(key))
            {
                launcherKey.SetValue("LaunchUrl", "http://localhost:8123/Migration/");
                launcherKey.Flush();
            }
            try
            {
                // Mono may miss the exit of a child process, so the test waits for the URL instead.
                var launcher = Path.Combine(Path.GetDirectoryName(typeof(LauncherTests).Assembly.Location), "CyverexMigratorLauncher.exe");
                // The script is created without execute permission, so the shell first makes it
                // executable, then exec replaces itself with Mono.
                var start = new ProcessStartInfo("sh", $"-c \"chmod +x xdg-open && exec mono '{launcher}'\"") { UseShellExecute = false, WorkingDirectory = bin };
                start.EnvironmentVariables["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
                Process.Start(start);
                // Waits at most about ten seconds: 100 tries, 100 ms apart.
                for (int i = 0; i < 100 && !File.Exists(opened); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal("http://localhost:8123/Migration/", File.ReadAllText(opened).Trim());
            }
            finally
            {
                using (var launcherKey = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    launcherKey.DeleteValue("LaunchUrl");
                }
                Directory.Delete(bin, true);
            }
        }
    }
}
