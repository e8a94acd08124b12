using System.Collections.Generic;
using System.Text.Json;

namespace Crosscurrent.Launcher {
  /// <summary>
  /// Passes source identification through to the extractor library and keeps a string-to-string map
  /// in a JSON file.
  /// </summary>
  public static class Sources {
    // Delegated to the extractor library.
    public static Crosscurrent.Extract.SourceGroup[] Groups => Crosscurrent.Extract.RomId.Groups;
    public static IEnumerable<Crosscurrent.Extract.SourceSlot> Slots => Crosscurrent.Extract.RomId.Slots;

    public static Crosscurrent.Extract.SourceResult Identify(string path)
      => Crosscurrent.Extract.RomId.Identify(path);

    /// <summary>
    /// Load-time check of the sources in the given directory, performed by the extractor library.
    /// </summary>
    public static int SelfCheck(string dir) => Crosscurrent.Extract.RomId.SelfCheck(dir);

    /// <summary>
    /// Load and Save both read and write this path, so the map stays in one file under the config
    /// directory.
    /// </summary>
    static string FilePath => System.IO.Path.Combine(Config.Dir, "sources.json");

    /// <summary>
    /// Never throws: a missing file, unreadable file or invalid JSON gives an empty map, and so
    /// does a JSON null literal through the ?? fallback.
    /// </summary>
    public static Dictionary<string, string> Load() {
      try {
        return JsonSerializer.Deserialize<Dictionary<string, string>>(
                 System.IO.File.ReadAllText(FilePath)) ?? new();
      } catch { return new(); }
    }
    public static void Save(Dictionary<string, string> map) {
      // Makes the directory first, so the first Save works before the config directory exists.
      System.IO.Directory.CreateDirectory(Config.Dir);
      System.IO.File.WriteAllText(FilePath,
        JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
    }
  }
}
