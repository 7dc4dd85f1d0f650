/*
 * Serves current playback as JSON over HTTP on loopback port 8375. Start begins a background
 * accept loop that gives each request its own task. RespondAsync answers preflight with 204,
 * /health with a fixed object, /playback with a snapshot or null, and any other path with 404.
 * MediaSessionService reads the Windows global media session, moves a playing track's position
 * forward to now, and returns a PlaybackSnapshot that flattens itself to a dictionary for
 * JavaScriptSerializer. Dispose cancels the token and stops the listener; the pending
 * GetContextAsync then throws and the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.Media.Control;

namespace LyricBounce.Local
{
  public sealed class LocalPlaybackServer : IDisposable
  {
    private readonly MediaSessionService media;
    private readonly HttpListener listener = new HttpListener();
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public LocalPlaybackServer(MediaSessionService media)
    {
      this.media = media;
      listener.Prefixes.Add("http://127.0.0.1:8375/");
    }

    public void Start()
    {
      listener.Start();
      // Not awaited: Start returns as soon as the listener is running.
      Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
      while (!cancellation.IsCancellationRequested)
      {
        HttpListenerContext context;
        // Any failure ends the loop with no retry, including the one raised when Dispose stops the
        // listener.
        try { context = await listener.GetContextAsync(); }
        catch { break; }
        // Not awaited, so a slow /playback lookup does not hold up accepting the next request.
        _ = Task.Run(() => RespondAsync(context));
      }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
      try
      {
        HttpListenerResponse response = context.Response;
        // These headers are set before any branch, so preflight, 404 and JSON replies all carry
        // them. Allow-Private-Network answers the browser's private-network preflight.
        response.Headers["Access-Control-Allow-Origin"] = "*";
        response.Headers["Access-Control-Allow-Headers"] = "*";
        response.Headers["Access-Control-Allow-Private-Network"] = "true";
        response.Headers["Cache-Control"] = "no-store";
        if (context.Request.HttpMethod == "OPTIONS")
        {
          response.StatusCode = 204;
          response.Close();
          return;
        }

        // A null Url falls back to "/", which matches no route and gets a 404.
        string path = context.Request.Url?.AbsolutePath ?? "/";
        Dictionary<string, object> payload;
        if (path == "/health")
          payload = new Dictionary<string, object> { ["status"] = "ok", ["version"] = 1 };
        else if (path == "/playback")
        {
          PlaybackSnapshot snapshot = await media.GetPlaybackAsync();
          // With no session, the "playback" key is still sent, with a null value.
          payload = new Dictionary<string, object> { ["playback"] = snapshot?.ToDictionary() };
        }
        else
        {
          response.StatusCode = 404;
          response.Close();
          return;
        }

        byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(payload));
        response.StatusCode = 200;
        response.ContentType = "application/json";
        // The length comes from the encoded bytes, not the string: a title "é" is 1 char but 2
        // UTF-8 bytes.
        response.ContentLength64 = bytes.Length;
        // The token is cancelled by Dispose, which interrupts writes still in flight.
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length, cancellation.Token);
        response.Close();
      }
      catch
      {
        // Drops the connection on any failure; the inner catch covers a response that is already
        // closed.
        try { context.Response.Abort(); }
        catch { }
      }
    }

    public void Dispose()
    {
      // Cancel runs first, so once listener.Stop makes GetContextAsync fail, the loop condition is
      // already false.
      cancellation.Cancel();
      try { listener.Stop(); } catch { }
      listener.Close();
      cancellation.Dispose();
    }
  }

  public sealed class PlaybackSnapshot
  {
    public PlaybackSnapshot(string id, string name, string artists, string album,
      long durationMs, long progressMs, long receivedAt, bool isPlaying)
    {
      Id = id;
      Name = name;
      Artists = artists;
      Album = album;
      DurationMs = durationMs;
      ProgressMs = progressMs;
      ReceivedAt = receivedAt;
      IsPlaying = isPlaying;
    }

    public string Id { get; }
    public string Name { get; }
    public string Artists { get; }
    public string Album { get; }
    public long DurationMs { get; }
    /// <summary>
    /// Always null here, so "explicit" and "artUrl" are serialized as null.
    /// </summary>
    public bool? Explicit => null;
    public long ProgressMs { get; }
    /// <summary>
    /// Unix milliseconds when the snapshot was built; ProgressMs is the position at that instant.
    /// </summary>
    public long ReceivedAt { get; }
    public bool IsPlaying { get; }
    public string ArtUrl => null;

    public Dictionary<string, object> ToDictionary()
    {
      return new Dictionary<string, object>
      {
        ["id"] = Id,
        ["name"] = Name,
        ["artists"] = Artists,
        ["album"] = Album,
        ["durationMs"] = DurationMs,
        ["explicit"] = Explicit,
        ["progressMs"] = ProgressMs,
        ["receivedAt"] = ReceivedAt,
        ["isPlaying"] = IsPlaying,
        ["artUrl"] = ArtUrl
      };
    }
  }

  public sealed class MediaSessionService
  {
    public async Task<PlaybackSnapshot> GetPlaybackAsync()
    {
      try
      {
        GlobalSystemMediaTransportControlsSessionManager manager =
          await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        // Picks the first session whose source app id contains the filter text, ignoring case;
        // other players are ignored.
        GlobalSystemMediaTransportControlsSession session = manager.GetSessions()
          .FirstOrDefault(item => item.SourceAppUserModelId.IndexOf("spotify", StringComparison.OrdinalIgnoreCase) >= 0);
        if (session == null) return null;

        GlobalSystemMediaTransportControlsSessionMediaProperties properties =
          await session.TryGetMediaPropertiesAsync();
        // A session with a blank title is treated as nothing playing.
        if (string.IsNullOrWhiteSpace(properties.Title)) return null;

        GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = session.GetTimelineProperties();
        bool isPlaying = session.GetPlaybackInfo().PlaybackStatus ==
          GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
        long durationMs = Math.Max(0, (long)timeline.EndTime.TotalMilliseconds);
        // The timeline position is as of LastUpdatedTime, so elapsed time is added while playing.
        // Example: position 60000, updated 2500 ms ago, gives 62500; with a duration of 61000 it
        // is clamped to 61000. A paused track uses the position as is, and negative elapsed time
        // is floored at 0.
        double elapsedSinceUpdate = isPlaying
          ? Math.Max(0, (DateTimeOffset.UtcNow - timeline.LastUpdatedTime).TotalMilliseconds)
          : 0;
        long progressMs = Math.Max(0, (long)(timeline.Position.TotalMilliseconds + elapsedSinceUpdate));
        // A duration of 0 means unknown, so no upper clamp applies.
        if (durationMs > 0) progressMs = Math.Min(progressMs, durationMs);
        // Falls back to the album artist when the track artist is blank.
        string artists = string.IsNullOrWhiteSpace(properties.Artist)
          ? properties.AlbumArtist
          : properties.Artist;
        // Built only from text fields, so the id stays the same across polls of one track; tracks
        // with identical artist, album and title share an id.
        string id = "local:" + properties.AlbumArtist + ":" + properties.AlbumTitle + ":" + properties.Title;

        return new PlaybackSnapshot(
          id,
          properties.Title,
          artists,
          properties.AlbumTitle,
          durationMs,
          progressMs,
          DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
          isPlaying
        );
      }
      catch
      {
        // Any exception is reported the same way as nothing playing.
        return null;
      }
    }
  }
}
