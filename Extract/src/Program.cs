/*
 * Reads archives from a ROM image through Ctr and Garc, converts GFL2 model packs, textures and
 * motions into H3D with SPICA, and hands each model to a ModelWriter that writes one directory per
 * model. Export runs weighted stages for players, trainers, field actors and Pokemon, and each
 * stage reports progress through Step. The static fields Ct, Prog, Log, Err, Want and Manifest are
 * set at the start of Export and read by every stage, so two overlapping calls would overwrite
 * each other's state. Each model that exports successfully is recorded with Add, and at the end
 * those records are merged by name into manifest.json.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SPICA.Formats.CtrH3D;
using SPICA.Formats.CtrH3D.Texture;
using SPICA.Formats.GFL2;
using SPICA.Formats.GFL2.Model;
using SPICA.Formats.GFL2.Motion;
using SPICA.Formats.GFL2.Shader;
using SPICA.Formats.GFL2.Texture;

static class Program
{
    /// <summary>
    /// Main compares this with ctr.Product and throws on any other image.
    /// </summary>
    const string Product = "CTR-P-A2AA";
    const string Pokemon = "a/0/9/4";
    /// <summary>
    /// These three constants are compared with an entry's first four bytes through Magic, to tell
    /// texture and motion sub-entries apart from other data.
    /// </summary>
    const uint ModelPackMagic = 65536u;
    const uint TextureMagic = 352588307u;
    const uint MotionMagic = 393216u;

    /// <summary>
    /// Set by Export and read by Step and the stage methods; Prog, Log and Err always hold a
    /// callable after Export's fallbacks.
    /// </summary>
    static CancellationToken Ct;
    static Action<string, double> Prog;
    static Action<string> Log, Err;
    /// <summary>
    /// Base is the start and Span the width, in percent, of the current stage inside the overall 0
    /// to 100 progress range.
    /// </summary>
    static double Base, Span;

    /// <summary>
    /// Written only when shading.json does not exist yet, so any edits to an existing file survive
    /// a re-export.
    /// </summary>
    const string ShadingTemplate = """
        {
          "pokemon": {
            "heightScale": 1.0,
            "headScale": 1.0,
            "lightDir": [
              0.3,
              0.8,
              -0.5
            ],
            "sceneLight": 0.5,
            "shade": 0.92,
            "lit": 1.0,
            "rampCenter": -0.2,
            "rampSoftness": 0.8,
            "shadeTint": [
              1.0,
              1.0,
              1.0
            ],
            "ambient": 0.35,
            "rimColor": [
              1.0,
              1.0,
              1.0
            ],
            "rimStrength": 0.05,
            "rimPower": 3.0,
            "brightness": 1.06,
            "saturation": 0.92,
            "outlineWidth": 0.0,
            "outlineDarken": 0.5,
            "outlineFade": 14.0,
            "sharpen": 0.4,
            "mipBias": -0.5,
            "aniso": 8
          }
        }
        """;

    /// <summary>
    /// A --species value with no dash, such as "25", splits into one part, so range[0] and
    /// range[^1] both give 25. Without --first, first is int.MaxValue, so the number of species has
    /// no cap. A non-numeric species value throws from int.Parse, while a missing --rom or --out
    /// prints usage and returns 2.
    /// </summary>
    static int Main(string[] args)
    {
        string rom = Arg(args, "--rom"), output = Arg(args, "--out"), only = Arg(args, "--only");
        int first = int.TryParse(Arg(args, "--first"), out var f) ? f : int.MaxValue;
        var range = (Arg(args, "--species") ?? "1-493").Split('-');
        int lo = int.Parse(range[0]), hi = int.Parse(range[^1]);
        if (rom == null || output == null)
        {
            Console.Error.WriteLine("usage: suntool --rom <Pokemon Ultra Sun .3ds (decrypted)> --out <dir> " +
                                    "[--only players|trainers|field|pokemon|maptex] [--first N] [--species A-B]");
            return 2;
        }
        using var ctr = new Ctr(rom);
        if (ctr.Product != Product)
            throw new InvalidDataException(ctr.Product + " is not Pokemon Ultra Sun (" + Product + ").");
        // Passing null progress and a default token means progress is discarded and the export can
        // never be cancelled.
        int n = Export(ctr, output, only, lo, hi, first, null, default);
        Console.WriteLine($"wrote {output} ({n} models)");
        return 0;
    }

    /// <summary>Exports into <paramref name="output"/> and merges into its manifest.json.
    /// Returns the total number of models in that manifest afterwards.</summary>
    public static int Export(Ctr ctr, string output, string only, int lo, int hi, int first,
        Action<string, double> progress, CancellationToken ct, Action<string> log = null, Action<string> err = null,
        Func<string, bool> want = null)
    {
        Want = want ?? (_ => true);
        Manifest.Clear();
        Ct = ct;
        Prog = progress ?? ((_, _) => { });
        Log = log ?? Console.WriteLine;
        Err = err ?? Console.Error.WriteLine;
        Directory.CreateDirectory(output);

        // With no filter the weights sum to 100, so the pokemon stage gets Base 15 and Span 85.
        // With only "pokemon" the total is 85, which gives Base 0 and Span 100. With only "maptex"
        // no stage matches and the loop does nothing.
        var stages = new[]
        {
            ("players", 2.0), ("trainers", 5.0), ("field", 8.0), ("pokemon", 85.0),
        }.Where(p => only == null || only == p.Item1).ToArray();
        double total = stages.Sum(p => p.Item2), done = 0;

        foreach (var (name, weight) in stages)
        {
            Base = 100.0 * done / total;
            Span = 100.0 * weight / total;
            ct.ThrowIfCancellationRequested();
            switch (name)
            {
                case "players": ExportPlayers(ctr, output); break;
                case "trainers": ExportCharacters(new Garc(ctr, "a/1/7/4"), output, "trainers", 2, field: false); break;
                case "field": ExportCharacters(new Garc(ctr, "a/2/0/0"), output, "field", 2, field: true); break;
                case "pokemon": ExportPokemon(new Garc(ctr, Pokemon), output, lo, hi, first); break;
            }
            done += weight;
        }

        // Map textures are dumped only when "maptex" is requested by name, never in a full export.
        if (only == "maptex")
            DumpMapTextures(new Garc(ctr, "a/0/8/2"), Path.Combine(output, "maptex"));

        var shadingPath = Path.Combine(output, "shading.json");
        // The existence check keeps a user-edited shading.json from being overwritten.
        if (!File.Exists(shadingPath)) File.WriteAllText(shadingPath, ShadingTemplate);

        // Merge into the existing manifest so separate categories can be exported one at a time.
        var manifestPath = Path.Combine(output, "manifest.json");
        // Existing entries are keyed by name, so entries from this run replace any older ones with
        // the same name and leave the others in place. A file that holds duplicate names makes
        // ToDictionary throw.
        var merged = File.Exists(manifestPath)
            ? JsonSerializer.Deserialize<ManifestFile>(File.ReadAllText(manifestPath)).models
                .ToDictionary(m => m.name)
            : new Dictionary<string, ModelEntry>();
        foreach (var (name, entry) in Manifest)
            merged[name] = (ModelEntry)entry;
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(new ManifestFile
        {
            schemaVersion = 2,
            product = ctr.Product,
            titleId = ctr.TitleId.ToString("x16"),
            models = merged.Values.OrderBy(m => m.name).ToList()
        }, new JsonSerializerOptions { WriteIndented = true }));
        Prog("done", 100);
        // The count covers the whole merged manifest, including entries from earlier runs.
        return merged.Count;
    }

    /// <summary>
    /// Because Step is called outside each stage's per-item try block, a cancellation exception
    /// leaves Export instead of being logged as a skipped item. For example, Base 15, Span 85 and
    /// frac 0.5 report 57.5.
    /// </summary>
    static void Step(string item, double frac)
    {
        Ct.ThrowIfCancellationRequested();
        Prog(item, Math.Round(Base + Span * frac, 1));
    }

    /// <summary>
    /// Adding the same name again replaces the earlier entry.
    /// </summary>
    static void Add(string name, string kind, string dir, int species = 0, int form = 0, int flags = 0) =>
        Manifest[name] = new ModelEntry { name = name, kind = kind, dir = dir, species = species, form = form, flags = flags };

    /// <summary>
    /// Values are stored as object and cast back to ModelEntry during the merge. Export clears this
    /// at the start of each call.
    /// </summary>
    static readonly Dictionary<string, object> Manifest = new();
    /// <summary>
    /// Filters model names. Names it rejects are skipped before anything is written.
    /// </summary>
    static Func<string, bool> Want = _ => true;

    // Outfit part archives merged into the male and female player models.
    static readonly string[] MalePartGarcs =
        ["a/1/7/6", "a/1/7/7", "a/1/7/8", "a/1/7/9", "a/1/8/0", "a/1/8/1", "a/1/8/2", "a/1/8/3", "a/1/8/4", "a/1/8/5", "a/1/8/6"];
    static readonly string[] FemalePartGarcs =
        ["a/1/8/8", "a/1/8/9", "a/1/9/0", "a/1/9/1", "a/1/9/2", "a/1/9/3", "a/1/9/4", "a/1/9/5", "a/1/9/6", "a/1/9/7", "a/1/9/8", "a/1/9/9"];

    /// <summary>Field models that get swim data added on export.</summary>
    static readonly HashSet<string> SwimTargets =
        ["tr0107_00_fi", "tr0110_00_fi", "tr0077_00_fi"];

    /// <summary>
    /// Uses the first occurrence of the flag, and returns null when the flag is the last argument.
    /// </summary>
    static string Arg(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }

    /// <summary>
    /// Inputs shorter than four bytes give 0, which matches none of the magic constants.
    /// </summary>
    static uint Magic(byte[] b) => b.Length >= 4 ? BitConverter.ToUInt32(b, 0) : 0;
    static BinaryReader Reader(byte[] b) => new(new MemoryStream(b));

    // ---- Pokemon: entry 0 is a per-species table (first entry id, form count, flags); each form owns 9 entries
    // starting at 1 + entry * 9: +0 model pak (body GMDL + shaders), +1 textures, +2 shiny textures, +4..+7 motions ----
    static void ExportPokemon(Garc garc, string output, int lo, int hi, int first)
    {
        // The table holds 4 bytes per species, indexed by n - 1. For n = 25, off is 96: bytes 96
        // and 97 hold the first entry id, byte 98 the form count and byte 99 the flags.
        var tblMale = garc[0, 0];
        // done caps how many species are processed at --first. Progress uses (n - lo) / (hi - lo +
        // 1), so the range 1 to 493 starts at 0 and ends just below 1.
        for (int done = 0, n = lo; n <= hi && done < first; done++, n++)
        {
            Step($"pokemon/{n}", (double)(n - lo) / (hi - lo + 1));
            int off = (n - 1) * 4;
            int entryId = BitConverter.ToUInt16(tblMale, off);
            int forms = tblMale[off + 2];
            int opt = tblMale[off + 3];

            for (int form = 0, entry = entryId; form < forms; form++, entry++)
            {
                // Entry 3 gives row 28: model pak 28, textures 29, shiny textures 30 and motion
                // paks 32 to 35.
                int row = 1 + entry * 9;
                string name = $"pm{n:0000}_{form:00}";
                if (!Want(name)) continue;
                var dir = Path.Combine(output, "pokemon", name);
                try
                {
                    var modelPak = Gf.Pak(garc[row + 0, 0]);
                    var gfm = new GFModel(Reader(modelPak[0]), "PM_HighPoly");
                    var pack = new GFModelPack();
                    pack.Models.Add(gfm);
                    for (int si = 1; si < modelPak.Count; si++)
                        try { pack.Shaders.Add(new GFShader(Reader(modelPak[si]))); } catch (Exception) { }
                    var h = pack.ToH3D();
                    var mw = new ModelWriter(dir);
                    // Maps each material name to its fragment shader name.
                    mw.AddModel("body", h.Models[0], gfm.Materials.ToDictionary(m => m.MaterialName, m => m.FragShaderName));
                    mw.AddTextures("body", Gf.Pak(garc[row + 1, 0])
                        .Where(s => Magic(s) == TextureMagic).Select(s => new GFTexture(Reader(s)).ToH3DTexture()));
                    mw.AddShinyTextures(Gf.Pak(garc[row + 2, 0])
                        .Where(s => Magic(s) == TextureMagic).Select(s => new GFTexture(Reader(s)).ToH3DTexture()));
                    for (int slot = 4; slot <= 7; slot++)
                    {
                        // ush counts every sub-entry, including ones that are not motions, so each
                        // motion keeps its position in the pak. A pak of [motion, other, motion]
                        // yields indices 0 and 2.
                        int ush = 0;
                        foreach (var sub in Gf.Pak(garc[row + slot, 0]))
                        {
                            if (Magic(sub) == MotionMagic)
                                mw.AddMotion("m" + slot, new GFMotion(Reader(sub), ush), gfm.Skeleton, retarget: false);
                            ush++;
                        }
                    }
                    mw.Finish(new { dex = n, form, flags = opt });
                    // Add runs only after Finish succeeds, so a form that fails gets no manifest
                    // entry.
                    Add(name, "pokemon", "pokemon/" + name, n, form, opt);
                    Log($"{name}: {mw.Summary}");
                }
                catch (Exception e) { Err($"skip {name}: {e.Message}"); }
            }
        }
    }

    // ---- Players: model and battle motions from a/1/7/4, chara motions from a/2/0/0, outfit parts merged in ----
    static void ExportPlayers(Ctr ctr, string output)
    {
        var battle = new Garc(ctr, "a/1/7/4");
        var chara = new Garc(ctr, "a/2/0/0");
        // s = 0 is the male model pc0001_00 and s = 1 is the female model pc0002_00, the same
        // index used for both archives.
        for (int s = 0; s < 2; s++)
        {
            Step("players", s / 2.0);
            bool m = s == 0;
            string name = m ? "pc0001_00" : "pc0002_00";
            var dir = Path.Combine(output, "chara", name);
            if (!Want(name)) continue;
            try
            {
                var mw = new ModelWriter(dir);
                // Sub-entry 0 is the model pack and sub-entry 1 its battle motion pack.
                var sets = Gf.Pak(battle[s, 0]);
                var pack = new GFModelPack(Reader(sets[0]));
                mw.AddModel("body", pack.ToH3D().Models[0], null);
                mw.AddTextures("body", pack.Textures.Select(t => t.ToH3DTexture()));
                foreach (var g in m ? MalePartGarcs : FemalePartGarcs)
                    ModelPartsOf(new Garc(ctr, g), mw, g);
                var dress = Dress.Read(ctr, m);
                // The callback ignores the part name and bakes each mask from the dress read for
                // this player's sex.
                mw.BakeMasks((part, mask) => Dress.Baked(dress, mask));
                foreach (var mot in new GFMotionPack(Reader(sets[1])))
                    mw.AddMotion("battle", mot, pack.Models[0].Skeleton, retarget: false);
                // Chara motions are bound to the skeleton of this archive's own model pack with
                // retargeting on, unlike the battle motions, which use the body skeleton directly.
                var bmsets = Gf.Pak(chara[s, 0]);
                var bmpack = new GFModelPack(Reader(bmsets[0]));
                foreach (var mot in new GFMotionPack(Reader(bmsets[1])))
                    mw.AddMotion("chara", mot, bmpack.Models[0].Skeleton, retarget: true);
                mw.Finish(new { model = "a/1/7/4", entry = s, motions = "a/2/0/0" });
                Add(name, "player", "chara/" + name);
                Log($"{name}: {mw.Summary}");
            }
            catch (Exception e) { Err($"skip {name}: {e}"); }
        }
    }

    /// <summary>Parses an outfit-part package and merges its models and textures into the player's model
    /// under <paramref name="label"/>.</summary>
    static void ModelPartsOf(Garc pg, ModelWriter w, string label)
    {
        // Only entry 0 of the part archive is read. Its sub-entry 0 is the model pack.
        var entry = Gf.Pak(pg[0, 0]);
        var part = new GFModelPack(Reader(entry[0]));
        var h3d = part.ToH3D();
        for (int i = 0; i < h3d.Models.Count; i++)
            w.AddModel(label, h3d.Models[i], null);
        w.AddTextures(label, part.Textures.Select(t => t.ToH3DTexture()));
        // Extra entries that are standalone textures are added as well.
        for (int i = 1; i < entry.Count; i++)
        {
            // Each extra sub-entry adds at most one texture, and only when its magic matches
            // TextureMagic.
            var ts = Magic(entry[i]) == TextureMagic ? new List<GFTexture> { new GFTexture(Reader(entry[i])) }
                : new List<GFTexture>();
            foreach (var t in ts)
            {
                w.AddTextures(label, [t.ToH3DTexture()]);
                Log($"    extra tex pak[{i}] {t.Name} {t.Width}x{t.Height}");
            }
        }
        // A diagnostic line that lists each sub-entry's magic in hex and its length.
        Log($"  part {label}: pak {string.Join(",", entry.Select(e => Magic(e).ToString("x") + "/" + e.Length))}; " +
            $"{pg.Count} entries; models {string.Join(",", part.Models.Select(m => m.Name))} textures {part.Textures.Count}");
    }

    // ---- Field actors + trainers: each entry is a pak of a model pack and an optional motion pack ----
    static void ExportCharacters(Garc garc, string output, string set, int first, bool field)
    {
        int ok = 0, fail = 0;
        // Maps each model name to the motion count of the copy already exported.
        var exported = new Dictionary<string, int>();     // duplicate entries: keep the copy with most animations
        // Both callers pass first = 2, so entries 0 and 1 are never read.
        for (int e = first; e < garc.Count; e++)
        {
            Step($"{set}/{e}", (double)e / garc.Count);
            // A placeholder name, so that an error logged before the real model name is read still
            // names the entry.
            string mn = $"{set}_e{e}";
            try
            {
                var sets = Gf.Pak(garc[e, 0]);
                var pack = new GFModelPack(Reader(sets[0]));
                if (pack.Models.Count == 0) continue;   // entries without a model
                mn = pack.Models[0].Name;
                // For trainers, only names that start with "tr" are kept.
                if (!field && !mn.StartsWith("tr")) continue;
                if (!Want(mn)) continue;
                // A missing motion sub-entry, or one of 8 bytes or less, counts as no motions.
                var mots = sets.Count <= 1 || sets[1].Length <= 8 ? new List<GFMotion>()
                    : new GFMotionPack(Reader(sets[1])).ToList();
                // A duplicate is rewritten only when it has more motions. If a copy with 3 is
                // already out, a later copy with 5 replaces it and one with 3 is skipped.
                if (exported.TryGetValue(mn, out int best) && mots.Count <= best) continue;
                var h3d = pack.ToH3D();
                // Checked before exported is updated, so an empty copy does not block a later good
                // one.
                if (h3d.Models[0].Meshes.Count == 0) continue;   // an empty model: skip, don't replace the good copy
                exported[mn] = mots.Count;
                var mw = new ModelWriter(Path.Combine(output, "chara", mn));
                mw.AddModel("body", h3d.Models[0], pack.Models[0].Materials.ToDictionary(m => m.MaterialName, m => m.FragShaderName));
                mw.AddTextures("body", pack.Textures.Select(t => t.ToH3DTexture()));
                foreach (var mot in mots)
                    mw.AddMotion("chara", mot, pack.Models[0].Skeleton, retarget: false);
                object flags = field && SwimTargets.Contains(mn) ? mw.AddSwim() : null;
                mw.Finish(new { garc = garc.ToString(), entry = e, flags });
                // The kind follows the name prefix: "pm" gives field-pokemon, "tr" gives character
                // and anything else gives object.
                Add(mn, mn.StartsWith("pm") ? "field-pokemon" : mn.StartsWith("tr") ? "character" : "object",
                    "chara/" + mn);
                // A replacement duplicate is counted again, so ok can exceed the number of
                // distinct models.
                ok++;
                Log($"{mn}: {mw.Summary}");
            }
            catch (Exception ex) { fail++; Err($"skip {set} e{e} {mn}: {ex.Message}"); }
        }
        Log($"{set}: {ok} exported, {fail} failed");
    }

    static void DumpMapTextures(Garc maps, string dir)
    {
        Directory.CreateDirectory(dir);
        // Textures are keyed by name, so the first map that has a name supplies its PNG. A name
        // whose write fails is still counted in the final log.
        var seen = new HashSet<string>();
        var index = new StringBuilder();
        for (int i = 0; i < maps.Count; i++)
        {
            List<GFModel> models; Dictionary<string, H3DTexture> tex;
            try { (models, tex) = Scenery.LoadOnly(maps, i); }
            catch (Exception) { continue; }   // entries that don't load as maps are skipped
            foreach (var t in tex.Values)
                if (seen.Add(t.Name))
                    try { Png.Write(Path.Combine(dir, t.Name + ".png"), t.Width, t.Height, t.ToRGBA(0)); }
                    catch (Exception) { }
            foreach (var m in models)
                index.AppendLine($"{i}\t{m.Name}\t{string.Join(",", m.Materials.Select(x => x.MaterialName + ":" + x.TextureCoords[0].Name))}");
        }
        File.WriteAllText(Path.Combine(dir, "index.tsv"), index.ToString());
        Log($"{seen.Count} textures");
    }

    /// <summary>
    /// The property names are serialized as written, so they are the JSON keys in manifest.json.
    /// </summary>
    sealed class ManifestFile
    {
        public int schemaVersion { get; set; }
        public string product { get; set; }
        public string titleId { get; set; }
        public List<ModelEntry> models { get; set; }
    }

    /// <summary>
    /// Species, form and flags are set only for Pokemon. Players and characters keep the Add
    /// default of 0.
    /// </summary>
    sealed class ModelEntry
    {
        public string name { get; set; }
        public string kind { get; set; }
        public string dir { get; set; }
        public int species { get; set; }
        public int form { get; set; }
        public int flags { get; set; }
    }
}
