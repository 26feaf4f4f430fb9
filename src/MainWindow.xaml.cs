/*
 * Downloads the installer package as soon as the window is built and then starts it. The
 * constructor calls DownloadUpdate, which picks the older package on Windows 7 or 8, saves it
 * under a per-window GUID name in a temp subfolder, and feeds percent progress to the bar through
 * DownloadFileWithProgress. On success it starts the downloaded .msi; on any failure it offers to
 * open the download address in a browser. Either way the application then shuts down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DesktopWebInstaller
{
  public partial class DownloadInstaller : Window
  {
    #region Static Properties

    public static string ApplicationName => Constants.ApplicationName;
    #endregion
    #region Properties
    /// <summary>
    /// Generated once per window, so each run writes a new file such as &lt;guid&gt;.msi instead of
    /// reusing an earlier download.
    /// </summary>
    public string MsiInstallerTempName = string.Format("{0}.msi", Guid.NewGuid());
    public string AppTempFolder => Path.Combine(Path.GetTempPath(), "miretia");

    public string AppTempMsiPath => Path.Combine(AppTempFolder, MsiInstallerTempName);

    public double DownloadProgress { get; set; }

    #endregion

    #region C'tor

    public DownloadInstaller()
    {
      InitializeComponent();
      DataContext = this;
      this.Title = ApplicationName;
      DownloadUpdate();
    }

    #endregion

    #region Installer Stuff

    private async void DownloadUpdate()
    {
      var win7or8 = InstallHelper.IsWindows7or8;
      var installerUrl = win7or8 ? Constants.FullInstallPathWin78 : Constants.FullInstallPath;

      // A creation failure is ignored; the download into that folder would then fail and take the
      // error path below.
      try // just assume temp dir exists
      {
        if (!Directory.Exists(AppTempFolder))
        {
          Directory.CreateDirectory(AppTempFolder);
        }
      }
      catch
      {
        // Ignore errors
      }

      try
      {
        if (win7or8)
        {
          Log("WARNING: Windows 7 or 8 detected. Downloading last supported version of " + ApplicationName);
        }
        Log("Starting download of latest version of " + ApplicationName + ": " + installerUrl);
        // A false result is turned into an exception so both kinds of failure share one logging
        // and browser-fallback path.
        var success = await DownloadFileWithProgress(installerUrl, AppTempMsiPath);
        Log(string.Format("Completed {0} download, success: {1}", ApplicationName, success));

        if (success)
        {
          Log("Starting Installer for " + ApplicationName + ": " + AppTempMsiPath);
          // The installer is not waited for; this application shuts down right after starting it.
          Process.Start(AppTempMsiPath);
        }
        else
        {
          throw new Exception("Download failed for " + installerUrl);
        }
      }
      catch (Exception ex)
      {
        Log(string.Format("Error downloading latest version of application: {0}", ex));

        var result = MessageBox.Show("Error downloading " + ApplicationName + ", would you like to try downloading the installer in a Web Browser instead?", "Error", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
          Process.Start(installerUrl);
        }
      }

      // Reached after success, failure or the browser offer, so the window never stays open once
      // DownloadUpdate finishes.
      Application.Current.Shutdown();
    }

    /// <summary>
    /// Success is set only by the completion handler, from whether a file exists at localPath; any
    /// exception from the download, such as a network or write error, leaves it false.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> DownloadFileWithProgress(string url, string localPath)
    {
      var success = false;
      try
      {
        using (WebClient client = new WebClient())
        {
          client.DownloadProgressChanged += (sender, e) =>
          {
            UpdateDownloadProgress(e.ProgressPercentage);
          };
          client.DownloadFileCompleted += (sender, e) =>
          {
            success = File.Exists(localPath);
          };

          await client.DownloadFileTaskAsync(new Uri(url), localPath);
        }
      }
      catch (Exception)
      {
        success = false;
      }
      return success;
    }

    private BitmapFrame GetIcon(string iconName)
    {
      try
      {
        // Takes the module file name before its first dot, e.g. DesktopWebInstaller.exe gives
        // DesktopWebInstaller, to build the pack URI of an embedded resource; any failure returns
        // null.
        var assemblyName = Assembly.GetExecutingAssembly().ManifestModule.Name.Split('.')[0];
        return BitmapFrame.Create(Application.GetResourceStream(new Uri("pack://application:,,,/" + assemblyName + ";component/" + iconName)).Stream);
      }
      catch
      {
        return null;
      }
    }

    #endregion

    #region Progress/Status text

    /// <summary>
    /// Receives WebClient's 0 to 100 percentage, and Dispatcher.Invoke moves the update onto the UI
    /// thread; the first call switches the bar from indeterminate and sets the status text once.
    /// </summary>
    private void UpdateDownloadProgress(double value)
    {
      DownloadProgress = value;

      this.Dispatcher.Invoke(() =>
      {
        if (Progress.IsIndeterminate)
        {
          UpdateStatusText("Downloading latest version...");
          Progress.IsIndeterminate = false;
        }

        Progress.Value = DownloadProgress;

      });
    }

    private void UpdateStatusText(string status)
    {
      this.Dispatcher.Invoke(() =>
      {
        StatusLabel.Text = status;
      });
    }

    #endregion

    #region Logging

    /// <summary>
    /// Forwards to InstallHelper.Log so both classes write the same file.
    /// </summary>
    public static void Log(string text, bool addTimestamp = true)
    {
      InstallHelper.Log(text, addTimestamp);
    }

    #endregion
  }
}
