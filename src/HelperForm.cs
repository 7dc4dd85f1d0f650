/*
 * Builds the helper window: a fixed-size dark dialog that shows the current track from
 * MediaSessionService, polls it once a second, and passes update-check clicks to a delegate its
 * owner sets. Closing from the title bar or minimizing only hides the window. Only Exit, or a
 * close the user did not start, really closes it, and that also stops the poll timer. The
 * refreshing flag keeps polls from overlapping, because the timer and the Shown handler can both
 * start one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LyricBounce.Local
{
  internal sealed class HelperForm : Form
  {
    /// <summary>
    /// Queried on every poll; Program passes this same instance to the local HTTP server.
    /// </summary>
    private readonly MediaSessionService media;
    private readonly Label songLabel;
    private readonly System.Windows.Forms.Timer refreshTimer;
    private readonly Button updateCheckButton;
    /// <summary>
    /// True while a RefreshPlayback call is awaiting, so later ticks return at once. The WinForms
    /// timer ticks on the UI thread and the await resumes there, so the check and set need no lock.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set only by Exit; OnFormClosing reads it to let a user-style close go through.
    /// </summary>
    private bool allowExit;

    public HelperForm(MediaSessionService media)
    {
      this.media = media;
      Text = "LyricBounce Helper";
      ClientSize = new Size(420, 360);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.FromArgb(18, 18, 18);
      ForeColor = Color.White;
      Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

      var title = MakeLabel("LyricBounce", 24, 20, 372, 36, 20, true);
      title.ForeColor = Color.FromArgb(30, 215, 96);
      Controls.Add(title);
      Controls.Add(MakeLabel("Windows playback helper", 26, 58, 360, 24, 10, false));

      var status = new Panel
      {
        Left = 24,
        Top = 96,
        Width = 372,
        Height = 82,
        BackColor = Color.FromArgb(36, 36, 36)
      };
      var connected = MakeLabel("Helper running · No Spotify Web API", 14, 11, 340, 22, 9, true);
      connected.ForeColor = Color.FromArgb(30, 215, 96);
      status.Controls.Add(connected);
      songLabel = MakeLabel("Play something in Spotify", 14, 38, 340, 34, 10, true);
      status.Controls.Add(songLabel);
      Controls.Add(status);

      var open = MakeButton("Open LyricBounce", 24, 198, 178, true);
      open.Click += (_, _) =>
      {
        Process.Start(new ProcessStartInfo("https://lyricbounce.example") { UseShellExecute = true });
      };
      Controls.Add(open);

      var hide = MakeButton("Hide to tray", 214, 198, 182, false);
      hide.Click += (_, _) => Hide();
      Controls.Add(hide);

      updateCheckButton = MakeButton("Check for updates", 24, 246, 372, false);
      updateCheckButton.Click += async (_, _) => await CheckUpdatesFromButton();
      Controls.Add(updateCheckButton);

      var startup = new CheckBox
      {
        Left = 26,
        Top = 294,
        Width = 250,
        Text = "Start at login",
        Checked = StartupManager.IsEnabled(),
        ForeColor = Color.FromArgb(220, 220, 220)
      };
      // The handler is attached after Checked is first set, so building the form does not rewrite
      // the Run entry.
      startup.CheckedChanged += (_, _) => StartupManager.SetEnabled(startup.Checked);
      Controls.Add(startup);
      Controls.Add(MakeLabel("Local only · Lightweight · Open source", 26, 326, 360, 22, 8, false));

      // Ticks every 1000 ms. Shown also triggers a refresh, so the label fills without waiting for
      // the first tick.
      refreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
      refreshTimer.Tick += async (_, _) => await RefreshPlayback();
      refreshTimer.Start();
      Shown += async (_, _) => await RefreshPlayback();
    }

    /// <summary>
    /// Set by TrayApplicationContext; while it is null, the update button does nothing.
    /// </summary>
    public Func<Task> UpdateCheckRequested { get; set; }

    private static Label MakeLabel(string text, int left, int top, int width, int height, float size, bool bold)
    {
      return new Label
      {
        Left = left,
        Top = top,
        Width = width,
        Height = height,
        Text = text,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = Color.FromArgb(190, 190, 190)
      };
    }

    private Button MakeButton(string text, int left, int top, int width, bool primary)
    {
      return new Button
      {
        Left = left,
        Top = top,
        Width = width,
        Height = 38,
        Text = text,
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(30, 215, 96) : Color.FromArgb(54, 54, 54),
        ForeColor = primary ? Color.Black : Color.White,
        Font = new Font("Segoe UI", 9, FontStyle.Bold)
      };
    }

    /// <summary>
    /// Disables the button while awaiting, so repeat clicks can't start a second check. The finally
    /// block restores the text and state even when the delegate throws, and the exception still
    /// reaches the click handler.
    /// </summary>
    private async Task CheckUpdatesFromButton()
    {
      if (UpdateCheckRequested == null) return;
      updateCheckButton.Enabled = false;
      updateCheckButton.Text = "Checking…";
      try { await UpdateCheckRequested(); }
      finally
      {
        updateCheckButton.Text = "Check for updates";
        updateCheckButton.Enabled = true;
      }
    }

    private async Task RefreshPlayback()
    {
      if (refreshing) return;
      refreshing = true;
      try
      {
        PlaybackSnapshot snapshot = await media.GetPlaybackAsync();
        // A null snapshot shows the prompt; that covers no matching session, an empty title, or
        // any error inside the service. Otherwise artists go on the first line and the title on
        // the second.
        songLabel.Text = snapshot == null
          ? "Play something in Spotify"
          : snapshot.Artists + "\n" + snapshot.Name;
      }
      finally { refreshing = false; }
    }

    public void Exit()
    {
      allowExit = true;
      Close();
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
      // A minimized window is hidden, so it leaves the taskbar and can be reached only from the
      // tray. ShowForm sets the state back to Normal.
      if (WindowState == FormWindowState.Minimized) Hide();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      // Closing from the title bar only hides the window. A close from Exit, which sets allowExit,
      // or one the user did not start, such as logoff or shutdown, is allowed and stops the timer.
      if (!allowExit && e.CloseReason == CloseReason.UserClosing)
      {
        e.Cancel = true;
        Hide();
        return;
      }
      // The timer is stopped and disposed only on a close that was not cancelled, so a hidden
      // window keeps polling.
      refreshTimer.Stop();
      refreshTimer.Dispose();
      base.OnFormClosing(e);
    }
  }
}
