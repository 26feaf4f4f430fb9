/*
 * Finds an installed copy of the application by reading a path from up to four registry locations,
 * then checks that its executable exists. It can start that copy, start a ClickOnce uninstaller
 * beside it, and shut the current application down. The path found is cached in a static field
 * after the first lookup. Log appends timestamped lines to a text file in the temp folder, and the
 * OS checks read the native version so the download window can pick the installer for Windows 7 or
 * 8.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace DesktopWebInstaller
{
  public class InstallHelper
  {
    #region Static Properties

    public static string ApplicationName => Constants.ApplicationName;

    public static bool IsWindows7or8 => IsWindows7 || IsWindows8;

    /// <summary>
    /// The path is tested for null or empty first because Path.Combine in InstalledExePath throws
    /// on null; a registry path whose executable is missing still counts as not installed.
    /// </summary>
    public static bool IsApplicationInstalled
    {
      get
      {
        return !string.IsNullOrEmpty(InstalledPath) && File.Exists(InstalledExePath);
      }
    }

    /// <summary>
    /// Expects the executable in a Desktop subfolder of the registry path, e.g. C:\App gives
    /// C:\App\Desktop\cricket.exe.
    /// </summary>
    public static string InstalledExeFolder => Path.Combine(InstalledPath, "Desktop");

    public static string InstalledExePath => Path.Combine(InstalledExeFolder, "cricket.exe");

    private static string _installedPath = null;

    /// <summary>
    /// Lookup order sets priority: current user before local machine, and within each the
    /// WOW6432Node key before the plain one; the first non-empty value wins because later calls
    /// pass it straight through.
    /// </summary>
    public static string InstalledPath
    {
      get
      {
        // Only null starts a search; Registry.GetValue returns null for a missing key, so that
        // result is searched again next time, while an empty string from a missing value name
        // stays cached.
        if (_installedPath == null)
        {
          _installedPath = GetRegistryValueIfNotSetSafe(_installedPath, Constants.InstallerUserRegistryBase + Constants.InstallerRegistryKey, Constants.InstallerPathRegistryName);
          _installedPath = GetRegistryValueIfNotSetSafe(_installedPath, Constants.InstallerUserRegistryBase + Constants.InstallerRegistryKey32, Constants.InstallerPathRegistryName);
          _installedPath = GetRegistryValueIfNotSetSafe(_installedPath, Constants.InstallerMachineRegistryBase + Constants.InstallerRegistryKey, Constants.InstallerPathRegistryName);
          _installedPath = GetRegistryValueIfNotSetSafe(_installedPath, Constants.InstallerMachineRegistryBase + Constants.InstallerRegistryKey32, Constants.InstallerPathRegistryName);
        }
        return _installedPath;
      }
    }

    #endregion

    #region Static Helpers

    /// <summary>
    /// Returns currentValue unchanged when it already holds text; otherwise reads the value,
    /// turning any failure, including a non-string value failing the cast, into an empty string.
    /// </summary>
    private static string GetRegistryValueIfNotSetSafe(string currentValue, string registryKey, string registryName)
    {
      if (!string.IsNullOrEmpty(currentValue))
      {
        return currentValue;
      }
      var value = string.Empty;
      try
      {
        value = (string)Registry.GetValue(registryKey, registryName, string.Empty);
      }
      catch
      {
        value = string.Empty;
      }
      return value;
    }

    #endregion

    #region Static Methods

    /// <summary>
    /// Returns false with no side effects when nothing is installed, and shows a warning and
    /// returns false if starting fails; true means the executable started and Shutdown was
    /// requested.
    /// </summary>
    public static bool TryToLaunchInstalledApp(bool uninstallClickonce = false)
    {
      if (IsApplicationInstalled)
      {
        try
        {
          var info = new ProcessStartInfo
          {
            FileName = "cricket.exe",
            WorkingDirectory = InstalledExeFolder,
          };
          // Disposing the Process object only releases its handle; the started executable keeps
          // running.
          using (var proc = new Process
          {
            StartInfo = info,
          })
          {
            proc.Start();
          }

          // Runs only after a successful start, since a failed start jumps to the catch, so a
          // failed launch never starts the uninstaller.
          if (uninstallClickonce)
          {
            TryUninstallClickOnceApp();
          }

          Log("Detected installed version of " + InstallHelper.ApplicationName + ", bootstrapping and shutting down");

          Application.Current.Shutdown();

          return true;
        }
        catch (Exception ex)
        {
          Log(string.Format("Error launching installed application: {0}", ex));

          MessageBox.Show("Error starting installed version of " + InstallHelper.ApplicationName, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
          return false;
        }
      }
      return false;
    }

    /// <summary>
    /// True only means the uninstaller process started; it is not waited for, so its outcome is not
    /// known here.
    /// </summary>
    public static bool TryUninstallClickOnceApp()
    {
      if (IsApplicationInstalled)
      {
        try
        {
          // The name is quoted because it contains spaces and must reach the uninstaller as one
          // argument.
          var cmdArgs = "\"" + InstallHelper.ApplicationName + "\"";

          Log("Running command: " + "ClickOnceUninstaller.exe " + cmdArgs);

          // Uses InstalledPath itself, not the Desktop subfolder, as working directory, and hides
          // the window.
          var info = new ProcessStartInfo
          {
            FileName = "ClickOnceUninstaller.exe",
            Arguments = cmdArgs,
            WorkingDirectory = InstalledPath,
            WindowStyle = ProcessWindowStyle.Hidden,
          };
          using (var proc = new Process
          {
            StartInfo = info,
          })
          {
            proc.Start();
          }

          return true;
        }
        catch (Exception ex)
        {
          Log(string.Format("Error uninstalling ClickOnce application: {0}", ex));

          return false;
        }
      }
      return false;
    }
    #endregion

    #region Logging

    /// <summary>
    /// Public and writable; setting it to null or empty turns logging off, because Log checks it
    /// before writing.
    /// </summary>
    public static string LogFile = Path.Combine(Path.GetTempPath(), "miretia-webinstaller.txt");


    /// <summary>
    /// Uses a 12-hour clock with milliseconds, e.g. 15:04:05.123 becomes [03:04:05.123] text, and
    /// appends one CRLF-terminated line; write errors are swallowed so logging cannot stop the
    /// caller.
    /// </summary>
    public static void Log(string text, bool addTimestamp = true)
    {
      var now = DateTime.Now;
      var logEntry = addTimestamp ? "[" + now.ToString("hh:mm:ss.fff") + "] " + text : text;
      if (!string.IsNullOrEmpty(LogFile))
      {
        try
        {
          File.AppendAllText(LogFile, logEntry + "\r\n");
        }
        catch
        {
          // Ignore errors
        }
      }
    }

    #endregion
    #region OS Detection Stuff for Win 7/8

    [DllImport("ntdll.dll", SetLastError = true)]
    internal static extern uint RtlGetVersion(out OsVersionInfo versionInformation);

    /// <summary>
    /// Field order and types mirror the native structure the call fills, so reordering or removing
    /// fields would misplace MajorVersion and MinorVersion; CSDVersion is a fixed 128-character
    /// inline buffer.
    /// </summary>
    internal struct OsVersionInfo
    {
      private readonly uint OsVersionInfoSize;
      internal readonly uint MajorVersion;
      internal readonly uint MinorVersion;
      private readonly uint BuildNumber;
      private readonly uint PlatformId;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      private readonly string CSDVersion;
    }

    /// <summary>
    /// Version 6.1 is Windows 7; any failure of the native call yields false instead of an
    /// exception.
    /// </summary>
    private static bool IsWindows7
    {
      get
      {
        var result = false;
        try
        {
          OsVersionInfo osVersionInfo;
          RtlGetVersion(out osVersionInfo);
          result = osVersionInfo.MajorVersion == 6 && osVersionInfo.MinorVersion == 1;
        }
        catch { }
        return result;
      }
    }

    /// <summary>
    /// Version 6.2 is Windows 8; 8.1 reports 6.3, which IsWindows81 checks and IsWindows7or8 does
    /// not include.
    /// </summary>
    private static bool IsWindows8
    {
      get
      {
        var result = false;
        try
        {
          OsVersionInfo osVersionInfo;
          RtlGetVersion(out osVersionInfo);
          result = osVersionInfo.MajorVersion == 6 && osVersionInfo.MinorVersion == 2;
        }
        catch { }
        return result;
      }
    }

    private static bool IsWindows81
    {
      get
      {
        var result = false;
        try
        {
          OsVersionInfo osVersionInfo;
          RtlGetVersion(out osVersionInfo);
          result = osVersionInfo.MajorVersion == 6 && osVersionInfo.MinorVersion == 3;
        }
        catch { }
        return result;
      }
    }

    #endregion
  }
}
