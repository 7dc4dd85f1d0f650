/*
 * Covers how session data becomes a playback reply. Sessions writes a session list to a temp file
 * and points an environment variable at it. Each test then reads the result through
 * MediaSessionService directly or over HTTP through LocalPlaybackServer. The cases are: choosing
 * the session by app name, treating a blank title as nothing, advancing progress from lastUpdated
 * with a cap at the end time, and building the artist and id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// The sessions file and the update address are set through this process's environment, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LyricBounce.Local.Tests
{
  internal static class Sessions
  {
    /// <summary>Publishes sessions for the media session stand-in, as players would.</summary>
    public static void Use(string json)
    {
      // Every call overwrites the same temp file, so only the latest list is seen.
      string path = Path.Combine(Path.GetTempPath(), "lyricbounce-tests-sessions.json");
      // Single quotes in the test literals become double quotes, giving valid JSON without
      // escaping; a quote inside a value is turned too.
      File.WriteAllText(path, json.Replace('\'', '"'));
      Environment.SetEnvironmentVariable("MEDIA_SESSIONS_FILE", path);
    }

    /// <summary>
    /// Gives a round-trip "o" timestamp that many milliseconds in the past, so Ago(2500) is now
    /// minus 2.5 s.
    /// </summary>
    public static string Ago(double milliseconds) =>
      DateTimeOffset.UtcNow.AddMilliseconds(-milliseconds).ToString("o");
  }

  public class PlaybackTests
  {
    private const string Spotify =
      "{'app':'Spotify.exe','title':'Midnight City','artist':'M83','albumArtist':'M83 Band'," +
      "'albumTitle':'Hurry Up','status':'Playing','positionMs':30000,'endTimeMs':243000}";

    [Fact]
    public async Task ServerAnswersHealthPlaybackPreflightAndUnknownPaths()
    {
      var media = new MediaSessionService();
      using var server = new LocalPlaybackServer(media);
      server.Start();
      // The client expects the server on loopback port 8375.
      using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8375") };
      var json = new JavaScriptSerializer();

      Assert.Equal("{\"status\":\"ok\",\"version\":1}", await http.GetStringAsync("/health"));

      // The first session is from another app, so the reply must come from the second.
      Sessions.Use("[{'app':'Player.exe','title':'Other'}," + Spotify + "]");
      var reply = json.Deserialize<Dictionary<string, Dictionary<string, object>>>(await http.GetStringAsync("/playback"));
      Dictionary<string, object> playback = reply["playback"];
      // Key order is asserted too, so renaming, adding or reordering reply fields breaks this
      // test.
      Assert.Equal(new[] { "id", "name", "artists", "album", "durationMs", "explicit", "progressMs", "receivedAt", "isPlaying", "artUrl" },
        playback.Keys);
      Assert.Equal("Midnight City", playback["name"]);
      Assert.Equal(243000, playback["durationMs"]);

      Sessions.Use("[{'app':'Player.exe','title':'Other','status':'Playing'}]");
      // A playing session from another app still gives null playback.
      Assert.Equal("{\"playback\":null}", await http.GetStringAsync("/playback"));

      // OPTIONS must answer 204 with headers allowing any origin and private-network access.
      HttpResponseMessage preflight = await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/playback"));
      Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
      Assert.Equal("*", string.Join(",", preflight.Headers.GetValues("Access-Control-Allow-Origin")));
      Assert.Equal("true", string.Join(",", preflight.Headers.GetValues("Access-Control-Allow-Private-Network")));

      Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/other")).StatusCode);
    }

    [Fact]
    public async Task SpotifyIsPickedWhateverItsCaseAndABlankTitleIsNothing()
    {
      var media = new MediaSessionService();
      Sessions.Use("[{'app':'Player.exe','title':'Other','status':'Playing'},{'app':'SPOTIFY.EXE','title':'Song'}]");
      // App names match regardless of case, and the chosen session needn't be playing.
      Assert.Equal("Song", (await media.GetPlaybackAsync()).Name);

      Sessions.Use("[{'app':'Spotify.exe','title':'  ','status':'Playing'}]");
      Assert.Null(await media.GetPlaybackAsync());
    }

    [Fact]
    public async Task ProgressRunsOnWhilePlayingUpToTheDurationAndStaysWhilePaused()
    {
      var media = new MediaSessionService();
      Sessions.Use("[{'app':'Spotify.exe','title':'T','status':'Playing','positionMs':30000,'endTimeMs':243000," +
        "'lastUpdated':'" + Sessions.Ago(2500) + "'}]");
      PlaybackSnapshot playing = await media.GetPlaybackAsync();
      Assert.True(playing.IsPlaying);
      // 30000 ms plus the 2500 ms since lastUpdated gives at least 32500; the upper bound leaves
      // time for the call.
      Assert.InRange(playing.ProgressMs, 32500, 34000);

      Sessions.Use("[{'app':'Spotify.exe','title':'T','status':'Playing','positionMs':59000,'endTimeMs':60000," +
        "'lastUpdated':'" + Sessions.Ago(10000) + "'}]");
      // 59000 + 10000 would be 69000, but progress is capped at endTimeMs, 60000.
      Assert.Equal(60000, (await media.GetPlaybackAsync()).ProgressMs);

      Sessions.Use("[{'app':'Spotify.exe','title':'T','status':'Paused','positionMs':30000,'endTimeMs':243000," +
        "'lastUpdated':'" + Sessions.Ago(10000) + "'}]");
      PlaybackSnapshot paused = await media.GetPlaybackAsync();
      Assert.False(paused.IsPlaying);
      // A paused position isn't advanced, however old lastUpdated is.
      Assert.Equal(30000, paused.ProgressMs);
    }

    [Fact]
    public async Task ArtistFallsBackToAlbumArtistAndIdJoinsAlbumArtistAlbumAndTitle()
    {
      var media = new MediaSessionService();
      Sessions.Use("[{'app':'Spotify.exe','title':'Song','albumArtist':'Band','albumTitle':'Album','status':'Paused'}]");
      PlaybackSnapshot snapshot = await media.GetPlaybackAsync();
      // With no artist given, albumArtist fills Artists and also leads the id.
      Assert.Equal("Band", snapshot.Artists);
      Assert.Equal("local:Band:Album:Song", snapshot.Id);
    }
  }
}
