/*
 * Stores the agent identity in a JSON file: installation id, preferred GPU, and a server-bound
 * agent id and secret. The secret is encrypted through ISecretProtector and stored as base64. Load
 * reads the file for one server address. Save rewrites the whole file through a temporary copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenleFen {
  /// <summary>Gizli alanı korur/açar. Windows varsayılanı DPAPI.</summary>
  public interface ISecretProtector {
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);   // yoksa CryptographicException / FormatException
  }

  /// <summary>CurrentUser kapsamlı DPAPI. Başka hesapta/bilgisayarda çözümlenemez.</summary>
  public sealed class DpapiProtector : ISecretProtector {
    /// <summary>
    /// These entropy bytes must match between Protect and Unprotect. With different bytes stored
    /// secrets fail to decrypt, and Load then drops them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenleFen|v1");
    public byte[] Protect(byte[] d) { return ProtectedData.Protect(d, Entropy, DataProtectionScope.CurrentUser); }
    public byte[] Unprotect(byte[] d) { return ProtectedData.Unprotect(d, Entropy, DataProtectionScope.CurrentUser); }
  }

  /// <summary>
  /// agent.json: installation_id + agent_id/secret (secret korunmuş olarak).
  /// Bozuk ya da okunamaz dosya: sessizce yok sayılır, Agent yeniden kayda gider.
  /// </summary>
  public sealed class CredentialStore {
    private readonly string path;
    private readonly ISecretProtector protector;
    private string secret;

    public string InstallationId { get; private set; }
    public string AgentId { get; private set; }
    public string Server { get; private set; }
    public string PreferredGpuId { get; set; }

    public CredentialStore(string filePath, ISecretProtector p) {
      path = filePath;
      protector = p;
    }

    public static string DefaultPath() {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          @"RenmeBex\Agent\agent.json");
    }

    /// <summary>
    /// An id without a decryptable, well-formed secret counts as no credentials.
    /// </summary>
    public bool HasCredentials { get { return Ids.IsAgentId(AgentId) && Ids.IsSecret(secret); } }
    public string Secret { get { return secret; } }

    public void Load(string server) {
      // Identity fields are reset first, so a missing or unreadable file leaves none.
      // PreferredGpuId is not reset.
      InstallationId = null; AgentId = null; secret = null;
      var d = File.Exists(path) ? Json.Read(File.ReadAllText(path, Encoding.UTF8)) : null;
      if (d != null) {
        InstallationId = Json.Str(d, "installation_id");
        PreferredGpuId = Json.Str(d, "gpu");
        // Kimlik, sunucuya ÖZGÜ. Başka sunucu = başka adlandırma alanı: kimlik devrolmaz.
        if (Json.Str(d, "server") == server) {
          AgentId = Json.Str(d, "agent_id");
          Server = server;
          var b64 = Json.Str(d, "secret");
          try {
            if (b64 != null)
              secret = Encoding.UTF8.GetString(protector.Unprotect(Convert.FromBase64String(b64)));
          } catch {
            secret = null;            // başka bilgisayara taşınmış / bozulmuş: temiz geç
          }
        }
      }
      // A fresh installation id is generated here but only written on the next Save.
      if (string.IsNullOrEmpty(InstallationId)) InstallationId = Ids.NewInstallationId();
    }

    public void SetCredentials(string server, string agentId, string agentSecret) {
      Server = server; AgentId = agentId; secret = agentSecret;
      Save();
    }

    public void Clear() {
      AgentId = null; secret = null;
      Save();
    }

    public void Save() {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      var o = new Dictionary<string, object> {
        { "installation_id", InstallationId },
        { "gpu", PreferredGpuId ?? "" }
      };
      // Credentials are written only when valid, so Clear removes them by saving without them.
      if (HasCredentials) {
        o["server"] = Server;
        o["agent_id"] = AgentId;
        o["secret"] = Convert.ToBase64String(protector.Protect(Encoding.UTF8.GetBytes(secret)));
      }
      // The file is written to ".tmp" and then moved over the old one. Between the delete and the
      // move, only the temporary file exists.
      var tmp = path + ".tmp";
      File.WriteAllText(tmp, Json.Write(o), new UTF8Encoding(false));
      if (File.Exists(path)) File.Delete(path);
      File.Move(tmp, path);
    }
  }
}
