using System.Text.Json;
using System.Text.Json.Serialization;

namespace Crosscurrent.Extract;

/// <summary>Per-output-folder stamp: which extractor version and which ROM produced what is
/// on disk. No hashing — the stamp is ROM code plus size plus mtime.</summary>
public static class Cache
{
    /// <summary>The marker version. v2 markers (<c>.extract.&lt;kind&gt;.json</c>)
    /// replaced v1's single <c>.extract.json</c>.</summary>
    public const string Version = "2";

    /// <summary>Per-kind extractor version: the base version, with the badge
    /// suffix appended so a change to the badge output stamps old markers stale
    /// without touching the other extractors.</summary>
    static string KindVersion(string kind) => kind == "badges" ? Version + ".b2" : Version;

    /// <summary>Staging directory an extractor writes into (<c>&lt;out&gt;/.partial</c>),
    /// cleared first. It is committed by <see cref="Commit"/> only after a successful
    /// run — a cancel or crash leaves the previous output folder untouched and at
    /// most an abandoned <c>.partial</c>, which is cleared again on the next run.</summary>
    public static string Partial(string outDir)
    {
        // Everything under here is deleted first, so leftovers from an abandoned run never get
        // committed.
        string partial = Path.Combine(outDir, ".partial");
        if (Directory.Exists(partial)) Directory.Delete(partial, true);
        Directory.CreateDirectory(partial);
        return partial;
    }

    /// <summary>Promotes the staged output into outDir (new entries replace same-named
    /// old ones), then writes this kind's marker.</summary>
    public static void Commit(string outDir, ExtractRequest req, string kind, int files, long bytes)
    {
        // Expects Partial to have been called for this outDir earlier in the run; a missing
        // staging folder makes the enumeration throw.
        string partial = Path.Combine(outDir, ".partial");
        foreach (string d in Directory.EnumerateDirectories(partial))
        {
            // Whole-directory replacement: an old same-named folder is deleted rather than merged,
            // so files dropped by the new run do not survive.
            string target = Path.Combine(outDir, Path.GetFileName(d));
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(d, target);
        }
        foreach (string f in Directory.EnumerateFiles(partial))
            File.Move(f, Path.Combine(outDir, Path.GetFileName(f)), overwrite: true);
        // Staging is removed before the marker is written, so a marker only ever follows a
        // finished promotion.
        Directory.Delete(partial, true);

        var only = req.Only;
        // Runs limited to another kind commit files but write no marker here; "all" and "map"
        // still stamp this kind.
        if (!string.IsNullOrEmpty(only) && only != kind && only != "all" && only != "map")
            return;
        var rom = new FileInfo(req.RomPath);
        RomHeader? header = RomId.ReadHeader(req.RomPath);
        // Per-kind stamp: only this kind's marker is written, so a run limited to one
        // kind can never mark the others done.
        var stamp = new
        {
            extractor = KindVersion(kind), gen = req.Gen,
            game = header is null ? null : RomId.Identify(req.RomPath).Slot?.Id,
            kind,
            rom = new { size = rom.Length, modified = new DateTimeOffset(rom.LastWriteTimeUtc).ToUnixTimeSeconds(), product = header?.Code },
            files, bytes,
        };
        // A write failure here surfaces as IOException and is reported by Run as output_failed
        // (code 5).
        File.WriteAllText(Marker(outDir, kind), JsonSerializer.Serialize(stamp));
    }

    /// <summary>Per-kind marker (v2): <c>&lt;outDir&gt;/.extract.&lt;kind&gt;.json</c>.</summary>
    public static string Marker(string outDir, string kind)
        => Path.Combine(outDir, ".extract." + kind + ".json");

    // v1's single marker, read only by the legacy fallback below.
    const string LegacyMarker = ".extract.json";

    /// <summary>True when this output folder's marker exists with matching extractor version and ROM stamp.</summary>
    public static bool UpToDate(string outDir, string romPath, string kind)
    {
        // Per-kind marker first, then v1's single marker as a fallback.
        foreach (string path in new[] { Marker(outDir, kind), Path.Combine(outDir, LegacyMarker) })
        {
            // Any unreadable or malformed marker falls through to the next candidate instead of
            // failing the check.
            try
            {
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                // Markers without a "kind" property are accepted for any kind.
                if (root.TryGetProperty("kind", out var k) && k.GetString() != kind)
                    continue;
                var rom = root.GetProperty("rom");
                // A marker with no product code (null header at commit time) matches on size and
                // version alone.
                string? prod = rom.TryGetProperty("product", out var p) ? p.GetString() : null;
                // The stored modified time is written but not compared; only version, size and
                // product decide.
                return root.GetProperty("extractor").GetString() == KindVersion(kind)
                    && rom.GetProperty("size").GetInt64() == new FileInfo(romPath).Length
                    && (prod is null || prod == RomId.ReadHeader(romPath)?.Code);
            }
            catch { }
        }
        // No readable, matching marker means the kind is extracted again.
        return false;
    }

    /// <summary>All-kinds variant: up-to-date only when every given kind is.</summary>
    public static bool UpToDate(string outDir, string romPath, IEnumerable<string> kinds)
        => kinds.All(k => UpToDate(outDir, romPath, k));
}
