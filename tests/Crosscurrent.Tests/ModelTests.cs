/*
 * Tests the model export path. ModelWriter is given a hand-built SPICA model and texture, and its
 * model.json, model.bin and PNG are checked down to byte counts and the first vertex. Dress and
 * Program.Export run against the synthetic Ultra Sun dump from Gen7Tests. Last, the "models" kind
 * runs through Extractors, where the dress table is written before the run fails its model-count
 * check. Each test writes into its own temp folder.
 */
using System.Numerics;
using System.Text.Json;
using Crosscurrent.Extract;
using SPICA.Formats.CtrH3D;
using SPICA.Formats.CtrH3D.Model;
using SPICA.Formats.CtrH3D.Model.Material;
using SPICA.Formats.CtrH3D.Model.Mesh;
using SPICA.Formats.CtrH3D.Texture;
using SPICA.PICA.Converters;

namespace Crosscurrent.Tests;

public class ModelTests
{
    [Fact]
    public void ModelWriter_writes_bones_meshes_buffer_and_textures_and_leaves_out_silhouettes()
    {
        var dir = Synth.TempDir();
        // Arm is a child of Root (ParentIndex 0), offset by 1 in y, so its world transform moves a
        // point up by one.
        var skeleton = new H3DDict<H3DBone>
        {
            new() { Name = "Root" },
            new() { Name = "Arm", ParentIndex = 0, Translation = new Vector3(0, 1, 0) },
        };
        // V makes a vertex facing +z whose uv equals its x and y.
        PICAVertex V(float x, float y) => new() { Position = new Vector4(x, y, 0, 1), Normal = new Vector4(0, 0, 1, 0), TexCoord0 = new Vector4(x, y, 0, 0) };
        // Each mesh is a unit square: 4 vertices, 6 indices for two triangles, rigidly bound to
        // bone 1 (Arm).
        H3DMesh Mesh(H3DMeshType type) => new()
        {
            Type = type, Vertices = [V(0, 0), V(1, 0), V(0, 1), V(1, 1)],
            SubMeshes = { new H3DSubMesh { Skinning = H3DSubMeshSkinning.Rigid, BoneIndices = [1], Indices = [0, 1, 2, 1, 3, 2] } },
        };
        // One Normal mesh and one Silhouette mesh. Only the Normal one should reach model.json.
        var model = new H3DModel
        {
            Skeleton = skeleton, MeshNodesTree = ["body"],
            Meshes = { Mesh(H3DMeshType.Normal), Mesh(H3DMeshType.Silhouette) },
            Materials = { new H3DMaterial { Name = "mat0", Texture0Name = "tex0" } },
        };
        // A 2×2 texture at 4 bytes per pixel is 16 bytes.
        var tex = new H3DTexture { Name = "tex0", Width = 2, Height = 2, Pixels = [.. Enumerable.Repeat((byte)200, 16)] };

        var w = new ModelWriter(dir);
        w.AddModel("body", model);
        w.AddTextures("body", [tex]);
        // Finish is called after all the Add calls. It writes model.json with the given object
        // among its fields.
        w.Finish(new { dex = 1 });

        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "model.json")));
        var bones = json.RootElement.GetProperty("bones");
        Assert.Equal(2, bones.GetArrayLength());
        // Arm's parent is bone 0, Root.
        Assert.Equal(0, bones[1].GetProperty("Parent").GetInt32());
        var mesh = Assert.Single(json.RootElement.GetProperty("meshes").EnumerateArray());
        Assert.Equal((4, 6, "body", "tex0"), (mesh.GetProperty("verts").GetInt32(), mesh.GetProperty("idx").GetInt32(), mesh.GetProperty("node").GetString(), mesh.GetProperty("texture").GetString()));
        Assert.Equal("tex0.png", json.RootElement.GetProperty("textures").GetProperty("tex0").GetString());
        // Per vertex: position and normal (3 floats each), uv (2 floats), 4 bone bytes, 4 weight bytes; then ushort indices.
        Assert.Equal(4 * (12 + 12 + 8 + 4 + 4) + 6 * 2, new FileInfo(Path.Combine(dir, "model.bin")).Length);
        // Rigid vertices take the Arm bone's world transform: (0,0) lands at y = 1.
        using (var bin = new BinaryReader(File.OpenRead(Path.Combine(dir, "model.bin"))))
            Assert.Equal((0f, 1f), (bin.ReadSingle(), bin.ReadSingle()));
        Assert.True(File.Exists(Path.Combine(dir, "tex0.png")));
    }

    [Fact]
    public void Dress_reads_both_tables_and_Export_merges_the_manifest_and_keeps_shading()
    {
        var dir = Synth.TempDir();
        using var ctr = new Ctr(Gen7Tests.UltraSun(dir));
        // true selects the male table. Its colour list 2 and accent ids each hold three entries in
        // this dump.
        var male = Dress.Read(ctr, true);
        Assert.Equal(3, male.Colors[2].Count);
        Assert.Equal(3, male.AccentIds.Count);
        var dressPath = Path.Combine(dir, "dress.json");
        Dress.Write(ctr, dressPath);
        using (var dress = JsonDocument.Parse(File.ReadAllText(dressPath)))
            Assert.Equal(3, dress.RootElement.GetProperty("female").GetProperty("skin").GetArrayLength());

        var outDir = Path.Combine(dir, "models");
        Directory.CreateDirectory(outDir);
        File.WriteAllText(Path.Combine(outDir, "shading.json"), "{\"mine\": true}");
        File.WriteAllText(Path.Combine(outDir, "manifest.json"), """{"schemaVersion": 2, "models": [{"name": "pm0025_00", "kind": "pokemon", "dir": "pokemon/pm0025_00", "species": 25}]}""");
        var skipped = new List<string>();
        // Export returns how many models it wrote, here 1. Each skip goes to the last callback as
        // a message, and pm0001_00 is skipped because SPICA is not included.
        int n = Program.Export(ctr, outDir, null!, 1, 3, int.MaxValue, null!, default, _ => { }, skipped.Add);
        Assert.Equal(1, n);
        Assert.Contains(skipped, s => s.StartsWith("skip pm0001_00") && s.Contains("SPICA is not included"));
        // An existing shading.json is left exactly as the user wrote it.
        Assert.Equal("{\"mine\": true}", File.ReadAllText(Path.Combine(outDir, "shading.json")));
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "manifest.json")));
        // The entry already in manifest.json is kept, and the product code of the dump is added.
        Assert.Equal("pm0025_00", manifest.RootElement.GetProperty("models")[0].GetProperty("name").GetString());
        Assert.Equal("CTR-P-A2AA", manifest.RootElement.GetProperty("product").GetString());
    }

    [Fact]
    public async Task Models_kind_writes_the_dress_table_then_stops_at_its_model_count_check()
    {
        var dir = Synth.TempDir();
        var outDir = Path.Combine(dir, "out");
        var ev = new Events();
        // Exit code 6 comes with an error saying no models were exported. dress.json still lands
        // in .partial/models, and no cache marker is written for the failed kind.
        Assert.Equal(6, await Extractors.Run(new ExtractRequest("gen7", Gen7Tests.UltraSun(dir), outDir, "models", false), ev, default));
        Assert.StartsWith("Only 0 models exported", ev.All.Single(e => e.Event == "error").Message);
        Assert.True(File.Exists(Path.Combine(outDir, ".partial", "models", "dress.json")));
        Assert.False(File.Exists(Cache.Marker(outDir, "models")));
    }
}
