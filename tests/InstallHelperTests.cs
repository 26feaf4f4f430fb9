/*
 * xUnit tests that write per-user registry values and temp files, then check what InstallHelper
 * reports for the install path, the install state and the log output. Each test removes what it
 * created in a finally block, even when an assert fails.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DesktopWebInstaller.Tests
{
  public class InstallHelperTests
  {
    #region Install detection

    [Fact]
    public void InstalledPathComesFromTheFirstKeyFoundAndNeedsTheExe()
    {
      var firstKey = Constants.InstallerUserRegistryBase + Constants.InstallerRegistryKey;
      var secondKey = Constants.InstallerUserRegistryBase + Constants.InstallerRegistryKey32;
      var firstFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
      var secondFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
      // Both keys get different folders, so the first assert shows which key wins.
      Registry.SetValue(firstKey, Constants.InstallerPathRegistryName, firstFolder);
      Registry.SetValue(secondKey, Constants.InstallerPathRegistryName, secondFolder);
      try
      {
        Assert.Equal(firstFolder, InstallHelper.InstalledPath);
        // The folder exists but holds no exe yet, so the application must not count as installed.
        Assert.False(InstallHelper.IsApplicationInstalled);

        // The folder is created first because File.WriteAllText does not create missing
        // directories.
        Directory.CreateDirectory(InstallHelper.InstalledExeFolder);
        File.WriteAllText(InstallHelper.InstalledExePath, string.Empty);
        Assert.True(InstallHelper.IsApplicationInstalled);
      }
      finally
      {
        foreach (var key in new[] { Constants.InstallerRegistryKey, Constants.InstallerRegistryKey32 })
        {
          // OpenSubKey takes a path relative to CurrentUser, so any leading backslash is trimmed.
          using (var subKey = Registry.CurrentUser.OpenSubKey(key.TrimStart('\\'), true))
          {
            subKey.DeleteValue(Constants.InstallerPathRegistryName);
          }
        }
        Directory.Delete(firstFolder, true);
        Directory.Delete(secondFolder, true);
      }
    }

    #endregion

    #region Logging

    [Fact]
    public void LogAppendsALineWithOrWithoutTimestamp()
    {
      InstallHelper.LogFile = Path.GetTempFileName();
      try
      {
        InstallHelper.Log("x");
        InstallHelper.Log("y", false);

        // A timestamped "x" line followed by a bare "y" line; \z rejects any trailing text.
        Assert.Matches(new Regex(@"^\[\d\d:\d\d:\d\d\.\d{3}\] x\r\ny\r\n\z"), File.ReadAllText(InstallHelper.LogFile));
      }
      finally
      {
        File.Delete(InstallHelper.LogFile);
      }
    }

    #endregion
  }
}
