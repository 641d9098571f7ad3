/*
 * Parses pairing links into a session id and token, rejecting any link with a missing, repeated,
 * unknown or malformed parameter.
 */
using System;

namespace RenleFen {
  public static class DeepLink {
    /// <summary>
    /// renlefen://pair?s=SES-YYYYMMDD-XXXXXX&amp;t=&lt;43&gt; → (sessionId, token).
    /// Ayrıştırma katı: eksik/fazla/geçersiz parça → false.
    /// </summary>
    public static bool TryParse(string link, out string sessionId, out string token) {
      sessionId = null; token = null;
      // Input longer than 300 characters is refused before any parsing.
      if (string.IsNullOrWhiteSpace(link) || link.Length > 300) return false;
      var s = link.Trim().Trim('"');                       // tarayıcı tırnağı sarmış olabilir
      var head = AgentInfo.ProtocolScheme + "://pair";
      if (!s.StartsWith(head, StringComparison.OrdinalIgnoreCase)) return false;
      var rest = s.Substring(head.Length);
      if (rest.StartsWith("/")) rest = rest.Substring(1);  // "pair/?" ve "pair?" ikisi de geçerli açılsın
      if (!rest.StartsWith("?")) return false;
      string sid = null, tok = null;
      foreach (var pair in rest.Substring(1).Split('&')) {
        var kv = pair.Split(new[] { '=' }, 2);
        if (kv.Length != 2) return false;
        // Values are percent-decoded before validation. Keys are compared case-sensitively.
        var v = Uri.UnescapeDataString(kv[1]);
        if (kv[0] == "s") { if (sid != null) return false; sid = v; }
        else if (kv[0] == "t") { if (tok != null) return false; tok = v; }
        else return false;                                  // bilinmeyen parça
      }
      // A missing s or t stays null and fails these checks.
      if (!Ids.IsSessionId(sid) || !Ids.IsLinkToken(tok)) return false;
      sessionId = sid; token = tok;
      return true;
    }
  }
}
