/*
 * Checks the desktop side against the real current-user registry and a live form. One test turns
 * the startup entry on and off and reads the Run key directly. The other feeds a helper form
 * session data and polls its labels while pumping messages. It then checks that closing only hides
 * the form, that a shutdown close isn't cancelled and that Exit disposes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LyricBounce.Local.Tests
{
  public class DesktopTests
  {
    [Fact]
    public void StartupWritesAndRemovesTheRunValue()
    {
      StartupManager.SetEnabled(true);
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        Assert.Equal("\"" + Application.ExecutablePath + "\"", key.GetValue("LyricBounce"));
      Assert.True(StartupManager.IsEnabled());

      StartupManager.SetEnabled(false);
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        Assert.Null(key.GetValue("LyricBounce"));
      Assert.False(StartupManager.IsEnabled());
    }

    [Fact]
    public void HelperFormShowsTheSpotifyTrackAndOnlyHidesWhenClosed()
    {
      Sessions.Use("[{'app':'Spotify.exe','title':'Midnight City','artist':'M83','status':'Playing'}]");
      using var form = new HelperForm(new MediaSessionService());
      form.Show();
      Assert.True(ShowsWithin(form, "M83\nMidnight City"));
      Sessions.Use("[]");
      Assert.True(ShowsWithin(form, "Play something in Spotify"));

      form.Close();
      Assert.False(form.Visible);
      Assert.False(form.IsDisposed);
      // Logoff and shutdown are not refused.
      var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
      // OnFormClosing is protected, so reflection raises it here with a chosen close reason.
      typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(form, new object[] { shutdown });
      Assert.False(shutdown.Cancel);
      form.Exit();
      Assert.True(form.IsDisposed);
    }

    private static bool ShowsWithin(Control form, string text)
    {
      Stopwatch clock = Stopwatch.StartNew();
      while (clock.Elapsed < TimeSpan.FromSeconds(10))
      {
        if (Labels(form).Any(label => label.Text == text)) return true;
        // The form lives on this test's thread, so DoEvents lets it handle pending messages
        // between checks.
        Application.DoEvents();
        Thread.Sleep(50);
      }
      return false;
    }

    private static IEnumerable<Label> Labels(Control parent) =>
      parent.Controls.OfType<Label>().Concat(parent.Controls.Cast<Control>().SelectMany(Labels));
  }
}
