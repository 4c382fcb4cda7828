/*
 * Checks that AppCatalog, run against a per-user Steam registry value and a desktop file of
 * windows, prints one JSON line that lists the Steam folders and each running program once. The
 * test points SteamPath at the temporary folder, starts copied programs there, describes their
 * windows, then compares only the entries under that folder. The finally block deletes the value
 * so it does not outlive the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class AppCatalogTests
{
    [Fact]
    public void PrintsTheSteamFoldersAndEachRunningProgramOnce()
    {
        using (var desktop = new Desktop())
        {
            // Set before AppCatalog starts; the test expects this folder first in the steam list.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Valve\\Steam")) key.SetValue("SteamPath", desktop.Folder);
            try
            {
                // Both processes share the path Alpha.exe, because Copy copies the file only once.
                var hidden = desktop.Copy("Alpha.exe");
                var shown = desktop.Copy("Alpha.exe");
                var beta = desktop.Copy("Beta.exe");
                // Each line is handle, pid, flags, class; only the second Alpha window and no Beta
                // window has the v flag.
                desktop.Windows("1 " + hidden.Id + " - Alpha", "2 " + shown.Id + " v Alpha", "3 " + beta.Id + " - Beta");
                var catalog = desktop.Run("AppCatalog");
                var json = desktop.Next();
                Assert.True(catalog.WaitForExit(10000));
                Assert.Equal(0, catalog.ExitCode);

                var steam = ((IEnumerable)json["steam"]).Cast<string>().ToArray();
                Assert.Equal(desktop.Folder, steam.First());
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"), steam.Last());
                // Other running processes also appear, so only paths under the temporary folder
                // are kept.
                var programs = ((IEnumerable)json["programs"]).Cast<Dictionary<string, object>>()
                    .Where(p => ((string)p["path"]).StartsWith(desktop.Folder))
                    .Select(p => p["path"] + " " + p["name"] + " " + p["visible"]);
                // Sorting removes print order from the check; the two Alpha processes must yield
                // one entry, visible True.
                Assert.Equal(new[] { Path.Combine(desktop.Folder, "Alpha.exe") + " Alpha True", Path.Combine(desktop.Folder, "Beta.exe") + " Beta False" }, programs.OrderBy(p => p));
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam", true)) key.DeleteValue("SteamPath");
            }
        }
    }
}
