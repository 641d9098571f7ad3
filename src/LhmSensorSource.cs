/*
 * Exposes the graphics cards that LibreHardwareMonitor reports as GpuInfo entries, live snapshots
 * and a text dump. Cards creates and opens the Computer on the first Discover, Read or Diagnostics
 * call, and every public method takes the same lock, so the shared Computer is not opened twice or
 * closed during a read. Read finds a card by the Identifier string that Discover stored in
 * GpuInfo.Id, refreshes it and hands its sensors to SensorMapper. Dispose closes and clears the
 * Computer, so a later call opens a new one.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LibreHardwareMonitor.Hardware;

namespace RenleFen {
  /// <summary>LibreHardwareMonitor üzerinden kart sensörleri. Computer ilk kullanımda bir kez açılır;
  /// arayüz ve yayın iş parçacığının çağrıları kilitle sıralanır.</summary>
  public sealed class LhmSensorSource : ISensorSource {
    private readonly object gate = new object();
    private Computer computer;

    private IEnumerable<IHardware> Cards() {
      if (computer == null) {
        computer = new Computer { IsGpuEnabled = true };
        computer.Open();
      }
      // Only the three GPU hardware types get a vendor; every other type maps to null and is
      // filtered out here.
      return computer.Hardware.Where(h => VendorOf(h.HardwareType) != null);
    }

    private static string VendorOf(HardwareType t) {
      switch (t) {
        case HardwareType.GpuNvidia: return "NVIDIA";
        case HardwareType.GpuAmd: return "AMD";
        case HardwareType.GpuIntel: return "Intel";
        default: return null;
      }
    }

    public IList<GpuInfo> Discover() {
      lock (gate) {
        return Cards().Select(h => new GpuInfo {
          Id = h.Identifier.ToString(), Name = h.Name, Vendor = VendorOf(h.HardwareType),
          Discrete = h.HardwareType != HardwareType.GpuIntel, Source = "LibreHardwareMonitor"
        }).ToList();
      }
    }

    public GpuSnapshot Read(GpuInfo gpu) {
      lock (gate) {
        // A card that is no longer listed, or an Id from another source, gives null instead of an
        // exception.
        var h = Cards().FirstOrDefault(x => x.Identifier.ToString() == gpu.Id);
        if (h == null) return null;
        // Update runs before Sensors is read, so the snapshot holds fresh values and not those of
        // the previous refresh.
        h.Update();
        return SensorMapper.ToSnapshot(h.Sensors.Select(s => new SensorReading(s.SensorType.ToString(), s.Name, s.Value)));
      }
    }

    public string Diagnostics() {
      lock (gate) {
        var sb = new StringBuilder();
        foreach (var h in Cards()) {
          h.Update();
          sb.AppendLine(h.Name + "  [" + h.HardwareType + " " + h.Identifier + "]");
          foreach (var s in h.Sensors)
            sb.AppendLine("  " + s.SensorType + " | " + s.Name + " | " +
                          (s.Value.HasValue ? s.Value.Value.ToString("0.##", CultureInfo.InvariantCulture) : "değer yok"));
        }
        // An empty builder means no card was listed, so the fallback message replaces an empty
        // string.
        return sb.Length > 0 ? sb.ToString() : "Ekran kartı bulunamadı: LibreHardwareMonitor hiçbir GPU bildirmedi.";
      }
    }

    public void Dispose() {
      lock (gate) {
        if (computer != null) computer.Close();
        computer = null;
      }
    }
  }
}
