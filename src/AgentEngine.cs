/*
 * Registers the agent with the server, picks a GPU, pairs it with a test session by code or link,
 * and then runs a background thread that reads sensor snapshots, queues them and sends them in
 * batches. Pair performs registration and GPU discovery itself, so callers only pick PairWithCode
 * or PairWithLink. The UI thread and the worker share three things: the pending queue, guarded by
 * sync; the lazily created sensor source, guarded by srcLock; and the volatile worker and stopFlag
 * fields used to stop the thread. StateChanged and Log run on whichever thread raised them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RenleFen {
  public enum AgentState { Idle, Pairing, Streaming, Error }

  /// <summary>
  /// Kayıt, eşleme ve örnek gönderen yayın iş parçacığı.
  /// Gönderim hatalarında geri çekilerek yeniden dener; terminal hatada akışı bitirir.
  /// </summary>
  public sealed class AgentEngine : IDisposable {
    private readonly ApiClient api;
    private readonly CredentialStore creds;
    private readonly Func<ISensorSource> sourceFactory;
    private ISensorSource source;
    private readonly bool demo;
    private GpuInfo gpu;
    private IList<GpuInfo> gpus = new List<GpuInfo>();
    /// <summary>
    /// Loop compares this field with its own thread after each send, so clearing or replacing it
    /// tells an older worker to leave without touching shared state.
    /// </summary>
    private volatile Thread worker;
    private volatile bool stopFlag;
    private string sessionToken, sessionId;
    /// <summary>
    /// Holds samples the server has not yet accepted, oldest first. Loop caps it at 120, and it is
    /// only touched under sync.
    /// </summary>
    private readonly Queue<Dictionary<string, object>> pending = new Queue<Dictionary<string, object>>();
    private readonly object sync = new object();
    private readonly object srcLock = new object();

    /// <summary>
    /// Creates the source on first use so UI calls and the worker share one instance. Dispose nulls
    /// it under the same lock, so a call after Dispose would build a new one.
    /// </summary>
    private ISensorSource Src() {
      lock (srcLock) { if (source == null) source = sourceFactory(); return source; }
    }

    public event Action<AgentState, string> StateChanged;
    public event Action<GpuSnapshot> SnapshotRead;
    public event Action<string> Log;

    public AgentState State { get; private set; }
    public string StatusText { get; private set; }
    public string SessionId { get { return sessionId; } }
    public GpuInfo Gpu { get { return gpu; } }
    public IList<GpuInfo> Gpus { get { return gpus; } }
    public string AgentId { get { return creds.AgentId; } }
    public int SentSamples { get; private set; }
    public int IntervalMs { get; set; }
    public string UpdateNotice { get; private set; }

    public AgentEngine(ApiClient api, CredentialStore creds, Func<ISensorSource> sourceFactory, bool demoMode = false) {
      this.api = api; this.creds = creds; this.sourceFactory = sourceFactory; demo = demoMode;
      IntervalMs = 1000;
      State = AgentState.Idle;
      StatusText = "Bağlı değil";
    }

    /// <summary>
    /// The handler is copied to a local so an unsubscribe between the check and the call cannot
    /// make it null.
    /// </summary>
    private void Say(string s) { var h = Log; if (h != null) h(DateTime.Now.ToString("HH:mm:ss") + "  " + s); }

    private void Set(AgentState st, string text) {
      State = st; StatusText = text;
      Say(text);
      var h = StateChanged; if (h != null) h(st, text);
    }

    /// <summary>Sensör kaynağından kartları bulur, Windows ekran kaydıyla zenginleştirir
    /// ve uygun olanı seçer. Çağıran iş parçacığı engellenebilir.</summary>
    public IList<GpuInfo> DiscoverGpus() {
      // Replaces the whole list. gpu may end up null when nothing is found, which Pair reports as
      // an error.
      gpus = Src().Discover();
      var regs = WindowsDisplayRegistry.Read();
      foreach (var g in gpus) WindowsDisplayRegistry.Enrich(g, regs);
      gpu = SensorMapper.Choose(gpus, creds.PreferredGpuId);
      return gpus;
    }

    /// <summary>Kullanıcı listeden kart seçtiğinde; tercih bir sonraki açılışta da geçerli.</summary>
    public void SelectGpu(string id) {
      // Only ids from the last discovery are accepted, and an unknown id is ignored. A failed Save
      // is swallowed, so the choice still applies for this run.
      var g = gpus.FirstOrDefault(x => x.Id == id);
      if (g == null) return;
      gpu = g;
      creds.PreferredGpuId = id;
      try { creds.Save(); } catch { }
    }

    public GpuSnapshot ReadOnce() { var g = gpu; return g == null ? null : Src().Read(g); }
    public string Diagnostics() { return Src().Diagnostics(); }

    /// <summary>Varsa Hello, yoksa Register. Açıklamalıysa kullanıcı iletisi, değilse null.</summary>
    public string EnsureRegistered() {
      // Load keeps only credentials saved for this exact server, so a different server address
      // leads straight to Register.
      creds.Load(api.Server);
      if (creds.HasCredentials) {
        var h = api.Hello(creds.AgentId, creds.Secret);
        if (h.Ok) {
          UpdateNotice = Json.Bool(h.Data, "update_available")
            ? "Yeni RenleFen sürümü var: " + h.Get("agent_latest") : null;
          return null;
        }
        if (h.Error == "agent_revoked")
          return "Bu Agent kurulumu RenmeBex tarafından iptal edilmiş. Destek için iletişime geçin.";
        if (h.Error == "agent_outdated")
          return "RenleFen sürümü çok eski; lütfen güncelleyin.";
        if (h.Error != "bad_credentials")
          return h.Message ?? "Sunucuya ulaşılamadı.";
        // bad_credentials: bu sunucuda kayıt yok → aşağıda yeniden kaydet.
        Say("Kayıtlı kimlik sunucuda geçersiz; yeniden kayıt yapılıyor.");
        // The saved file keeps the installation id but loses agent id and secret, so Register
        // below reuses the same installation id.
        creds.Clear();
      }
      var r = api.Register(creds.InstallationId, Environment.OSVersion.VersionString);
      if (!r.Ok) return r.Message ?? "Kayıt yapılamadı.";
      var id = r.Get("agent_id");
      var secret = r.Get("agent_secret");
      // The issued id and secret are checked against the expected formats before they are
      // persisted.
      if (!Ids.IsAgentId(id) || !Ids.IsSecret(secret)) return "Sunucudan geçersiz kimlik geldi.";
      creds.SetCredentials(api.Server, id, secret);
      Say("Kayıt tamam: Agent ID " + id);
      return null;
    }

    public string PairWithCode(string code) {
      // For example, "gpg 123 456" loses its "gpg" prefix, then its spaces, giving "123456", which
      // becomes "GPG-123456".
      var c = Ids.NormalizePairingCode(code);
      if (c == null) return "Kod biçimi: GPG-123456 (6 rakam).";
      return Pair(c, null, null);
    }

    public string PairWithLink(string link) {
      string sid, tok;
      if (!DeepLink.TryParse(link, out sid, out tok))
        return "Bağlantı geçersiz. Test sayfasından yeniden \"Agent'ı Aç ve Bağla\" deyin ya da kodu yazın.";
      return Pair(null, sid, tok);
    }

    /// <summary>
    /// Either code or the sid/token pair is set. ApiClient.Pair sends pairing_code when code is
    /// non-null and session_id plus link_token otherwise.
    /// </summary>
    private string Pair(string code, string sid, string token) {
      // Yeni bir eşleme geldiyse önceki akışı burada kapat.
      StopStreaming("replaced", notifyServer: false);
      Set(AgentState.Pairing, "Bağlanıyor…");
      var err = EnsureRegistered();
      if (err != null) { Set(AgentState.Error, err); return err; }
      if (gpu == null) DiscoverGpus();
      if (gpu == null) {
        Set(AgentState.Error, "Ekran kartı sensörü bulunamadı. Sürücü kurulu mu? (Sensör tanı ekranına bakın.)");
        return "Ekran kartı sensörü bulunamadı. Sürücü kurulu mu? (Sensör tanı ekranına bakın.)";
      }
      var r = api.Pair(creds.AgentId, creds.Secret, code, sid, token, gpu, demo);
      if (!r.Ok) { var m = r.Message ?? r.Error; Set(AgentState.Error, m); return m; }
      sessionToken = r.Get("session_token");
      sessionId = r.Get("session_id");
      // Clamps the server interval, for example 200 to 500 and 8000 to 5000. A missing or
      // non-integer value gives 1000.
      IntervalMs = Math.Max(500, Math.Min(5000, Json.Int(r.Data, "ingest_interval_ms", 1000)));
      if (!Ids.IsSecret(sessionToken)) { Set(AgentState.Error, "Sunucudan geçersiz oturum jetonu."); return "Sunucudan geçersiz oturum jetonu."; }
      // Drops samples left from an earlier session so they are not sent under the new token.
      lock (sync) pending.Clear();
      SentSamples = 0;
      stopFlag = false;
      worker = new Thread(Loop) { IsBackground = true, Name = "RenleFen akış" };
      worker.Start();
      Set(AgentState.Streaming, "RenleFen Bağlandı — " + sessionId);
      return null;
    }

    /// <summary>
    /// Each pass reads one snapshot, may send a batch, then sleeps out the rest of IntervalMs.
    /// Reading continues at that pace even while sends are backed off.
    /// </summary>
    private void Loop() {
      int failed = 0;
      DateTime nextSend = DateTime.UtcNow;
      while (!stopFlag) {
        var t0 = DateTime.UtcNow;
        GpuSnapshot snap = null;
        // A sensor exception is logged and the pass continues without a sample.
        try { snap = Src().Read(gpu); } catch (Exception ex) { Say("Sensör okunamadı: " + ex.Message); }
        if (snap != null) {
          var h = SnapshotRead; if (h != null) h(snap);
          // Snapshots with no values still reach SnapshotRead but are not queued. Past 120 queued
          // samples the oldest are dropped.
          if (snap.HasAny)
            lock (sync) { pending.Enqueue(snap.ToSample()); while (pending.Count > 120) pending.Dequeue(); }
        }
        if (DateTime.UtcNow >= nextSend) {
          List<Dictionary<string, object>> batch;
          // The batch holds up to the 50 oldest samples. Ingest runs outside the lock.
          lock (sync) batch = pending.Take(50).ToList();
          if (batch.Count > 0) {
            var r = api.Ingest(sessionToken, batch);
            // A send that outlasted StopStreaming's join belongs to a stopped or replaced worker;
            // it leaves the queue, counters and state to the current one.
            if (worker != Thread.CurrentThread) return;
            if (r.Ok) {
              // Only this thread enqueues, so nothing is added during Ingest and the first
              // batch.Count entries are exactly the batch. The Count check covers a Clear made by
              // Pair.
              lock (sync) for (int i = 0; i < batch.Count && pending.Count > 0; i++) pending.Dequeue();
              SentSamples += batch.Count;
              if (failed > 0) Set(AgentState.Streaming, "Bağlantı yeniden kuruldu — " + sessionId);
              failed = 0;
            } else if (r.IsTerminal) {
              // Kapanmış oturuma tekrar denemenin anlamı yok; yeni test için sayfadan bağlanılır.
              var msg = (r.Error == "link_ended" || r.Error == "session_closed")
                ? "Test oturumu bitti. Yeni test için sayfadan yeniden bağlanın."
                : (r.Message ?? r.Error);
              // With the token cleared, a later StopStreaming neither calls End nor announces Idle
              // again.
              sessionToken = null;
              Set(AgentState.Idle, msg);
              return;      // akış sona erdi
            } else {
              // failed counts consecutive retryable failures. The status is shown on the first
              // failure and then on every tenth.
              failed++;
              if (failed == 1 || failed % 10 == 0)
                Set(AgentState.Streaming, "Gönderilemedi, yeniden deneniyor… (" + (r.Message ?? r.Error) + ")");
              // En fazla 15 sn beklemeli geri çekilme; kuyruk 120 örnekle sınırlı olduğu için sınırsız büyümez.
              nextSend = DateTime.UtcNow.AddMilliseconds(Math.Min(15000, 1000 * Math.Pow(2, Math.Min(4, failed))));
            }
          }
          // During back-off nextSend is left alone, so the back-off wait is not overwritten.
          if (failed == 0) nextSend = DateTime.UtcNow.AddMilliseconds(IntervalMs);
        }
        // IntervalMs aralıklı döngü; durunca 50 ms içinde çık.
        var spent = (int)(DateTime.UtcNow - t0).TotalMilliseconds;
        // Back-off delay: failed 1 gives 2000 ms, 2 gives 4000, 3 gives 8000, and 4 or more gives
        // 16000, capped to 15000.
        var wait = IntervalMs - spent;
        // Sleeps in 50 ms steps with at least one step. For example, IntervalMs 1000 and spent 120
        // give wait 880, which means 18 steps or 900 ms.
        for (int i = 0; i < Math.Max(50, wait) && !stopFlag; i += 50) Thread.Sleep(50);
      }
    }

    /// <summary>Akışı durdurur. notifyServer: oturum varsa sunucuyu da end() ile bilgilendirir
    /// (yeni eşleme öncesi durdururken false).</summary>
    public void StopStreaming(string reason, bool notifyServer) {
      // stopFlag is set first so the worker leaves within about one 50 ms step. The Join is
      // skipped when this runs on the worker itself, for example from a StateChanged handler.
      stopFlag = true;
      var w = worker;
      if (w != null && w != Thread.CurrentThread) w.Join(3000);
      worker = null;
      // End is attempted only while a session token exists, and any exception is swallowed.
      if (notifyServer && sessionToken != null) {
        try { api.End(sessionToken, reason); } catch { }
      }
      // Idle is announced only if a session was active.
      if (sessionToken != null) {
        sessionToken = null;
        Set(AgentState.Idle, "Bağlantı kesildi.");
      }
    }

    public void Dispose() {
      StopStreaming("agent_closed", notifyServer: true);
      // The source is disposed under srcLock so it cannot race a concurrent Src() call.
      lock (srcLock) { if (source != null) { source.Dispose(); source = null; } }
    }
  }
}
