/*
 * Window that drives an AgentEngine: buttons and the card combo call into the engine, and engine
 * events and a one-second timer push status, readings and log lines back. Run queues work that
 * touches the network or sensors on the thread pool, and results return to the window thread
 * through Ui, which posts with BeginInvoke and drops calls once the handle is gone. On Load the
 * order is registration, card discovery, filling the list, then pairing with the startup link if
 * there is one. The timer polls readings only while not streaming, and the reading flag stops
 * polls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RenleFen {
  /// <summary>Agent penceresi: durum, kart listesi, canlı okumalar, eşleme, sensör tanı ve günlük.
  /// Ağa ya da sensöre dokunan çağrılar pencerenin iş parçacığı dışında çalışır.</summary>
  public sealed class MainForm : Form {
    private readonly AgentEngine engine;
    private readonly string link;
    private readonly Label status = new Label(), agent = new Label(), session = new Label(), readings = new Label();
    private readonly ComboBox gpuList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox code = new TextBox();
    private readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
    /// <summary>
    /// filling keeps SelectGpu from firing while FillGpus refills the combo; discovered lets
    /// ShowReadings tell "no card found" apart from "not discovered yet".
    /// </summary>
    private bool filling, discovered;
    /// <summary>
    /// Volatile because the timer sets it on the window thread and a pool thread clears it.
    /// </summary>
    private volatile bool reading;

    public MainForm(AgentEngine engine, string link) {
      this.engine = engine;
      this.link = link;
      Text = "RenleFen " + AgentInfo.Version;
      ClientSize = new Size(560, 430);
      var connect = new Button { Text = "Bağlan" };
      var disconnect = new Button { Text = "Bağlantıyı kes" };
      var diag = new Button { Text = "Sensör tanı" };
      Place(status, 10, 10, 540);
      Place(agent, 10, 34, 540);
      Place(session, 10, 58, 540);
      Place(new Label { Text = "Ekran kartı:" }, 10, 87, 90);
      Place(gpuList, 100, 84, 450);
      Place(readings, 10, 114, 540);
      readings.Height = 40;
      Place(new Label { Text = "Eşleme kodu:" }, 10, 163, 90);
      Place(code, 100, 160, 150);
      Place(connect, 260, 158, 90);
      Place(disconnect, 355, 158, 110);
      Place(diag, 470, 158, 80);
      Place(log, 10, 195, 540);
      log.Height = 225;
      AcceptButton = connect;

      // The code text is captured on the window thread before Run, so the worker never touches the
      // TextBox.
      connect.Click += delegate { var c = code.Text; Run(() => Tell(engine.PairWithCode(c))); };
      disconnect.Click += delegate { Run(() => engine.StopStreaming("user_stopped", notifyServer: true)); };
      diag.Click += delegate { Run(() => { var t = engine.Diagnostics(); Ui(() => ShowDiagnostics(t)); }); };
      gpuList.SelectedIndexChanged += delegate {
        var g = gpuList.SelectedItem as GpuInfo;
        // Clearing and refilling the list in FillGpus also raises this event; the filling check
        // keeps those changes from reaching the engine.
        if (!filling && g != null) engine.SelectGpu(g.Id);
      };
      engine.Log += s => Ui(() => log.AppendText(s + Environment.NewLine));
      engine.StateChanged += (st, t) => Ui(ShowStatus);
      engine.SnapshotRead += s => Ui(() => ShowReadings(s));
      timer.Tick += delegate {
        ShowStatus();
        // While streaming, readings come through SnapshotRead, so polling is skipped; a poll still
        // running also makes this tick skip.
        if (engine.State == AgentState.Streaming || reading) return;
        reading = true;
        Run(() => {
          // finally clears the flag even if ReadOnce throws, so a failed read does not stop
          // polling; Run logs the exception.
          try { var s = engine.ReadOnce(); Ui(() => ShowReadings(s)); } finally { reading = false; }
        });
      };
      Load += delegate {
        ShowStatus();
        // Önce kayıt (agent.json ve kayıtlı kart tercihi onunla yüklenir), sonra kartlar, sonra bağlantı.
        Run(() => {
          Tell(engine.EnsureRegistered());
          Ui(ShowStatus);
          engine.DiscoverGpus();
          Ui(FillGpus);
          if (link != null) Tell(engine.PairWithLink(link));
        });
        // The timer starts before the background work finishes; until FillGpus sets discovered, a
        // null reading leaves the label empty.
        timer.Start();
      };
      FormClosing += delegate { timer.Stop(); };
    }

    private void Place(Control c, int x, int y, int width) {
      c.SetBounds(x, y, width, c.Height);
      Controls.Add(c);
    }

    private void ShowStatus() {
      status.Text = "Durum: " + engine.StatusText;
      agent.Text = "Agent ID: " + (engine.AgentId ?? "—") + (engine.UpdateNotice != null ? "    " + engine.UpdateNotice : "");
      session.Text = engine.State == AgentState.Streaming
        ? "Oturum: " + engine.SessionId + "    Gönderilen örnek: " + engine.SentSamples : "";
    }

    private void FillGpus() {
      filling = true;
      gpuList.Items.Clear();
      foreach (var g in engine.Gpus) gpuList.Items.Add(g);
      gpuList.SelectedItem = engine.Gpu;
      filling = false;
      discovered = true;
    }

    private void ShowReadings(GpuSnapshot s) {
      if (s == null) {
        // A null snapshot shows the driver hint only after discovery found no card; otherwise the
        // label is cleared.
        readings.Text = discovered && engine.Gpu == null
          ? "Ekran kartı sensörü bulunamadı. Sürücü kurulu mu? (Sensör tanı ekranına bakın.)" : "";
        return;
      }
      var parts = new List<string>();
      // Null values are skipped; "0.#" keeps one decimal in the current culture, so 71.46 shows as
      // "71.5" (or "71,5" where the comma is the separator).
      Action<string, double?, string> add = (n, v, unit) => { if (v != null) parts.Add(n + " " + v.Value.ToString("0.#") + " " + unit); };
      add("Sıcaklık", s.Temperature, "°C");
      add("Sıcak nokta", s.Hotspot, "°C");
      add("VRAM", s.VramTemperature, "°C");
      add("Yük", s.Utilization, "%");
      add("Güç", s.Power, "W");
      add("Çekirdek", s.CoreClock, "MHz");
      add("Bellek", s.MemoryClock, "MHz");
      add("Fan", s.Fan, "%");
      add("Fan", s.FanRpm, "rpm");
      // If every value was null, a single "could not read" message is shown instead of an empty
      // line.
      readings.Text = parts.Count > 0 ? string.Join("   ", parts) : "Sensör değeri okunamadı.";
    }

    private void ShowDiagnostics(string text) {
      var f = new Form { Text = "Sensör tanı", ClientSize = new Size(560, 360) };
      var box = new TextBox {
        Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
        Font = new Font(FontFamily.GenericMonospace, 9), Text = text
      };
      f.Controls.Add(box);
      f.Shown += delegate { box.Select(0, 0); };
      // Shown modeless with this window as owner, so the main window keeps working and can open
      // more dumps.
      f.Show(this);
    }

    /// <summary>Motorun bir iletisi (null değilse) kullanıcıya gösterilir.</summary>
    private void Tell(string message) {
      // The MessageBox is posted to the window thread, with this form as owner.
      if (message != null) Ui(() => MessageBox.Show(this, message, "RenleFen"));
    }

    /// <summary>Pencerenin iş parçacığı dışında çalıştırır; hata günlüğe gider, pencere açık kalır.</summary>
    private void Run(Action a) {
      ThreadPool.QueueUserWorkItem(delegate {
        // Any exception from the action is caught here and only its message is logged, so a pool
        // thread failure does not end the process.
        try { a(); } catch (Exception ex) { Ui(() => log.AppendText("Hata: " + ex.Message + Environment.NewLine)); }
      });
    }

    private void Ui(Action a) {
      // The handle can still go away between the check and BeginInvoke; the
      // InvalidOperationException is swallowed and the call is dropped.
      try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { }
    }
  }
}
