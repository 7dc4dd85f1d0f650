using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LyricBounce.Local
{
  internal static class UpdateService
  {
    private static readonly HttpClient http = new HttpClient();

    public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;

    // LYRICBOUNCE_UPDATE_URL, when set, takes the place of the published manifest's address.
    private static string ManifestUrl =>
      Environment.GetEnvironmentVariable("LYRICBOUNCE_UPDATE_URL") ?? "https://lyricbounce.example/helper/latest.json";

    /// <summary>
    /// Returns the manifest's update when its version is newer than this one, else null. A failed
    /// request throws.
    /// </summary>
    public static async Task<AvailableUpdate> CheckAsync()
    {
      string text = await http.GetStringAsync(ManifestUrl);
      var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(text);
      var version = new Version(manifest["version"]);
      return version > CurrentVersion ? new AvailableUpdate(version, manifest["url"], manifest["sha256"]) : null;
    }

    /// <summary>
    /// Downloads and verifies the update, then starts it to replace this exe once this process has
    /// exited. On a hash mismatch it throws before anything is saved.
    /// </summary>
    public static async Task InstallAsync(AvailableUpdate update)
    {
      byte[] file = await http.GetByteArrayAsync(update.DownloadUrl);
      string hash;
      using (SHA256 sha = SHA256.Create())
        hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
      if (!string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("The download does not match its SHA-256 checksum.");

      string saved = Path.Combine(Path.GetTempPath(), "LyricBounce.Local-" + update.Version.ToString(3) + ".exe");
      File.WriteAllBytes(saved, file);
      Process.Start(saved, "--apply-update " + Process.GetCurrentProcess().Id +
        " \"" + saved + "\" \"" + Application.ExecutablePath + "\"");
    }

    public static void ApplyUpdate(int pid, string source, string target)
    {
      // HasExited is polled rather than WaitForExit called, because Mono's WaitForExit returns at
      // once for a process that is not this one's child. A process already gone is fine.
      try
      {
        using Process running = Process.GetProcessById(pid);
        while (!running.HasExited) Thread.Sleep(200);
      }
      catch (ArgumentException) { }
      File.Copy(source, target, true);
      Process.Start(target);
    }
  }
}
