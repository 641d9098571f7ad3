/*
 * Two helpers that do no hardware access: Choose picks which card to use from a discovered list,
 * and ToSnapshot folds sensor readings named as LibreHardwareMonitor names them into one
 * GpuSnapshot stamped with the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenleFen {
  /// <summary>Kart seçimi ve ham okumalardan GpuSnapshot.</summary>
  public static class SensorMapper {
    /// <summary>Tercih edilen kart listedeyse o, yoksa ilk harici kart, yoksa ilk kart; boş listede null.</summary>
    public static GpuInfo Choose(IList<GpuInfo> gpus, string preferredId) {
      // Fallback order, e.g. [Intel (not discrete), RTX (discrete)] with an unknown preferred Id
      // gives RTX; an empty list gives null.
      return gpus.FirstOrDefault(g => g.Id == preferredId) ?? gpus.FirstOrDefault(g => g.Discrete) ?? gpus.FirstOrDefault();
    }

    /// <summary>LibreHardwareMonitor adlandırmasıyla okumalar; değersizler atlanır, ilk eşleşen kazanır.</summary>
    public static GpuSnapshot ToSnapshot(IEnumerable<SensorReading> readings) {
      var s = new GpuSnapshot { TimeUtc = DateTime.UtcNow };
      foreach (var r in readings) {
        var v = r.Value;
        // A null value never fills a field, so a later reading with the same name can still supply
        // it.
        if (v == null) continue;
        var name = r.Name ?? "";
        // An ordinal prefix test, so "GPU Fan 1" and "GPU Fan 2" both match; the ?? below keeps
        // the first.
        var fan = name.StartsWith("GPU Fan", StringComparison.Ordinal);
        switch (r.SensorType) {
          case "Temperature":
            // ?? keeps the first non-null value: GPU Core readings null, 60, 99 give 60.
            if (name == "GPU Core") s.Temperature = s.Temperature ?? v;
            else if (name == "GPU Hot Spot") s.Hotspot = s.Hotspot ?? v;
            else if (name == "GPU Memory Junction") s.VramTemperature = s.VramTemperature ?? v;
            break;
          case "Load":
            if (name == "GPU Core") s.Utilization = s.Utilization ?? v;
            break;
          case "Power":
            // Either name fills Power; whichever comes first wins.
            if (name == "GPU Package" || name == "GPU Power") s.Power = s.Power ?? v;
            break;
          case "Clock":
            if (name == "GPU Core") s.CoreClock = s.CoreClock ?? v;
            else if (name == "GPU Memory") s.MemoryClock = s.MemoryClock ?? v;
            break;
          case "Control":
            if (fan) s.Fan = s.Fan ?? v;
            break;
          case "Fan":
            if (fan) s.FanRpm = s.FanRpm ?? v;
            break;
        }
      }
      return s;
    }
  }
}
