// Stand-in for LibreHardwareMonitorLib and the graphics card beneath it: the library is not served
// by the package registry here and there is no card. It holds only the members that RenleFen
// calls, under the library's names. Its cards come from the text file that LHM_STANDIN_FILE names:
// "<HardwareType>|<name>" starts a card, each following "<SensorType>|<sensor name>|<value>" is
// one of its sensors (an empty value is no reading), '#' starts a comment, unknown types are
// skipped. No variable or no file: no cards.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware {
  public enum HardwareType { GpuNvidia, GpuAmd, GpuIntel }

  public enum SensorType { Temperature, Load, Power, Clock, Fan, Control }

  public interface ISensor {
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
  }

  public interface IHardware {
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    void Update();
  }

  public sealed class Identifier {
    private readonly string text;
    public Identifier(string type, int index) { text = "/" + type + "/" + index; }
    public override string ToString() { return text; }
  }

  public sealed class Computer {
    private readonly List<IHardware> hardware = new List<IHardware>();
    public bool IsGpuEnabled { get; set; }
    public IList<IHardware> Hardware { get { return hardware; } }
    public void Open() { hardware.Clear(); if (IsGpuEnabled) hardware.AddRange(StandInFile.Cards()); }
    public void Close() { hardware.Clear(); }
  }

  internal sealed class Sensor : ISensor {
    public SensorType SensorType { get; set; }
    public string Name { get; set; }
    public float? Value { get; set; }
  }

  internal sealed class Card : IHardware {
    public HardwareType HardwareType { get; set; }
    public Identifier Identifier { get; set; }
    public string Name { get; set; }
    public ISensor[] Sensors { get; set; }

    /// <summary>Reads the file again, so a changed value shows in the next reading.</summary>
    public void Update() {
      var now = StandInFile.Cards().FirstOrDefault(c => c.Identifier.ToString() == Identifier.ToString());
      Sensors = now == null ? new ISensor[0] : now.Sensors;
    }
  }

  internal static class StandInFile {
    public static List<IHardware> Cards() {
      var cards = new List<Card>();
      var sensors = new List<ISensor>();
      var path = Environment.GetEnvironmentVariable("LHM_STANDIN_FILE");
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new List<IHardware>();
      Card card = null;
      foreach (var raw in File.ReadAllLines(path)) {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) continue;
        var p = line.Split('|').Select(x => x.Trim()).ToArray();
        HardwareType ht;
        SensorType st;
        if (p.Length == 2) {
          if (card != null) card.Sensors = sensors.ToArray();
          sensors.Clear();
          card = Enum.TryParse(p[0], out ht) ? new Card {
            HardwareType = ht, Name = p[1],
            Identifier = new Identifier(ht.ToString().ToLowerInvariant(), cards.Count(c => c.HardwareType == ht))
          } : null;
          if (card != null) cards.Add(card);
        } else if (p.Length == 3 && card != null && Enum.TryParse(p[0], out st)) {
          float v;
          var has = float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
          sensors.Add(new Sensor { SensorType = st, Name = p[1], Value = has ? v : (float?)null });
        }
      }
      if (card != null) card.Sensors = sensors.ToArray();
      return cards.Cast<IHardware>().ToList();
    }
  }
}
