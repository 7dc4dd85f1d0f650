/*
 * Entry point and tray shell. Main either runs update-apply mode, or starts the helper, using a
 * named mutex to keep one instance per logon session and a named auto-reset event so a second
 * launch can tell the first to show its window. The running instance starts the local HTTP server
 * and a TrayApplicationContext that owns the helper form, the tray icon and a daily update check,
 * with both sharing one MediaSessionService. StartupManager toggles a per-user Run registry value,
 * and AvailableUpdate carries the version, download URL and hash from UpdateService.
 */
using System;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;

namespace LyricBounce.Local
{
  internal static class Program
  {
    [STAThread]
    private static void Main(string[] args)
    {
      // Update mode never starts the UI. A wrong argument count or a non-integer pid makes it
      // return silently.
      if (args.Length != 0 && args[0] == "--apply-update")
      {
        if (args.Length == 4 && int.TryParse(args[1], out int pid))
          UpdateService.ApplyUpdate(pid, args[2], args[3]);
        return;
      }
      // The Local\ prefix scopes both names to the current logon session; a second instance opens
      // this same event and signals it.
      using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\LyricBounce.Local.Show");
      // The mutex is never acquired; its existence alone marks a running instance, and it lives
      // until Main returns.
      using var singleInstance = new Mutex(false, @"Local\LyricBounce.Local.SingleInstance", out bool createdNew);
      if (!createdNew)
      {
        showSignal.Set();
        return;
      }

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      var mediaSession = new MediaSessionService();
      using var playbackServer = new LocalPlaybackServer(mediaSession);
      playbackServer.Start();

      using var tray = new TrayApplicationContext(mediaSession);
      // The callback runs on a thread-pool thread, and ShowForm marshals onto the UI thread. The
      // event is auto-reset and the wait is not one-shot, so each Set shows the form once. The
      // catch covers BeginInvoke failing when the form has no window handle.
      RegisteredWaitHandle waitHandle = ThreadPool.RegisterWaitForSingleObject(showSignal, (_, __) =>
      {
        try { tray.ShowForm(); }
        catch (InvalidOperationException) { }
      }, null, Timeout.Infinite, false);
      // Blocks until ExitThreadCore ends the message loop.
      Application.Run(tray);
      // Unregistered only after the loop ends, so no signal can reach a disposed tray.
      waitHandle.Unregister(null);
    }
  }

  internal sealed class TrayApplicationContext : ApplicationContext
  {
    private readonly HelperForm form;
    private readonly NotifyIcon trayIcon;
    private readonly ToolStripMenuItem startupItem;
    private readonly System.Windows.Forms.Timer updateTimer;
    /// <summary>
    /// Blocks overlapping checks from the timer, Shown, the button and the menu; all of these run
    /// on the UI thread.
    /// </summary>
    private bool checkingUpdates;

    public TrayApplicationContext(MediaSessionService media)
    {
      form = new HelperForm(media);
      form.UpdateCheckRequested = () => CheckForUpdates(true);
      startupItem = new ToolStripMenuItem("Start at login", null, (_, __) => ToggleStartup());
      startupItem.Checked = StartupManager.IsEnabled();
      var menu = new ContextMenuStrip();
      // Rereads the registry each time the menu opens, so the item also reflects changes made with
      // the form's checkbox.
      menu.Opening += (_, __) => startupItem.Checked = StartupManager.IsEnabled();
      menu.Items.Add("Open helper", null, (_, __) => ShowForm());
      menu.Items.Add("Open LyricBounce", null, (_, __) => OpenLyricBounce());
      menu.Items.Add("Check for updates", null, (_, __) => CheckForUpdates(true));
      menu.Items.Add(startupItem);
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("Quit", null, (_, __) => ExitThreadCore());
      trayIcon = new NotifyIcon
      {
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath),
        Text = "LyricBounce · Spotify playback for OBS",
        Visible = true,
        ContextMenuStrip = menu
      };
      trayIcon.DoubleClick += (_, __) => ShowForm();
      // One day, 86,400,000 ms, which fits in an int.
      updateTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromDays(1).TotalMilliseconds };
      // The task is discarded; CheckForUpdates catches its own exceptions.
      updateTimer.Tick += (_, __) => _ = CheckForUpdates(false);
      updateTimer.Start();
      form.Shown += (_, __) => _ = CheckForUpdates(false);
      form.Show();
    }

    public void ShowForm()
    {
      if (form.IsDisposed) return;
      // Calls from the thread-pool wait re-enter through BeginInvoke on the UI thread.
      if (form.InvokeRequired)
      {
        form.BeginInvoke(new Action(ShowForm));
        return;
      }
      form.Show();
      // Restores a minimized window, which OnResize had hidden.
      form.WindowState = FormWindowState.Normal;
      form.Activate();
    }

    private void ToggleStartup()
    {
      // Writes the opposite of the current check, then flips the check to match.
      StartupManager.SetEnabled(!startupItem.Checked);
      startupItem.Checked = !startupItem.Checked;
    }

    private async System.Threading.Tasks.Task CheckForUpdates(bool manual)
    {
      // A duplicate request returns silently, even a manual one.
      if (checkingUpdates) return;
      checkingUpdates = true;
      try
      {
        AvailableUpdate update = await UpdateService.CheckAsync();
        if (update == null)
        {
          // Automatic checks say nothing when up to date or on error; only manual checks show a
          // message.
          if (manual)
            MessageBox.Show("You're up to date · LyricBounce " + UpdateService.CurrentVersion.ToString(3),
              "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
        DialogResult result = MessageBox.Show(
          "LyricBounce " + update.Version.ToString(3) + " is available. You're using " +
          UpdateService.CurrentVersion.ToString(3) +
          ".\n\nDownload and install now? LyricBounce will close, update, and reopen automatically.",
          "LyricBounce update available",
          MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (result != DialogResult.Yes) return;
        try
        {
          await UpdateService.InstallAsync(update);
          // Quits once InstallAsync returns, as the prompt says the app will close.
          ExitThreadCore();
        }
        catch (Exception ex)
        {
          MessageBox.Show(
            "Could not install the update. Your current version has not been changed.\n\n" +
            ex.Message,
            "LyricBounce update failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
      catch (Exception ex)
      {
        if (manual)
          MessageBox.Show("Could not check for updates. Check your connection and try again.\n\n" + ex.Message,
            "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      finally { checkingUpdates = false; }
    }

    private static void OpenLyricBounce()
    {
      System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://lyricbounce.example")
      {
        UseShellExecute = true
      });
    }

    protected override void ExitThreadCore()
    {
      // Order: stop the timer, close the form through Exit so OnFormClosing allows it, and hide
      // the icon before disposing it so it does not stay in the tray; base then ends
      // Application.Run.
      updateTimer.Stop();
      updateTimer.Dispose();
      form.Exit();
      trayIcon.Visible = false;
      trayIcon.Dispose();
      base.ExitThreadCore();
    }
  }

  internal static class StartupManager
  {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled()
    {
      using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false);
      // A missing key gives null and reads as disabled.
      string value = key?.GetValue("LyricBounce") as string;
      // Counts as enabled only if the value contains this executable's path, ignoring case; an
      // entry for another copy reads as off.
      return value != null && value.IndexOf(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static void SetEnabled(bool enabled)
    {
      using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey, true);
      if (enabled)
        key.SetValue("LyricBounce", "\"" + Application.ExecutablePath + "\"");
      else
        key.DeleteValue("LyricBounce", false);
    }
  }

  internal sealed class AvailableUpdate
  {
    public AvailableUpdate(Version version, string downloadUrl, string sha256)
    {
      Version = version;
      DownloadUrl = downloadUrl;
      Sha256 = sha256;
    }

    public Version Version { get; }
    public string DownloadUrl { get; }
    public string Sha256 { get; }
  }
}
