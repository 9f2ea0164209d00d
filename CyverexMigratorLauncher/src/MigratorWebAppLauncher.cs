/*
 * Opens the migrator web app in the system's default handler: Main takes a URL from
 * GetLauncherPreferredUrl, which prefers a registry setting and falls back to a fixed localhost
 * address, then starts it through the shell.
 */
using System;
using System.Diagnostics;

namespace Cyverex.Migrator.Launcher
{
    static class MigratorWebAppLauncher
    {
        static string GetLauncherPreferredUrl()
        {
            string retval = null;

            try
            {
                // The as-cast yields null for a missing or non-string value, and any read
                // exception is ignored, so both cases reach the fallback.
                retval = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cyverex\Cyverex Software | Office365Migrator", "LaunchUrl", null) as string;
            }
            catch (Exception) { }

            if (string.IsNullOrEmpty(retval))
            {
                retval = @"http://localhost/DaltatorMigration/";
            }

            return retval;
        }

        static void Main(string[] args)
        {
            // Shell execute with the open verb lets the OS pick the handler for the URL instead of
            // running it as a program.
            var startInfo = new ProcessStartInfo
            { 
                UseShellExecute = true,
                Verb = @"open",
                WindowStyle = ProcessWindowStyle.Normal,
                FileName = GetLauncherPreferredUrl()
            };
            try
            {
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono's shell execute finds xdg-open but then reports the URL as a missing file,
                // so the URL is handed to xdg-open directly.
                Process.Start("xdg-open", startInfo.FileName);
            }
        }
    }
}
