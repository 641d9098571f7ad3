using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenleFen {
  public static class Program {
    /// <summary>Argümanlar: renlefen://pair?… bağlantısı (test sayfasından) ve --demo.</summary>
    [STAThread]
    public static void Main(string[] args) {
      var link = args.FirstOrDefault(a => a.StartsWith(AgentInfo.ProtocolScheme + ":", StringComparison.OrdinalIgnoreCase));
      var demo = args.Contains("--demo");
      RegisterScheme();
      Application.EnableVisualStyles();
      var api = new ApiClient(AgentInfo.ResolveServer(), null);
      var creds = new CredentialStore(CredentialStore.DefaultPath(), new DpapiProtector());
      // Pencere kapanınca Dispose süren oturumu agent_closed ile bitirir.
      using (var engine = new AgentEngine(api, creds, () => new LhmSensorSource(), demo))
        Application.Run(new MainForm(engine, link));
    }

    /// <summary>Test sayfasındaki "Agent'ı Aç ve Bağla" bağlantısı bu programı açsın diye
    /// renlefen: şeması geçerli kullanıcı için kaydedilir.</summary>
    private static void RegisterScheme() {
      try {
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + AgentInfo.ProtocolScheme)) {
          k.SetValue("", "URL:RenleFen");
          k.SetValue("URL Protocol", "");
          using (var c = k.CreateSubKey(@"shell\open\command"))
            c.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
        }
      } catch { }   // kayıt yapılamasa da kod ile eşleme çalışır
    }
  }
}
