/*
 * Turns each server operation into an ApiResult. The body is serialized to JSON and sent through
 * the transport, then the reply is parsed as an {ok, error, message} envelope. Call first uses the
 * api/gpu-test path, and if a reachable server answers without a JSON object it retries once in
 * the index.php route form. Once that works, it keeps using the route form for this instance.
 * Status 0 becomes the error "network" and a non-JSON body becomes "bad_response". The op methods
 * only assemble bodies, and Ingest and End pass the session token as bearer.
 */
using System;
using System.Collections.Generic;

namespace RenleFen {
  /// <summary>Sunucu yanıtı: { ok, ... } zarfı çözülmüş hali.</summary>
  public sealed class ApiResult {
    /// <summary>true: ağ/TLS hatası — sonuç bilinmiyor.</summary>
    public bool IsNetworkError => Status == 0;

    /// <summary>
    /// Ok is true only when the envelope's "ok" is a real JSON true.
    /// </summary>
    public bool Ok;
    public int Status;
    public string Error;       // sunucu hata kodu: bad_credentials, agent_revoked, …
    public string Message;     // kullanıcıya dönük Türkçe anlam (varsa)
    public Dictionary<string, object> Data;

    public string Get(string k) { return Json.Str(Data, k); }

    /// <summary>Yeniden denemenin anlamı kalmayan terminal hatalar.</summary>
    public bool IsTerminal =>
      Error == "link_ended" || Error == "session_closed" || Error == "agent_revoked" ||
      Error == "bad_token" || Error == "bad_credentials" || Error == "agent_outdated";
  }

  /// <summary>
  /// Agent API istemcisi. Önce /api/gpu-test/* yolunu dener; JSON gelmezse
  /// /index.php?route=…/api&amp;op=* biçimine geçer ve işe yararsa onda kalır.
  /// İş kuralı yok: yalnız taşır ve zarfları çözer. Denemeyi ÇAĞIRAN sınıf yapar.
  /// </summary>
  public sealed class ApiClient {
    private readonly string server;
    private readonly IHttpTransport http;
    /// <summary>
    /// Once set to true it stays true for this instance.
    /// </summary>
    private bool useRouteForm;

    public ApiClient(string serverBase, IHttpTransport transport) {
      server = AgentInfo.NormalizeServer(serverBase);
      if (server == null) throw new ArgumentException("Geçersiz sunucu adresi (https gerekir): " + serverBase);
      // A null transport falls back to HttpTransport.
      http = transport ?? new HttpTransport();
    }

    public string Server { get { return server; } }

    private string Url(string op, bool routeForm) {
      return routeForm
        ? server + "index.php?route=extension/module/renmebex_gputest/api&op=" + op
        : server + "api/gpu-test/" + op;
    }

    public ApiResult Call(string op, Dictionary<string, object> body, string bearer) {
      // A null body yields null JSON, which the transport sends as a GET.
      var json = body == null ? null : Json.Write(body);
      var r = http.Send(Url(op, useRouteForm), json, bearer);
      var data = Json.Read(r.Body);
      // Kısa yol boş/JSON olmayan yanıt verdiyse route biçimini bir kez dene;
      // işe yararsa bundan sonra hep onu kullan.
      if (!useRouteForm && r.Status != 0 && data == null) {
        var r2 = http.Send(Url(op, true), json, bearer);
        var d2 = Json.Read(r2.Body);
        if (d2 != null) { useRouteForm = true; r = r2; data = d2; }
      }
      // Data is kept on failures too, so callers can read extra fields from error replies.
      var res = new ApiResult { Status = r.Status, Data = data };
      if (r.Status == 0) {
        res.Error = "network";
        res.Message = "Sunucuya ulaşılamadı. İnternet bağlantınızı kontrol edin. (" + r.NetworkError + ")";
        return res;
      }
      if (data == null) {
        res.Error = "bad_response";
        res.Message = "Sunucudan beklenmeyen yanıt (HTTP " + r.Status + ").";
        return res;
      }
      res.Ok = Json.Bool(data, "ok");
      // A failed envelope without an "error" field is reported as "error".
      res.Error = res.Ok ? null : (Json.Str(data, "error") ?? "error");
      res.Message = Json.Str(data, "message");
      return res;
    }

    // ---- Op'lar ----

    public ApiResult Config() {
      // No body and no token, so this goes out as an unauthenticated GET.
      return Call("agent/config", null, null);
    }

    /// <summary>Etkileşimsiz kayıt: kurulum kimliği, sürüm ve işletim sistemi gönderilir.</summary>
    public ApiResult Register(string installationId, string os) {
      return Call("agent/register", new Dictionary<string, object> {
        { "installation_id", installationId },
        { "agent_version", AgentInfo.Version },
        { "os", os ?? "" }
      }, null);
    }

    public ApiResult Hello(string agentId, string secret) {
      return Call("agent/hello", new Dictionary<string, object> {
        { "agent_id", agentId }, { "agent_secret", secret }, { "agent_version", AgentInfo.Version }
      }, null);
    }

    public ApiResult Pair(string agentId, string secret, string pairingCode, string sessionId,
                          string linkToken, GpuInfo gpu, bool demo) {
      var b = new Dictionary<string, object> {
        { "agent_id", agentId }, { "agent_secret", secret }, { "agent_version", AgentInfo.Version }
      };
      // A pairing code takes precedence; otherwise session id and link token are sent.
      if (pairingCode != null) b["pairing_code"] = pairingCode;
      else { b["session_id"] = sessionId; b["link_token"] = linkToken; }
      if (gpu != null) {
        b["gpu_name"] = gpu.Name ?? "";
        var gi = new Dictionary<string, object> {
          { "vendor", gpu.Vendor ?? "" }, { "name", gpu.Name ?? "" }
        };
        // Unknown details, such as an empty driver, VramMb 0 or an empty device id, are left out
        // rather than sent empty.
        if (!string.IsNullOrEmpty(gpu.DriverVersion)) gi["driver"] = gpu.DriverVersion;
        if (gpu.VramMb > 0) gi["vram_mb"] = gpu.VramMb;
        if (!string.IsNullOrEmpty(gpu.DeviceId)) gi["device_id"] = gpu.DeviceId;
        b["gpu_info"] = gi;
      }
      // The demo flag is sent only when true.
      if (demo) b["demo"] = true;
      return Call("agent/pair", b, null);
    }

    public ApiResult Ingest(string sessionToken, IList<Dictionary<string, object>> samples) {
      return Call("agent/ingest", new Dictionary<string, object> {
        { "samples", samples }
      }, sessionToken);
    }

    public ApiResult End(string sessionToken, string reason) {
      return Call("agent/end", new Dictionary<string, object> { { "reason", reason } }, sessionToken);
    }
  }
}
