using System;
using System.Text.RegularExpressions;

namespace RenleFen {
  /// <summary>Sabitler ve sınır doğrulaması — UI'dan bağımsız, test edilebilir.</summary>
  public static class AgentInfo {
    public const string Version = "0.1.0";
    public const string DefaultServer = "https://www.renmebex.com/";
    public const string ProtocolScheme = "renlefen";
    public const string DevServerEnv = "RENLEFEN_SERVER";

    /// <summary>Sunucu taban adresi: https (yalnız localhost için http serbest).
    /// Sorgu, parça veya kullanıcı bilgisi içeren adres reddedilir; sonda '/' yoksa eklenir.</summary>
    public static string NormalizeServer(string url) {
      if (string.IsNullOrWhiteSpace(url)) return null;
      Uri u;
      if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return null;
      // Loopback hosts, including the name localhost, are the only ones allowed plain http.
      bool loop = u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
      if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && loop)) return null;
      // Query, fragment and user info are rejected rather than stripped, so a stray credential in
      // the URL is never silently used.
      if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment) || !string.IsNullOrEmpty(u.UserInfo)) return null;
      var b = u.GetLeftPart(UriPartial.Path);
      return b.EndsWith("/") ? b : b + "/";
    }

    /// <summary>Ortam değişkeni geçerli bir adres veriyorsa o, değilse varsayılan sunucu.</summary>
    public static string ResolveServer() {
      // An invalid or unset variable falls back silently to the default.
      return NormalizeServer(Environment.GetEnvironmentVariable(DevServerEnv)) ?? DefaultServer;
    }
  }

  /// <summary>Sunucunun ürettiği kimlik biçimleri.</summary>
  public static class Ids {
    // Belirsiz karakterler (0, 1, I, O) dışarıda bırakılmış alfabe
    private static readonly Regex AgentIdRx = new Regex("^GPG-[2-9A-HJ-NP-Z]{5}-[2-9A-HJ-NP-Z]{4}$");
    /// <summary>
    /// Eight digits followed by a six-character code from the same reduced alphabet.
    /// </summary>
    private static readonly Regex SessionIdRx = new Regex("^SES-[0-9]{8}-[2-9A-HJ-NP-Z]{6}$");
    /// <summary>
    /// Lowercase hex only; an uppercase secret is rejected.
    /// </summary>
    private static readonly Regex SecretRx = new Regex("^[a-f0-9]{64}$");
    /// <summary>
    /// 43 URL-safe Base64 characters with no padding.
    /// </summary>
    private static readonly Regex LinkTokenRx = new Regex("^[A-Za-z0-9_-]{43}$");

    public static bool IsAgentId(string s) { return s != null && AgentIdRx.IsMatch(s); }
    public static bool IsSessionId(string s) { return s != null && SessionIdRx.IsMatch(s); }
    public static bool IsSecret(string s) { return s != null && SecretRx.IsMatch(s); }
    public static bool IsLinkToken(string s) { return s != null && LinkTokenRx.IsMatch(s); }

    /// <summary>"GPG 123456" / "gpg-123456" → "GPG-123456"; geçersizse null.</summary>
    public static string NormalizePairingCode(string s) {
      if (s == null) return null;
      // Only a leading "gpg" is removed, in any case; "GPG 12-34 56" becomes "123456".
      var d = Regex.Replace(s.Trim(), "^gpg", "", RegexOptions.IgnoreCase);
      d = Regex.Replace(d, @"[\s-]", "");
      if (!Regex.IsMatch(d, "^[0-9]{6}$")) return null;
      return "GPG-" + d;
    }

    public static string NewInstallationId() { return Guid.NewGuid().ToString("D"); } // küçük harf, 36
  }
}
