using System.Numerics;
using System.Text;
using SPICA.Formats.CtrH3D.Model;
using SPICA.Formats.CtrH3D.Model.Mesh;
using SPICA.Formats.CtrH3D.Texture;
using SPICA.Formats.GFL2;
using SPICA.Formats.GFL2.Model;
using SPICA.PICA.Converters;

// Map (a/0/8/2) terrain: the GFMODEL 'm' of the requested entry plus every GFTEX 'texture'
// found in the entry and, for area loads, the surrounding cells of its 11-entry group.
internal static class Scenery {
    public static (List<GFModel> models, Dictionary<string, H3DTexture> textures) LoadOnly(Garc g, int entry) => Load(g, entry, false);
    public static (List<GFModel> models, Dictionary<string, H3DTexture> textures) Load(Garc g, int entry, bool area = true) {
        var models = new List<GFModel>();
        var textures = new Dictionary<string, H3DTexture>();
        // Entries are grouped in runs of 11 starting at entry 1, so entry 15 gives cell 12 and
        // entry 11 gives cell 1; entry 0 gives cell 0.
        int cell = entry - (entry - 1) % 11;                       // first entry of the zone cell
        // Area loads scan the entry itself first, then one cell before to one cell after (33
        // slots, clamped at 0); Distinct drops the entry's second appearance in the range.
        var slots = area ? Enumerable.Range(Math.Max(0, cell - 11), 33).Prepend(entry).Distinct()
                         : new[] { entry };
        foreach (int slot in slots) {
            if (slot >= g.Count) continue;
            var flat = new List<byte[]>();
            void Walk(List<byte[]> q, int depth) {                 // nested packs are flattened
                foreach (var t in q) {
                    // Two leading capital letters mark a nested pack; the depth limit of 4 stops
                    // runaway recursion, and a pack that fails to parse is dropped with its
                    // contents.
                    if (t.Length >= 4 && t[0] is >= (byte)'A' and <= (byte)'Z' && t[1] is >= (byte)'A' and <= (byte)'Z' && depth < 4) {
                        try { Walk(Gf.Pak(t), depth + 1); } catch (Exception) { }
                        continue;
                    }
                    flat.Add(t);
                }
            }
            // A slot whose outer pack cannot be read is skipped entirely, so neighbours never
            // abort the load.
            try { Walk(Gf.Pak(g[slot, 0]), 0); } catch (Exception) { continue; }
            foreach (var f in flat) {
                if (f.Length < 16) continue;
                uint magic = BitConverter.ToUInt32(f, 0);
                try {
                    // Models come only from the requested entry; neighbouring slots contribute
                    // textures alone.
                    if (magic == 0x15122117 && slot == entry) {
                        models.Add(new SPICA.Formats.GFL2.Model.GFModel(new BinaryReader(new MemoryStream(f)), "m"));
                    } else if (magic == 0x15041213 && Encoding.ASCII.GetString(f, 8, 7) == "texture") {
                        var tex = new SPICA.Formats.GFL2.Texture.GFTexture(new BinaryReader(new MemoryStream(f))).ToH3DTexture();
                        // The first texture seen under a name wins, so the requested cell's
                        // textures are not replaced by a neighbour's when they come first.
                        textures.TryAdd(tex.Name, tex);
                    }
                } catch (Exception) { }
            }
        }
        return (models, textures);
    }
    private static Vector3[] WorldPositions(H3DModel md, H3DMesh mesh, PICAVertex[] v) {
        // Rigid meshes are placed by the world transform of their first submesh's first bone;
        // smooth-skinned vertices are kept as stored.
        var pose = md.Skeleton.Count > 0 ? md.Skeleton[mesh.SubMeshes[0].BoneIndices[0]].GetWorldTransform(md.Skeleton) : Matrix4x4.Identity;
        return v.Select(x => mesh.Skinning == H3DMeshSkinning.Smooth ? new Vector3(x.Position.X, x.Position.Y, x.Position.Z) : Vector3.Transform(new Vector3(x.Position.X, x.Position.Y, x.Position.Z), pose)).ToArray();
    }
    // Exports the playfield sheet of the anchor material's mesh and the companion meshes' faces
    // around it as static parts, positioned relative to the sheet's centre and floor height.
    public static void Export(Garc maps, int entry, string anchor, string[] companions, string dir, string name) {
        var (models, textures) = Load(maps, entry);
        foreach (var model in models) {
            var gfp = new GFModelPack(); gfp.Models.Add(model);
            var md = gfp.ToH3D().Models[0];
            var core = md.Meshes.FirstOrDefault(m => md.Materials[m.MaterialIndex].Name == anchor);
            if (core == null) continue;
            var vs = core.GetVertices();
            var P = WorldPositions(md, core, vs);
            // Join vertices into islands (union-find over the faces' shared vertices).
            var par = Enumerable.Range(0, vs.Length).ToArray();
            // Path-halving find: each step points a node at its grandparent, keeping chains short.
            static int Root(int[] par, int i) { while (par[i] != i) i = par[i] = par[par[i]]; return i; }
            var idx = core.SubMeshes.SelectMany(s => s.Indices.Select(i => (int)i)).ToArray();
            // Each triangle links its second and third vertices to the first, so connected faces
            // end up in one island.
            for (int f = 0; f < idx.Length; f += 3) { par[Root(par, idx[f + 1])] = Root(par, idx[f]); par[Root(par, idx[f + 2])] = Root(par, idx[f]); }
            // Only vertices used by some face form islands; unreferenced vertices are left out.
            var isl = idx.Distinct().GroupBy(i => Root(par, i)).Select(q => q.ToArray()).ToList();
            var bb = isl.Select(q => q.Aggregate((Min: new Vector3(1e9f), Max: new Vector3(-1e9f)), (c, i) => (Vector3.Min(c.Min, P[i]), Vector3.Max(c.Max, P[i])))).ToArray();
            // cp: islands whose XZ bounding boxes overlap are grouped together.
            var cp = Enumerable.Range(0, isl.Count).ToArray();
            static int Top(int[] cp, int i) { while (cp[i] != i) i = cp[i] = cp[cp[i]]; return i; }
            for (int i = 0; i < isl.Count; i++) for (int j = i + 1; j < isl.Count; j++)
                if (bb[i].Min.X <= bb[j].Max.X && bb[j].Min.X <= bb[i].Max.X && bb[i].Min.Z <= bb[j].Max.Z && bb[j].Min.Z <= bb[i].Max.Z)
                    cp[Top(cp, j)] = Top(cp, i);
            // Playfield = the group with the largest vertical span; its lowest vertex is the floor height.
            var top = new HashSet<int>(Enumerable.Range(0, isl.Count).GroupBy(c => Top(cp, c))
                .Select(q => (comp: (IEnumerable<int>)q.SelectMany(i => isl[i]).ToHashSet(),
                              span: (float)q.Max(c => isl[c].Max(i => P[i].Y)) - q.Min(c => isl[c].Min(i => P[i].Y))))
                .OrderByDescending(t => t.span).ToList()[0].comp);
            // Centroid is over distinct vertices, so densely meshed areas pull it harder than
            // sparse ones.
            var cc = top.Aggregate(Vector3.Zero, (c, i) => c + P[i]) / top.Count;
            float floorY = top.Min(i => P[i].Y);
            var lo = top.Aggregate(new Vector3(1e9f), (c, i) => Vector3.Min(c, P[i]));
            var hi = top.Aggregate(new Vector3(-1e9f), (c, i) => Vector3.Max(c, P[i]));
            // The playfield box is widened in X and Z by 15% of its size on each side; a 100-unit
            // span gains 15 units per side. Its height is left as it is.
            var m = (hi - lo) * new Vector3(0.15f, 0, 0.15f); lo -= m; hi += m;
            var all = new ModelWriter(dir);
            int part = 0;
            foreach (string matName in new[] { anchor }.Concat(companions)) {
                var mesh = md.Meshes.FirstOrDefault(q => md.Materials[q.MaterialIndex].Name == matName);
                if (mesh == null) continue;
                var mvs = mesh.GetVertices();
                var mP = ReferenceEquals(mesh, core) ? P : WorldPositions(md, mesh, mvs);
                var midx = mesh.SubMeshes.SelectMany(s => s.Indices.Select(i => (int)i)).ToArray();
                var rel = new Dictionary<int, int>();
                var verts = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>();
                var ti = new List<int>();
                for (int f = 0; f < midx.Length; f += 3) {
                    // The anchor keeps faces whose first vertex is in the playfield; companions
                    // keep faces whose centroid lies inside the widened XZ box, with height
                    // ignored.
                    bool keep = ReferenceEquals(mesh, core)
                        ? top.Contains(midx[f])
                        : (mP[midx[f]] + mP[midx[f + 1]] + mP[midx[f + 2]]) / 3f is var ct && ct.X >= lo.X && ct.X <= hi.X && ct.Z >= lo.Z && ct.Z <= hi.Z; // companions keep faces near the playfield
                    if (!keep) continue;
                    for (int v = 0; v < 3; v++) { int i = midx[f + v];
                        // rel maps source vertex to output vertex so shared vertices are written
                        // once.
                        if (!rel.TryGetValue(i, out var r)) { rel[i] = r = verts.Count;
                            verts.Add(new Vector3(mP[i].X - cc.X, mP[i].Y - floorY, mP[i].Z - cc.Z));
                            // The tiny upward nudge keeps a zero normal from normalising to NaN,
                            // turning it into straight up.
                            nrm.Add(Vector3.Normalize(new Vector3(mvs[i].Normal.X, mvs[i].Normal.Y, mvs[i].Normal.Z) + new Vector3(0, 0.0001f, 0)));
                            uv.Add(new Vector2(mvs[i].TexCoord0.X, mvs[i].TexCoord0.Y)); }
                        ti.Add(r); } }
                // A material with no kept faces produces no part and does not advance the part
                // number.
                if (ti.Count == 0) continue;
                string tex = md.Materials[mesh.MaterialIndex].Texture0Name;
                all.AddStatic(name, $"{name}_{part++}", tex, verts, nrm, uv, ti, 0.5f);
                if (tex != null && textures.TryGetValue(tex, out var tx)) all.AddRawTexture(name, tex, tx.Width, tx.Height, tx.ToRGBA(0));
            }
            all.Finish(new { source = $"a/0/8/2 #{entry} {anchor}", height = hi.Y - floorY });
            Console.WriteLine($"{name}: {part} parts from a/0/8/2 #{entry} ({anchor})");
            // Only the first model containing the anchor material is exported.
            return;
        }
        Console.Error.WriteLine($"skip {name}: {anchor} not found in a/0/8/2 #{entry}");
    }
}
