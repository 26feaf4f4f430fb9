/*
 * Holds the fixed strings the installer shares: the command-line switch, the registry hive names
 * and subkey paths searched for the install location, the value name read there, and the two
 * installer download addresses.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace DesktopWebInstaller
{
  class Constants
  {
    public const string LaunchExistingSwitch = "/launchexisting";
    public const string InstallerMachineRegistryBase = @"HKEY_LOCAL_MACHINE";
    public const string InstallerUserRegistryBase = @"HKEY_CURRENT_USER";
    public const string InstallerBaseRegistryKey = @"\SOFTWARE\WOW6432Node\NV Play\";
    public const string InstallerBaseRegistryKey32 = @"\SOFTWARE\NV Play\";
    public const string InstallerPathRegistryName = "Path";
    public const string InstallerRegistryKeyName = "Play-Cricket Scorer Pro";
    public const string FullInstallPath = "https://setup.vendor.example/installer/client/play-cricket-scorer-pro.msi";
    public const string FullInstallPathWin78 = "https://setup.vendor.example/installer/client/play-cricket-scorer-pro-6.1.1.0.msi";
    /// <summary>
    /// Concatenated after a hive name in InstallHelper.InstalledPath, giving a full registry path
    /// such as HKEY_CURRENT_USER followed by the base subkey and the product key name.
    /// </summary>
    public const string InstallerRegistryKey = InstallerBaseRegistryKey + InstallerRegistryKeyName;
    public const string InstallerRegistryKey32 = InstallerBaseRegistryKey32 + InstallerRegistryKeyName;
    public const string ApplicationName = "Play-Cricket Scorer Pro";
  }
}
