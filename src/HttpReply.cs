using System;
using System.IO;
using System.Net;
using System.Text;

namespace RenleFen {
  /// <summary>Düz HTTP yanıtı: durum 0 = ağ/TLS hatası.</summary>
  public sealed class HttpReply {
    /// <summary>
    /// 0 means no HTTP response arrived at all; callers test Status == 0 rather than NetworkError
    /// to tell network failure from an HTTP error.
    /// </summary>
    public int Status;
    public string Body;
    public string NetworkError;
  }

  /// <summary>HTTP taşıma: jsonBody null ise GET, değilse POST; bearer varsa jeton başlıklarıyla.</summary>
  public interface IHttpTransport {
    HttpReply Send(string url, string jsonBody, string bearer);
  }

  /// <summary>Windows varsayılanı: HttpWebRequest tabanlı taşıma.</summary>
  public sealed class HttpTransport : IHttpTransport {
    static HttpTransport() {
      // OR-ing keeps whatever protocols the framework already enables and adds TLS 1.2; any
      // failure here is ignored so the type still loads.
      try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
    }

    public HttpReply Send(string url, string jsonBody, string bearer) {
      var r = new HttpReply();
      try {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = jsonBody == null ? "GET" : "POST";
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        // Redirects are not followed, so a 3xx comes back as its own status with whatever body it
        // carries.
        req.AllowAutoRedirect = false;
        req.UserAgent = "RenleFen/" + AgentInfo.Version + " (Windows)";
        req.Accept = "application/json";
        if (!string.IsNullOrEmpty(bearer)) {
          req.Headers["Authorization"] = "Bearer " + bearer;
          // The same token goes out in both headers, so either one can be read on the receiving
          // side.
          req.Headers["X-RenmeBex-Token"] = bearer;
        }
        if (jsonBody != null) {
          var bytes = Encoding.UTF8.GetBytes(jsonBody);
          req.ContentType = "application/json; charset=utf-8";
          req.ContentLength = bytes.Length;
          using (var s = req.GetRequestStream()) { s.Write(bytes, 0, bytes.Length); }
        }
        using (var resp = (HttpWebResponse)req.GetResponse()) {
          Fill(r, resp);
        }
      } catch (WebException wx) {
        var resp = wx.Response as HttpWebResponse;
        if (resp != null) {
          // GetResponse throws on 4xx/5xx; the JSON error body is still read here so the caller
          // sees the server's error code. A body cut off mid-read counts as a network error.
          try { using (resp) Fill(r, resp); }   // HTTP hataları yanıt gövdesiyle gelir
          catch (Exception ex) { r.Status = 0; r.NetworkError = ex.GetType().Name + ": " + ex.Message; }
        } else {
          r.Status = 0;
          r.NetworkError = wx.Status.ToString() + ": " + wx.Message;
        }
      } catch (Exception ex) {
        r.Status = 0;
        r.NetworkError = ex.GetType().Name + ": " + ex.Message;
      }
      return r;
    }

    private static void Fill(HttpReply r, HttpWebResponse resp) {
      r.Status = (int)resp.StatusCode;
      // The body is always decoded as UTF-8, whatever charset the response declares.
      using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
        r.Body = sr.ReadToEnd();
    }
  }
}
