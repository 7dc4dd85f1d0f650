/*
 * Exercises the update check and install against a throwaway loopback HTTP listener. The update
 * address is set through an environment variable. The tests cover a newer or equal manifest
 * version, a failed manifest request, and a download whose hash doesn't match.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LyricBounce.Local.Tests
{
  public class UpdateServiceTests
  {
    [Fact]
    public async Task CheckOffersOnlyANewerVersion()
    {
      using HttpListener server = Serve(200, "{\"version\":\"1.1.0\",\"url\":\"http://127.0.0.1/new.exe\",\"sha256\":\"AB12\"}", out string url);
      // The service reads its manifest address from this variable, so each test points it at its
      // own listener.
      Environment.SetEnvironmentVariable("LYRICBOUNCE_UPDATE_URL", url + "latest.json");
      AvailableUpdate update = await UpdateService.CheckAsync();
      Assert.Equal(new Version(1, 1, 0), update.Version);
      Assert.Equal("http://127.0.0.1/new.exe", update.DownloadUrl);
      Assert.Equal("AB12", update.Sha256);

      using HttpListener same = Serve(200, "{\"version\":\"1.0.0\",\"url\":\"http://127.0.0.1/new.exe\",\"sha256\":\"AB12\"}", out url);
      Environment.SetEnvironmentVariable("LYRICBOUNCE_UPDATE_URL", url + "latest.json");
      // An equal version gives null, so these asserts expect the running build to be at least
      // 1.0.0 and below 1.1.0.
      Assert.Null(await UpdateService.CheckAsync());
    }

    [Fact]
    public async Task AFailedManifestRequestThrows()
    {
      using HttpListener server = Serve(500, "", out string url);
      Environment.SetEnvironmentVariable("LYRICBOUNCE_UPDATE_URL", url + "latest.json");
      // A 500 reply surfaces as HttpRequestException rather than as a null result.
      await Assert.ThrowsAsync<HttpRequestException>(UpdateService.CheckAsync);
    }

    [Fact]
    public async Task InstallRefusesADownloadWithTheWrongHash()
    {
      using HttpListener server = Serve(200, "not the published build", out string url);
      string saved = Path.Combine(Path.GetTempPath(), "LyricBounce.Local-9.9.9.exe");
      // Deleting first keeps a file left from an earlier run from failing the final assert.
      File.Delete(saved);
      var update = new AvailableUpdate(new Version(9, 9, 9), url + "new.exe", new string('0', 64));
      await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.InstallAsync(update));
      // The rejected download must not be left at the saved path.
      Assert.False(File.Exists(saved));
    }

    /// <summary>Answers every request with status and body on a free loopback port.</summary>
    private static HttpListener Serve(int status, string body, out string url)
    {
      // Binding port 0 lets the system pick a free port, which is released so HttpListener can
      // take it.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
      probe.Stop();
      var listener = new HttpListener();
      listener.Prefixes.Add(url);
      listener.Start();
      Task.Run(async () =>
      {
        while (listener.IsListening)
        {
          // Every request gets the same status and body, whatever its path.
          HttpListenerContext context = await listener.GetContextAsync();
          byte[] bytes = Encoding.UTF8.GetBytes(body);
          context.Response.StatusCode = status;
          context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          context.Response.Close();
        }
      });
      return listener;
    }
  }
}
