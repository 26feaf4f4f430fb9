/*
 * Hands off to an already installed copy at startup when the first argument is the launch-existing
 * switch, compared case-insensitively.
 */
using System.Windows;

namespace DesktopWebInstaller
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      if (e.Args.Length > 0 && e.Args[0].ToLower() == Constants.LaunchExistingSwitch)
      {
        InstallHelper.TryToLaunchInstalledApp(false);
      }
    }
  }
}
