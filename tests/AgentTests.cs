/*
 * xUnit tests that run AgentEngine, ApiClient, HttpTransport and the pure helpers against a
 * FakeServer transport and a sensor text file written into a per-test temp directory. FakeServer
 * takes the op from either URL form, records every request and answers from a table that tests
 * change mid-run; its Gate can hold ingest replies to simulate a hung send. Engine builds every
 * engine on the same temp agent.json, so a second engine sees what the first saved. Dispose
 * releases the gate before disposing engines, then deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RenleFen;
using Xunit;

// The stand-in card file is named by a process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenleFen.Tests {
  /// <summary>The server's side: answers by op and records every request.</summary>
  sealed class FakeServer : IHttpTransport {
    /// <summary>
    /// Each entry is op, parsed JSON body and bearer token; locked because streaming workers add
    /// entries while tests read them.
    /// </summary>
    public readonly List<Tuple<string, Dictionary<string, object>, string>> Requests = new List<Tuple<string, Dictionary<string, object>, string>>();
    public readonly Dictionary<string, string> Answers = new Dictionary<string, string> {
      { "agent/hello", "{\"ok\":true}" },
      { "agent/pair", "{\"ok\":true,\"session_token\":\"" + new string('a', 64) + "\",\"session_id\":\"SES-20261213-ABCDEF\",\"ingest_interval_ms\":200}" },
      { "agent/ingest", "{\"ok\":true}" },
      { "agent/end", "{\"ok\":true}" },
      { "agent/config", "{\"ok\":true}" }
    };
    /// <summary>
    /// When set, only the query route form (&amp;op=) is answered; path-form requests get a 404
    /// HTML page but are still recorded.
    /// </summary>
    public bool RouteFormOnly;
    /// <summary>Holds ingest replies while reset; an answer keyed "op bearer" wins over the op's.</summary>
    public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
    /// <summary>
    /// Counts registrations so each one gets a new id suffix: the first gets J, the second K.
    /// </summary>
    private int registered;

    public HttpReply Send(string url, string jsonBody, string bearer) {
      var route = url.Contains("&op=");
      // Two URL shapes: in "...&op=agent/pair" the op is everything after "&op=", in
      // ".../gpu-test/agent/pair" everything after the nine characters of "gpu-test/".
      var op = route ? url.Substring(url.IndexOf("&op=") + 4) : url.Substring(url.IndexOf("gpu-test/") + 9);
      // Recorded before the 404 check, so the fallback test counts both attempts.
      lock (Requests) Requests.Add(Tuple.Create(op, Json.Read(jsonBody), bearer));
      if (RouteFormOnly && !route) return new HttpReply { Status = 404, Body = "<html>yok</html>" };
      if (op == "agent/register")
        return new HttpReply { Status = 200, Body = "{\"ok\":true,\"agent_id\":\"GPG-ABCDE-FGH" + "JKLM"[registered++ % 4] + "\",\"agent_secret\":\"" + new string('b', 64) + "\"}" };
      // The ingest request is already recorded; only its reply waits until Gate is set.
      if (op == "agent/ingest") Gate.Wait();
      string body;
      // A key "op token" answers one session differently from another; an op with no entry throws
      // KeyNotFoundException.
      return new HttpReply { Status = 200, Body = Answers.TryGetValue(op + " " + bearer, out body) ? body : Answers[op] };
    }

    public List<Dictionary<string, object>> Sent(string op) {
      lock (Requests) return Requests.Where(r => r.Item1 == op).Select(r => r.Item2).ToList();
    }
  }

  public sealed class AgentTests : IDisposable {
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own directory, server and
    /// engines.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "renlefen-" + Guid.NewGuid().ToString("N"));
    private readonly FakeServer server = new FakeServer();
    private readonly List<AgentEngine> engines = new List<AgentEngine>();

    public AgentTests() {
      Directory.CreateDirectory(dir);
      // Two cards: an Intel one (not discrete in LhmSensorSource) at 4% load, then an NVIDIA one
      // at 71.46 °C and 97% load.
      Cards("GpuIntel|Intel UHD 770\nLoad|GPU Core|4\nGpuNvidia|RTX 3060\nTemperature|GPU Core|71.46\nLoad|GPU Core|97\n");
    }

    public void Dispose() {
      server.Gate.Set();
      // Setting the gate first lets any worker parked in an ingest Send return before its engine
      // is disposed.
      foreach (var e in engines) e.Dispose();
      Directory.Delete(dir, true);
    }

    private void Cards(string text) {
      var f = Path.Combine(dir, "sensors.txt");
      File.WriteAllText(f, text);
      // Card.Update rereads this file, so rewriting it changes the next reading without a new
      // engine.
      Environment.SetEnvironmentVariable("LHM_STANDIN_FILE", f);
    }

    private AgentEngine Engine() {
      var e = new AgentEngine(new ApiClient("http://127.0.0.1:8787/", server),
                              new CredentialStore(Path.Combine(dir, "agent.json"), new DpapiProtector()),
                              () => new LhmSensorSource());
      engines.Add(e);
      return e;
    }

    private static void WaitFor(Func<bool> done) {
      // Up to 100 checks 50 ms apart, about five seconds, then one final assert so a timeout fails
      // the test.
      for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(50);
      Assert.True(done());
    }

    [Fact]
    public void Start_RegistersOnceThenSaysHelloWithSavedFile() {
      // Null means success with no message for the user.
      Assert.Null(Engine().EnsureRegistered());
      var file = File.ReadAllText(Path.Combine(dir, "agent.json"));
      Assert.Contains("GPG-ABCDE-FGHJ", file);
      // The 64-character secret from register must not appear as plain text in agent.json.
      Assert.DoesNotContain(new string('b', 64), file);
      var second = Engine();
      Assert.Null(second.EnsureRegistered());
      // The second engine reuses the saved file: still one register call, and hello carries the
      // saved secret.
      Assert.Single(server.Sent("agent/register"));
      Assert.Equal(new string('b', 64), server.Sent("agent/hello").Single()["agent_secret"]);
      Assert.Equal("GPG-ABCDE-FGHJ", second.AgentId);
    }

    [Fact]
    public void Start_HelloAnswers() {
      Engine().EnsureRegistered();
      server.Answers["agent/hello"] = "{\"ok\":true,\"update_available\":true,\"agent_latest\":\"0.2.0\"}";
      var e = Engine();
      Assert.Null(e.EnsureRegistered());
      // The hello reply's agent_latest appears in the update notice.
      Assert.Contains("0.2.0", e.UpdateNotice);

      server.Answers["agent/hello"] = "{\"ok\":false,\"error\":\"agent_revoked\"}";
      // agent_revoked gives a message containing "iptal" and keeps the existing id.
      Assert.Contains("iptal", e.EnsureRegistered());
      Assert.Equal("GPG-ABCDE-FGHJ", e.AgentId);

      server.Answers["agent/hello"] = "{\"ok\":false,\"error\":\"bad_credentials\"}";
      Assert.Null(e.EnsureRegistered());
      // bad_credentials leads to a new registration: the id moves to the K suffix and register has
      // been called twice.
      Assert.Equal("GPG-ABCDE-FGHK", e.AgentId);
      Assert.Equal(2, server.Sent("agent/register").Count);
    }

    [Fact]
    public void PairWithCode_StreamsRoundedSamplesAndEndsWithReason() {
      var e = Engine();
      Assert.Null(e.PairWithCode("gpg 123 456"));
      var pair = server.Sent("agent/pair").Single();
      // "gpg 123 456" is sent normalised, and the discrete RTX 3060 was chosen as the card.
      Assert.Equal("GPG-123456", pair["pairing_code"]);
      Assert.Equal("RTX 3060", pair["gpu_name"]);
      WaitFor(() => server.Sent("agent/ingest").Count > 0);
      var sample = (Dictionary<string, object>)((object[])server.Sent("agent/ingest")[0]["samples"])[0];
      var gpu = (Dictionary<string, object>)sample["gpu"];
      // 71.46 from the sensor file reaches the server rounded to 71.5.
      Assert.Equal(71.5m, Convert.ToDecimal(gpu["temperature"]));
      Assert.Equal(97m, Convert.ToDecimal(gpu["utilization"]));
      e.StopStreaming("user_stopped", notifyServer: true);
      var end = server.Requests.Last();
      // The end request must be the last one, carry the reason and use the pair's session token as
      // bearer.
      Assert.Equal("agent/end", end.Item1);
      Assert.Equal("user_stopped", end.Item2["reason"]);
      Assert.Equal(new string('a', 64), end.Item3);
      Assert.Equal(AgentState.Idle, e.State);
    }

    [Fact]
    public void PairWithCode_WrongFormSendsNothing() {
      Assert.Equal("Kod biçimi: GPG-123456 (6 rakam).", Engine().PairWithCode("GPG-12345"));
      // Five digits are rejected locally, so the server sees no request at all.
      Assert.Empty(server.Requests);
    }

    [Fact]
    public void Streaming_SessionClosedStopsWithItsMessage() {
      server.Answers["agent/ingest"] = "{\"ok\":false,\"error\":\"session_closed\"}";
      var e = Engine();
      Assert.Null(e.PairWithCode("GPG-123456"));
      WaitFor(() => e.State == AgentState.Idle);
      // session_closed from ingest ends streaming and leaves Idle with a status that starts with
      // "Test oturumu bitti".
      Assert.StartsWith("Test oturumu bitti", e.StatusText);
    }

    [Fact]
    public void PairAgain_WhileASendHangs_OldWorkerLeavesTheNewSession() {
      string old = new string('a', 64), next = new string('c', 64);
      // With the gate reset the first ingest hangs; the second pair returns token c, and the held
      // ingest of token a will answer session_closed once released.
      server.Gate.Reset();
      var e = Engine();
      Assert.Null(e.PairWithCode("GPG-123456"));
      WaitFor(() => server.Sent("agent/ingest").Count == 1);
      server.Answers["agent/ingest " + old] = "{\"ok\":false,\"error\":\"session_closed\"}";
      server.Answers["agent/pair"] = server.Answers["agent/pair"].Replace(old, next);
      Assert.Null(e.PairWithCode("GPG-654321"));
      server.Gate.Set();
      // More than one ingest with the new token after the release shows the old session's
      // session_closed did not stop the new one.
      WaitFor(() => server.Requests.Count(r => r.Item1 == "agent/ingest" && r.Item3 == next) > 1);
      Assert.Equal(AgentState.Streaming, e.State);
    }

    [Fact]
    public void PairWithLink_SendsSessionAndToken() {
      var token = new string('x', 43);
      Assert.Null(Engine().PairWithLink("renlefen://pair?s=SES-20261213-ABCDEF&t=" + token));
      var pair = server.Sent("agent/pair").Single();
      Assert.Equal("SES-20261213-ABCDEF", pair["session_id"]);
      Assert.Equal(token, pair["link_token"]);
      // A link pair sends session id and link token but no pairing_code.
      Assert.False(pair.ContainsKey("pairing_code"));
    }

    [Theory]
    [InlineData("renlefen://pair?s=SES-20261213-ABCDEF&t=xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", true)]
    [InlineData("\"renlefen://pair/?t=xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx&s=SES-20261213-ABCDEF\"", true)]
    [InlineData("renlefen://pair?s=SES-20261213-ABCDEF&s=SES-20261213-ABCDEF&t=xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", false)]
    [InlineData("renlefen://pair?s=SES-20261213-ABCDEF&t=xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx&x=1", false)]
    [InlineData("renlefen://pair?s=SES-20261213-ABCDEF&t=short", false)]
    public void DeepLink_Rules(string link, bool ok) {
      string sid, tok;
      Assert.Equal(ok, DeepLink.TryParse(link, out sid, out tok));
    }

    [Fact]
    public void CardChoice_PrefersDiscreteAndKeepsTheUsersChoice() {
      var e = Engine();
      e.EnsureRegistered();
      e.DiscoverGpus();
      Assert.Equal("RTX 3060", e.Gpu.Name);
      // Identifiers are "/" + lower-case hardware type + "/" + index among cards of that type, so
      // the Intel card is "/gpuintel/0".
      e.SelectGpu("/gpuintel/0");
      var next = Engine();
      next.EnsureRegistered();
      next.DiscoverGpus();
      // A new engine on the same agent.json keeps the user's choice over the discrete card.
      Assert.Equal("Intel UHD 770", next.Gpu.Name);
      Assert.Equal(4.0, next.ReadOnce().Utilization);
      Cards("GpuIntel|Intel UHD 770\nLoad|GPU Core|55\n");
      // The file now reads 55 and the next ReadOnce shows it.
      Assert.Equal(55.0, next.ReadOnce().Utilization);
    }

    [Fact]
    public void ToSnapshot_MapsNamesFirstMatchWins() {
      var s = SensorMapper.ToSnapshot(new[] {
        new SensorReading("Temperature", "GPU Core", null), new SensorReading("Temperature", "GPU Core", 60),
        new SensorReading("Temperature", "GPU Core", 99), new SensorReading("Temperature", "GPU Hot Spot", 70),
        new SensorReading("Temperature", "GPU Memory Junction", 80), new SensorReading("Power", "GPU Power", 150),
        new SensorReading("Clock", "GPU Memory", 7000), new SensorReading("Control", "GPU Fan 1", 40),
        new SensorReading("Fan", "GPU Fan 1", 1500), new SensorReading("Load", "GPU Memory", 12)
      });
      // 60 wins over 99; Load on "GPU Memory" is ignored so Utilization stays null, and there is
      // no core clock.
      Assert.Equal(new double?[] { 60, 70, 80, null, 150, null, 7000, 40, 1500 },
                   new[] { s.Temperature, s.Hotspot, s.VramTemperature, s.Utilization, s.Power, s.CoreClock, s.MemoryClock, s.Fan, s.FanRpm });
    }

    [Fact]
    public void Enrich_FillsOnlyMissingFields() {
      var gpu = new GpuInfo { Name = "RTX 3060", DriverVersion = "31.0.15", VramMb = 0 };
      WindowsDisplayRegistry.Enrich(gpu, new[] {
        new GpuInfo { Name = "Other", DeviceId = "PCI\\OTHER" },
        new GpuInfo { Name = " rtx 3060 ", DriverVersion = "1.0", VramMb = 12288, DeviceId = "PCI\\VEN_10DE" }
      });
      Assert.Equal("31.0.15", gpu.DriverVersion);
      Assert.Equal(12288, gpu.VramMb);
      // The existing driver version stays; VRAM (0) and DeviceId (null) come from the second entry
      // despite case and spaces.
      Assert.Equal("PCI\\VEN_10DE", gpu.DeviceId);
    }

    [Fact]
    public void ApiClient_FallsBackToRouteFormAndStaysOnIt() {
      server.RouteFormOnly = true;
      var api = new ApiClient("http://127.0.0.1:8787", server);
      Assert.True(api.Config().Ok);
      Assert.True(api.Config().Ok);
      // Two Config calls, three requests: path form gets 404, route form succeeds, and the second
      // call goes straight to the route form.
      Assert.Equal(3, server.Requests.Count);
      // Config sends no body, so the recorded body is null.
      Assert.Null(server.Requests[0].Item2);
    }

    [Fact]
    public void ApiClient_Errors() {
      var net = new ApiClient("http://127.0.0.1:8787/", new StubReply(0, null)).Config();
      Assert.Equal("network", net.Error);
      // Status 0 maps to "network"; ok false with no error field maps to "error".
      Assert.Equal("error", new ApiClient("http://127.0.0.1:8787/", new StubReply(200, "{\"ok\":false}")).Config().Error);
    }

    sealed class StubReply : IHttpTransport {
      private readonly int status;
      private readonly string body;
      public StubReply(int status, string body) { this.status = status; this.body = body; }
      public HttpReply Send(string url, string jsonBody, string bearer) { return new HttpReply { Status = status, Body = body }; }
    }

    private static int FreePort() {
      // Port 0 lets the system pick a free port, which is read and released for the listener
      // below.
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      var port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    [Fact]
    public void HttpTransport_PostsWithTokensAndReadsErrorBodies() {
      var url = "http://127.0.0.1:" + FreePort() + "/";
      var listener = new HttpListener();
      listener.Prefixes.Add(url);
      listener.Start();
      string body = null, auth = null, token = null;
      var t = new Thread(() => {
        var c = listener.GetContext();
        using (var r = new StreamReader(c.Request.InputStream)) body = r.ReadToEnd();
        auth = c.Request.Headers["Authorization"];
        // The token is checked in both the Bearer header and the X-RenmeBex-Token header.
        token = c.Request.Headers["X-RenmeBex-Token"];
        c.Response.StatusCode = 401;
        var b = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"bad_token\"}");
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
      });
      t.Start();
      var reply = new HttpTransport().Send(url + "api/gpu-test/agent/end", "{\"reason\":\"x\"}", "tok");
      t.Join(5000);
      listener.Stop();
      Assert.Equal("{\"reason\":\"x\"}", body);
      Assert.Equal("Bearer tok", auth);
      Assert.Equal("tok", token);
      Assert.Equal(401, reply.Status);
      // A 401 still returns its status and error body instead of throwing.
      Assert.Contains("bad_token", reply.Body);
      // Nothing listens on a just-released port, so the failed connection gives Status 0.
      Assert.Equal(0, new HttpTransport().Send("http://127.0.0.1:" + FreePort() + "/", null, null).Status);
    }

    [Theory]
    [InlineData("https://example.com", "https://example.com/")]
    [InlineData("http://127.0.0.1:8787", "http://127.0.0.1:8787/")]
    [InlineData("http://example.com/", null)]
    [InlineData("https://example.com/?a=1", null)]
    [InlineData("https://example.com/#x", null)]
    [InlineData("https://u:p@example.com/", null)]
    public void NormalizeServer_Rules(string url, string expected) {
      Assert.Equal(expected, AgentInfo.NormalizeServer(url));
    }

    [Theory]
    [InlineData("gpg-123456", "GPG-123456")]
    [InlineData(" GPG 12-34 56 ", "GPG-123456")]
    [InlineData("123456", "GPG-123456")]
    [InlineData("GPG-1234567", null)]
    [InlineData("ABC-123456", null)]
    public void NormalizePairingCode_Rules(string code, string expected) {
      Assert.Equal(expected, Ids.NormalizePairingCode(code));
    }
  }
}
