// Stand-in for Windows.Media.Control, the Windows 10+ media session API, which only Windows has.
// It holds only the members that LocalPlaybackServer.cs calls. Instead of asking Windows, every
// RequestAsync reads the sessions that players publish from the JSON file that the environment
// variable MEDIA_SESSIONS_FILE names; no variable or no file means no sessions. The file is an
// array, one object a session, with the keys app, title, artist, albumArtist, albumTitle, status
// (Playing, Paused, Stopped), positionMs, endTimeMs and lastUpdated (ISO 8601 time at which the
// position was taken; when absent, the file's last write time).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Windows.Media.Control
{
  public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Stopped, Playing, Paused }

  public sealed class GlobalSystemMediaTransportControlsSessionManager
  {
    private readonly List<GlobalSystemMediaTransportControlsSession> sessions;

    private GlobalSystemMediaTransportControlsSessionManager(List<GlobalSystemMediaTransportControlsSession> sessions)
    {
      this.sessions = sessions;
    }

    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
    {
      return Task.Run(() =>
      {
        var sessions = new List<GlobalSystemMediaTransportControlsSession>();
        string path = Environment.GetEnvironmentVariable("MEDIA_SESSIONS_FILE");
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
          DateTimeOffset written = File.GetLastWriteTimeUtc(path);
          var items = (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
          sessions.AddRange(items.Cast<Dictionary<string, object>>()
            .Select(item => new GlobalSystemMediaTransportControlsSession(item, written)));
        }
        return new GlobalSystemMediaTransportControlsSessionManager(sessions);
      });
    }

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() => sessions;
  }

  public sealed class GlobalSystemMediaTransportControlsSession
  {
    private readonly Dictionary<string, object> data;
    private readonly DateTimeOffset written;

    internal GlobalSystemMediaTransportControlsSession(Dictionary<string, object> data, DateTimeOffset written)
    {
      this.data = data;
      this.written = written;
    }

    public string SourceAppUserModelId => Text("app") ?? "";

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
    {
      return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties
      {
        Title = Text("title"),
        Artist = Text("artist"),
        AlbumArtist = Text("albumArtist"),
        AlbumTitle = Text("albumTitle")
      });
    }

    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
    {
      string lastUpdated = Text("lastUpdated");
      return new GlobalSystemMediaTransportControlsSessionTimelineProperties
      {
        Position = Milliseconds("positionMs"),
        EndTime = Milliseconds("endTimeMs"),
        LastUpdatedTime = lastUpdated == null ? written : DateTimeOffset.Parse(lastUpdated, CultureInfo.InvariantCulture)
      };
    }

    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
    {
      return new GlobalSystemMediaTransportControlsSessionPlaybackInfo
      {
        PlaybackStatus = (GlobalSystemMediaTransportControlsSessionPlaybackStatus)Enum.Parse(
          typeof(GlobalSystemMediaTransportControlsSessionPlaybackStatus), Text("status") ?? "Stopped", true)
      };
    }

    private string Text(string key) => data.TryGetValue(key, out object value) ? value as string : null;

    private TimeSpan Milliseconds(string key) => data.TryGetValue(key, out object value)
      ? TimeSpan.FromMilliseconds(Convert.ToDouble(value, CultureInfo.InvariantCulture))
      : TimeSpan.Zero;
  }

  public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
  {
    public string Title { get; internal set; }
    public string Artist { get; internal set; }
    public string AlbumArtist { get; internal set; }
    public string AlbumTitle { get; internal set; }
  }

  public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
  {
    public TimeSpan Position { get; internal set; }
    public TimeSpan EndTime { get; internal set; }
    public DateTimeOffset LastUpdatedTime { get; internal set; }
  }

  public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
  {
    public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
  }
}
