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
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();

            const string key = @"SOFTWARE\Cyverex\Cyverex Software | Office365Migrator";
            using (var launcherKey = Registry.LocalMachine.CreateSubKey(key))
            {
                launcherKey.SetValue("LaunchUrl", "http://localhost:8123/Migration/");
                launcherKey.Flush();
            }
            try
            {
                var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyverexMigratorLauncher.exe")) { UseShellExecute = false };
                start.EnvironmentVariables["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
                Process.Start(start).WaitForExit();
                for (int i = 0; i < 50 && !File.Exists(opened); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal("http://localhost:8123/Migration/", File.ReadAllText(opened).Trim());
            }
            finally
            {
                Registry.LocalMachine.OpenSubKey(key, true).DeleteValue("LaunchUrl");
                Directory.Delete(bin, true);
            }
        }
    }
}
