/*
 * Discovers Proton-style compatibility tools on disk and orders them for selection. Find walks the
 * candidate directories from ToolDirs, which expands each Steam root and its library paths. It
 * keeps subdirectories that contain a proton file, deduplicates them by realpath, names them from
 * compatibilitytool.vdf when present, and sorts them by Rank, then by name. Resolve picks from
 * that sorted list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Crosscurrent.Launcher;

public sealed record ProtonInstall(string Name, string Path, int Rank)
{
    public override string ToString() => Name;
}

/// <summary>
/// Finds installed Proton/compat tools: Steam roots + libraryfolders paths,
/// compatibilitytools.d, steamapps/common, Heroic and Lutris dirs; real
/// (symlink-resolved) paths are the identity; dedup; ranked: GE-Proton and
/// CachyOS builds above experimental/em above everything else; within a
/// tier, version numbers decide.
/// </summary>
public static partial class Proton
{
    [DllImport("libc", EntryPoint = "realpath")]
    private static extern nint RealPath(string path, nint resolved);
    [DllImport("libc", EntryPoint = "free")]
    private static extern void Free(nint p);

    /// <summary>
    /// Resolves symlinks through libc realpath with a null buffer, so libc allocates the result and
    /// it must be freed; on failure the input path is returned unchanged.
    /// </summary>
    private static string Real(string path)
    {
        var p = RealPath(path, 0);
        if (p == 0) return path;
        var s = Marshal.PtrToStringUTF8(p) ?? path;
        Free(p);
        return s;
    }

    [GeneratedRegex(@"""path""\s+""([^""]+)""")] private static partial Regex VdfPath();
    [GeneratedRegex(@"""display_name""\s+""([^""]+)""")] private static partial Regex DisplayName();
    [GeneratedRegex(@"\d+")] private static partial Regex Digits();

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static IEnumerable<string> SteamRoots()
    {
        string[] candidates = [Home + "/.local/share/Steam", Home + "/.steam/steam",
                               Home + "/.steam/root", Home + "/.var/app/com.valvesoftware.Steam/.local/share/Steam"];
        foreach (var root in candidates)
        {
            // Each candidate root is yielded even if it doesn't exist; callers filter with
            // Directory.Exists.
            yield return root;
            var vdf = root + "/steamapps/libraryfolders.vdf";
            if (!File.Exists(vdf)) continue;
            // Every quoted path value in libraryfolders.vdf becomes an extra library root, so one
            // library can appear several times; Find's realpath set drops the repeated entries.
            foreach (Match m in VdfPath().Matches(File.ReadAllText(vdf)))
                yield return m.Groups[1].Value;
        }
    }

    private static IEnumerable<string> ToolDirs()
    {
        foreach (var root in SteamRoots())
        { yield return root + "/compatibilitytools.d"; yield return root + "/steamapps/common"; }
        yield return "/usr/share/steam/compatibilitytools.d";
        yield return "/usr/local/share/steam/compatibilitytools.d";
        yield return Home + "/.config/heroic/tools/proton";
        yield return Home + "/.local/share/lutris/runners/proton";
    }

    private static int Rank(string name)
    {
        // tiers: GE-Proton / CachyOS > experimental / EM-Proton > everything else
        var n = name.ToLowerInvariant();
        var tier = n.Contains("cachyos") || n.Contains("ge-proton") ? 3
            : n.Contains("proton-em") || n.Contains("experimental") ? 2
            : 1;
        // Digit runs longer than six characters count as 0, which keeps int.Parse in range.
        var nums = Digits().Matches(n).Select(m => int.Parse(m.Value.Length > 6 ? "0" : m.Value)).Take(3).ToArray();
        // For example, GE-Proton9-20 gives tier 3 and the numbers 9 and 20, so version
        // 9*1000+20=9020 and rank 3009020; only the first two numbers count.
        var version = nums.Length > 0 ? nums[0] * 1000 + (nums.Length > 1 ? nums[1] : 0) : 0;
        return tier * 1000000 + version;
    }

    public static List<ProtonInstall> Find()
    {
        var seen = new HashSet<string>();
        var found = new List<ProtonInstall>();
        foreach (var dir in ToolDirs().Where(Directory.Exists))
            foreach (var entry in Directory.EnumerateDirectories(dir))
            {
                if (!File.Exists(Path.Combine(entry, "proton"))) continue;
                var real = Real(entry);
                // Entries already reached through another directory or symlink are skipped, so the
                // first directory visited wins.
                if (!seen.Add(real)) continue;
                // display_name lives in compatibilitytool.vdf, not the dir name
                var name = Path.GetFileName(real);
                var vdf = Path.Combine(real, "compatibilitytool.vdf");
                if (File.Exists(vdf))
                {
                    var m = DisplayName().Match(File.ReadAllText(vdf));
                    // A display_name containing "substitute" is ignored, and the directory name is
                    // kept.
                    if (m.Success && !m.Groups[1].Value.Contains("substitute"))
                        name = m.Groups[1].Value;
                }
                found.Add(new ProtonInstall(name, real, Rank(name)));
            }
        // Highest rank comes first; ties are ordered by name with the default string comparer.
        return found.OrderByDescending(p => p.Rank).ThenBy(p => p.Name).ToList();
    }

    /// <summary>
    /// The configured install by exact path; otherwise the best-ranked one.
    /// </summary>
    public static ProtonInstall? Resolve(string configured, List<ProtonInstall>? all = null)
    {
        all ??= Find();
        // An empty configured path, or one with no exact match, falls back to the first entry,
        // which is the best-ranked; the result is null when nothing was found.
        if (configured.Length > 0)
        {
            var hit = all.FirstOrDefault(p => p.Path == configured);
            if (hit is not null) return hit;
        }
        return all.FirstOrDefault();
    }

    /// <summary>The first existing Steam root, or the default one.</summary>
    public static string SteamRoot()
        => SteamRoots().FirstOrDefault(Directory.Exists) ?? Home + "/.local/share/Steam";
}
