/*
 * Reads display adapter entries from the Windows display device class key under HKEY_LOCAL_MACHINE
 * and uses them to fill gaps in GpuInfo records from another source. Read builds one GpuInfo per
 * numeric subkey and swallows errors both per subkey and for the whole key, so failure means a
 * shorter or empty list. Enrich matches one of those entries to a card by name and copies only
 * fields the card lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace RenleFen {
  /// <summary>Windows ekran bağdaştırıcısı sınıf anahtarı: sürücü sürümü, VRAM ve aygıt kimliği.</summary>
  public static class WindowsDisplayRegistry {
    /// <summary>
    /// The GUID of the Windows display adapter device class.
    /// </summary>
    private const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Her numaralı alt anahtar (0000, 0001, …) bir kart. Anahtar yoksa ya da okunamazsa boş liste.</summary>
    public static IList<GpuInfo> Read() {
      var list = new List<GpuInfo>();
      try {
        using (var cls = Registry.LocalMachine.OpenSubKey(ClassKey)) {
          if (cls == null) return list;
          // Only all-digit subkey names count as adapters; other subkeys are skipped.
          foreach (var name in cls.GetSubKeyNames().Where(n => n.All(char.IsDigit))) {
            try {
              using (var k = cls.OpenSubKey(name)) {
                if (k == null) continue;
                list.Add(new GpuInfo {
                  Name = k.GetValue("DriverDesc") as string,
                  Vendor = k.GetValue("ProviderName") as string,
                  DriverVersion = k.GetValue("DriverVersion") as string,
                  DeviceId = k.GetValue("MatchingDeviceId") as string,
                  VramMb = (int)(MemoryBytes(k) / (1024 * 1024))
                });
              }
            } catch { }   // okunamayan alt anahtar atlanır
          }
        }
      } catch { }
      return list;
    }

    private static long MemoryBytes(RegistryKey k) {
      var q = k.GetValue("HardwareInformation.qwMemorySize");
      // The 64-bit value is used when present and positive; otherwise the 32-bit one is tried.
      if (q is long && (long)q > 0) return (long)q;
      var m = k.GetValue("HardwareInformation.MemorySize");
      // Going through uint reads the DWORD as unsigned, so sizes from 2 GiB up to 4 GiB stay
      // positive.
      if (m is int) return (uint)(int)m;
      var b = m as byte[];
      // Binary form: the first four bytes are read as an unsigned 32-bit number; shorter data
      // gives 0.
      return b != null && b.Length >= 4 ? BitConverter.ToUInt32(b, 0) : 0;
    }

    /// <summary>Adı eşleşen kayıt (büyük/küçük harf ve dış boşluklar önemsiz) yalnız eksik alanları doldurur.</summary>
    public static void Enrich(GpuInfo gpu, IList<GpuInfo> regs) {
      // Names are trimmed and compared without case, so " rtx 3060 " matches "RTX 3060"; the first
      // match wins.
      var r = regs.FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), (gpu.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
      if (r == null) return;
      if (string.IsNullOrEmpty(gpu.DriverVersion)) gpu.DriverVersion = r.DriverVersion;
      // A VramMb of 0 counts as missing, the same as an empty string for the text fields.
      if (gpu.VramMb == 0) gpu.VramMb = r.VramMb;
      if (string.IsNullOrEmpty(gpu.DeviceId)) gpu.DeviceId = r.DeviceId;
    }
  }
}
