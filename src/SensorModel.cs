using System;
using System.Collections.Generic;

namespace RenleFen {
  /// <summary>Ham sensör okuması (LibreHardwareMonitor adlandırması).</summary>
  public sealed class SensorReading {
    public string SensorType;       // "Temperature", "Load", "Power", "Clock", "Fan", "Control"
    public string Name;             // "GPU Core", "GPU Hot Spot", "GPU Memory Junction", …
    public double? Value;
    public SensorReading(string type, string name, double? value) { SensorType = type; Name = name; Value = value; }
  }

  public sealed class GpuInfo {
    public string Id;
    public string Name;
    public string Vendor;
    public bool Discrete;
    public string DriverVersion;    // boş olabilir
    public int VramMb;              // 0 bilinmiyor
    public string DeviceId;         // boş olabilir
    public string Source;
    public override string ToString() { return Name + (Discrete ? "" : " (tümleşik)"); }
  }

  /// <summary>Kart sensör kaynağı. Arayüz ve yayın iş parçacığı aynı anda çağırır;
  /// uygulama kendi çağrılarını sıralar.</summary>
  public interface ISensorSource : IDisposable {
    IList<GpuInfo> Discover();
    GpuSnapshot Read(GpuInfo gpu);   // kart artık okunamıyorsa null
    string Diagnostics();
  }

  /// <summary>Tek okumadaki GPU telemetrisi.</summary>
  public sealed class GpuSnapshot {
    public double? Temperature;       // GPU core °C
    public double? Hotspot;           // GPU hot spot °C
    public double? VramTemperature;   // GPU memory junction/VRAM °C
    public double? Utilization;       // %
    public double? Power;             // W
    public double? CoreClock;         // MHz
    public double? MemoryClock;       // MHz
    public double? Fan;               // %
    public double? FanRpm;
    public DateTime TimeUtc;

    public bool HasAny {
      get {
        return Temperature != null || Hotspot != null || VramTemperature != null || Utilization != null ||
               Power != null || CoreClock != null || MemoryClock != null || Fan != null || FanRpm != null;
      }
    }

    public Dictionary<string, object> ToSample() {
      var gpu = new Dictionary<string, object>();
      // Only non-null values are written, rounded to one decimal; 71.46 becomes 71.5.
      Action<string, double?> put = delegate(string k, double? v) { if (v != null) gpu[k] = Math.Round(v.Value, 1); };
      put("temperature", Temperature);
      put("hotspot", Hotspot);
      put("vram_temperature", VramTemperature);
      put("utilization", Utilization);
      put("power", Power);
      put("core_clock", CoreClock);
      put("memory_clock", MemoryClock);
      put("fan", Fan);
      put("fan_rpm", FanRpm);
      // Unix epoch milliseconds; TimeUtc must be UTC, since the subtraction does not convert time
      // zones.
      var ts = (long)(TimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
      return new Dictionary<string, object> { { "gpu", gpu }, { "timestamp", ts } };
    }
  }
}
