/*
 * Provides helpers over JavaScriptSerializer. Read returns null for blank, invalid or non-object
 * JSON, and the getters accept a null dictionary or a missing key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RenleFen {
  /// <summary>İnce JSON katmanı: nesne serileştirme + okuma. Model türü yok — düz sözlükler.</summary>
  public static class Json {
    /// <summary>
    /// Builds a new serializer for each call, allowing up to 4,194,304 characters.
    /// </summary>
    private static JavaScriptSerializer Ser() { return new JavaScriptSerializer { MaxJsonLength = 4194304 }; }

    public static string Write(object o) { return Ser().Serialize(o); }

    public static Dictionary<string, object> Read(string s) {
      if (string.IsNullOrWhiteSpace(s)) return null;
      try { return Ser().DeserializeObject(s) as Dictionary<string, object>; }
      catch { return null; }
    }

    public static string Str(Dictionary<string, object> d, string k) {
      object v;
      return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Only a real JSON true counts, so "true" as a string or 1 gives false.
    /// </summary>
    public static bool Bool(Dictionary<string, object> d, string k) {
      object v;
      return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
    }

    /// <summary>
    /// For example, 1500 or "1500" gives 1500, while 1500.5 fails integer parsing and returns def.
    /// </summary>
    public static int Int(Dictionary<string, object> d, string k, int def) {
      object v;
      int n;
      if (d != null && d.TryGetValue(k, out v) && v != null && int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
        return n;
      return def;
    }
  }
}
