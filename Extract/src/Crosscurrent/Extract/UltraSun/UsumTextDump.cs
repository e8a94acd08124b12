/*
 * Extracts the text archive of an Ultra Sun ROM into JSON files in a staging folder, then commits
 * them to the cache. Run opens the ROM and checks the archive size. It decodes archive files
 * through a local memo, so each file is decoded at most once. It writes one file per entry in
 * Groups, a heights file built from table 120, an index of every file and a tally of control
 * tokens. File sizes and the file count are summed for the commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Crosscurrent.Extract.UltraSun;

public static class UsumTextDump
{
    /// <summary>
    /// Each group becomes "&lt;name&gt;.json" and maps keys to archive indices. Every index is
    /// below 127, the minimum file count Run checks.
    /// </summary>
    private static readonly (string Name, (string Key, int Idx)[] Tables)[] Groups =
    {
        ("species", new[]{("names",60),("categories",121),("forms",119),("height",120),("weight",122),("dex_sun",124),("dex_moon",125)}),
        ("moves", new[]{("names",118),("descriptions",117),("z_names",19)}),
        ("items", new[]{("names",40),("plural",41),("article",42),("descriptions",39)}),
        ("abilities", new[]{("names",101),("descriptions",102)}),
        ("types", new[]{("names",112)}),
        ("natures", new[]{("names",92)}),
        ("berries", new[]{("names",70)}),
        ("trainers", new[]{("names",110),("classes",111),("default_player",91),("default_rival",104)}),
        ("locations", new[]{("names",72),("townmap",105)}),
        ("common", new[]{("yes_no",82),("on_off",77),("config",71),("naming",97),("money",52),("menu",24),("level",21),
            ("battle_a",15),("battle_b",17),("battle_c",18),("battle_menu_5",5),("battle_menu_6",6),
            ("battle_menu_7",7),("battle_menu_8",8),("battle_menu_9",9),("move_forget",116)}),
    };

    /// Height table -> metres for display (the source is in imperial feet and inches).
    public static System.Collections.Generic.List<object> Heights(System.Collections.Generic.IEnumerable<string> lines)
        => lines.Select<string, object>(t =>
        {
            // Only the leading feet'inches part is read; any trailing text is ignored.
            var m = Regex.Match(t, @"^(\d+)'(\d+)");
            // Total inches times 0.0254, rounded to 3 places: 5'7 gives 67 in, 1.7018, then 1.702.
            // A line that does not match yields an int 0, not a double.
            return m.Success ? (object)(double)Math.Round((decimal)((int.Parse(m.Groups[1].Value) * 12 + int.Parse(m.Groups[2].Value)) * 0.0254), 3) : 0;
        })
        .ToList();

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() =>
    {
        progress.Report(new ExtractEvent("start", null, 0, "text", null, 0));
        using var ctr = new Ctr(req.RomPath);
        var g = new Garc(ctr, "a/0/3/2");
        if (g.Count < 127) throw new ExtractException(6, "unexpected_data",
            $"Text archive has {g.Count} files; this does not look like Ultra Sun.");
        string stage = Path.Combine(Cache.Partial(req.OutDir), "text");
        Directory.CreateDirectory(stage);
        var cache = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>>();
        System.Collections.Generic.List<string> Dec(int i)
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation is checked on every lookup, cached or not, so a run can stop between
            // tables.
            return cache.TryGetValue(i, out var v) ? v : cache[i] = GfText.DecodeFile(g[i]);
        }
        // There are ten groups, so total is 13. Group reports run from 0 to 69.2, the index report
        // is 76.9, and the final event jumps to 100.
        int done = 0, total = Groups.Length + 3;

        long bytes = 0;
        int fils = 0;
        void Save(string name, object v, bool lines = false)
        {
            string p = Path.Combine(stage, name);
            PyJson.Save(p, v, lines);
            // These totals are passed to Cache.Commit, so every output must go through Save.
            bytes += new FileInfo(p).Length;
            fils++;
        }

        foreach (var (name, tables) in Groups)
        {
            progress.Report(new ExtractEvent("progress", name, Math.Round(100.0 * done++ / total, 1)));
            // "files" records each key's archive index and "tables" holds its decoded lines.
            Save(name + ".json", PyJson.Obj(
                ("source", "a/0/3/2"),
                ("files", PyJson.Obj(tables.Select(f => (f.Key, (object)f.Idx)).ToArray())),
                ("tables", PyJson.Obj(tables.Select(f => (f.Key, (object)Dec(f.Idx).Cast<object>().ToList())).ToArray()))), true);
        }
        Save("heights.json", PyJson.Obj(("h", Heights(Dec(120)))));
        progress.Report(new ExtractEvent("progress", "index", Math.Round(100.0 * done++ / total, 1)));

        // Decodes every archive file, reusing those already decoded for the groups.
        var all = Enumerable.Range(0, g.Count).Select(i => (i, Dec(i))).ToList();
        Save("index.json", PyJson.Obj(all.Select(a => (a.i.ToString(), (object)a.Item2.Cast<object>().ToList())).ToArray()));

        // Ordinal ordering makes the key order in tokens.json independent of culture.
        var toks = new System.Collections.Generic.SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var (_, lines) in all)
            foreach (var ln in lines)
                foreach (Match m in GfText.TokenRe().Matches(ln))
                {
                    // Only the part of the second group before any colon is kept, so tokens that
                    // differ only after it are counted together.
                    string key = m.Groups[1].Value + ":" + m.Groups[2].Value.Split(':')[0];
                    toks[key] = toks.GetValueOrDefault(key) + 1;
                }
        Save("tokens.json", PyJson.Obj(toks.Select(kv => (kv.Key, (object)kv.Value)).ToArray()), true);

        Cache.Commit(req.OutDir, req, "text", fils, bytes);
        progress.Report(new ExtractEvent("done", null, 100, null, null, fils));
    }, ct);
}
