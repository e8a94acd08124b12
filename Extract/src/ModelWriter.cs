/*
 * Collects skeletons, mesh geometry, textures and animation from H3D and GFL2 data into one output
 * directory: vertex and index data go to model.bin, sampled animation to anim.bin, and all
 * metadata to model.json. Bones are merged by name into one shared list, so every model, static
 * mesh and motion added later indexes the same rig. Mesh vertices are moved into the merged rig's
 * bind-pose space and their skin indices remapped to it. X is negated on positions, normals and
 * translations, quaternion Y and Z are negated, and triangle winding is flipped to match. Finish
 * closes both binary streams and writes the JSON, so it comes after every Add call; AddSwim relies
 * on clips 0 and 1 of the "chara" set having been added through AddMotion.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using SPICA.Formats.CtrH3D;
using SPICA.Formats.CtrH3D.Animation;
using SPICA.Formats.CtrH3D.Model;
using SPICA.Formats.CtrH3D.Model.Material;
using SPICA.Formats.CtrH3D.Model.Mesh;
using SPICA.Formats.CtrH3D.Texture;
using SPICA.Formats.GFL2.Model;
using SPICA.Formats.GFL2.Motion;
using SPICA.Math3D;
using SPICA.PICA.Commands;
using SPICA.PICA.Converters;

/// <summary>Writes glTF-equivalent data without glTF: nodes, per-mesh geometry in one flat buffer, RGBA PNGs, and per-bone animation tracks as flat float32.</summary>
internal sealed class ModelWriter
{
	/// <summary>
	/// Parent is an index into bones, or -1 for a root; R holds Euler angles applied as X, then Y,
	/// then Z.
	/// </summary>
	private sealed class Bone { public string Name = ""; public int Parent; public Vector3 T, R, S; }
	private readonly string dir;
	private readonly List<Bone> bones = [];
	private readonly Dictionary<string, int> boneIndex = [];
	private readonly BinaryWriter bin, anim;
	/// <summary>
	/// Largest vertex Y seen across H3D meshes. It starts at 0, so AddSwim gives up unless some
	/// vertex lies above the origin.
	/// </summary>
	private float maxY;
	private readonly List<object> meshes = [];
	private readonly List<string> meshNames = [];
	/// <summary>
	/// Decoded textures keyed by name, with the part that added them; BakeMasks edits these buffers
	/// in place before Finish writes them.
	/// </summary>
	private readonly Dictionary<string, (int w, int h, byte[] rgba, string part)> pixels = [];
	private readonly Dictionary<string, string> textures = [], shiny = [];
	private readonly List<object> anims = [];

	public ModelWriter(string dir)
	{
		this.dir = dir; Directory.CreateDirectory(dir);
		bin = new BinaryWriter(File.Create(Path.Combine(dir, "model.bin")));
		anim = new BinaryWriter(File.Create(Path.Combine(dir, "anim.bin")));
	}

	public void AddSkeleton(H3DDict<H3DBone> skeleton)
	{
		foreach (var b in skeleton)
		{
			if (boneIndex.ContainsKey(b.Name)) continue;
			// A bone without a parent index but ending in "_attach" hangs under its stem, so
			// "Head_attach" gets "Head". The parent only resolves if it is already in boneIndex,
			// so Parent always points to an earlier list entry. A duplicate name keeps the first
			// bind pose.
			string? parent = b.ParentIndex >= 0 ? skeleton[(int)b.ParentIndex].Name : b.Name.EndsWith("_attach") ? b.Name[..^"_attach".Length] : null;
			boneIndex[b.Name] = bones.Count;
			bones.Add(new Bone { Name = b.Name, Parent = parent != null && boneIndex.TryGetValue(parent, out int p) ? p : -1, T = b.Translation, R = b.Rotation, S = b.Scale });
		}
	}

	public void AddModel(string part, H3DModel mdl, IReadOnlyDictionary<string, string>? fragShaders = null)
	{
		AddSkeleton(mdl.Skeleton);
		// Computed after the skeleton merge so the model's own bones are included.
		var world = World();
		var names = mdl.MeshNodesTree?.ToList() ?? [];
		foreach (var mesh in mdl.Meshes)
		{
			var mat = mdl.Materials[(int)mesh.MaterialIndex];
			// Silhouette meshes and meshes without a base texture produce no output.
			if (mesh.Type == H3DMeshType.Silhouette || mat.Texture0Name == null) continue;
			var (pos, tris) = Geometry(mdl.Skeleton, mesh, world);
			if (tris.Count == 0) continue;

			// Per-mesh block: float3 positions, float3 normals, float2 UVs, four byte bone
			// indices, four byte weights, then ushort triangle indices; offset and counts in the
			// JSON locate each array.
			long start = bin.BaseStream.Position;
			foreach (var v in pos) maxY = MathF.Max(maxY, v.Position.Y);
			foreach (var v in pos) { bin.Write(-v.Position.X); bin.Write(v.Position.Y); bin.Write(v.Position.Z); }
			foreach (var v in pos) { bin.Write(-v.Normal.X); bin.Write(v.Normal.Y); bin.Write(v.Normal.Z); }
			foreach (var v in pos) { bin.Write(v.TexCoord0.X); bin.Write(v.TexCoord0.Y); }
			foreach (var v in pos) for (int i = 0; i < 4; i++) bin.Write((byte)v.Indices[i]);
			foreach (var v in pos)
			{
				// Weights are quantized to bytes and the rounding error is folded into the first
				// slot so they sum to 255; 0.5/0.5 rounds to 128+128=256, so w[0] becomes 127.
				int[] w = Enumerable.Range(0, 4).Select(i => (int)MathF.Round(v.Weights[i] * 255)).ToArray();
				w[0] += 255 - w.Sum();
				foreach (int b in w) bin.Write((byte)Math.Clamp(b, 0, 255));
			}
			// Winding is already flipped in Geometry.
			foreach (int i in tris) bin.Write((ushort)i);

			var tm = mat.MaterialParams.TextureCoords[0];
			var at = mat.MaterialParams.AlphaTest;
			// With no node name, meshNames holds null while the JSON node falls back to the
			// material name.
			string node = mesh.NodeIndex < names.Count ? names[(int)mesh.NodeIndex] : null!;
			meshNames.Add(node);
			meshes.Add(new { part, node = node ?? mat.Name, name = mat.Name, texture = mat.Texture0Name, offset = start, verts = pos.Count, idx = tris.Count,
				scale = new[] { tm.Scale.X, tm.Scale.Y }, offsetUV = new[] { tm.Translation.X, tm.Translation.Y },
				alphaTest = at.Enabled, alphaRef = at.Reference / 255f, layer = mesh.Layer, priority = mesh.Priority,
				wrapU = mat.TextureMappers[0].WrapU.ToString(), wrapV = mat.TextureMappers[0].WrapV.ToString(),
				blend = mat.MaterialParams.ColorOperation.BlendMode == PICABlendMode.Blend
					? mat.MaterialParams.BlendFunction.ColorSrcFunc + "/" + mat.MaterialParams.BlendFunction.ColorDstFunc : null,
				depthWrite = mat.MaterialParams.DepthColorMask.DepthWrite,
				frag = fragShaders != null && fragShaders.TryGetValue(mat.Name, out var f) ? f : null,
				emission = Rgb(mat.MaterialParams.EmissionColor),
				constants = new[] { mat.MaterialParams.Constant0Color, mat.MaterialParams.Constant1Color, mat.MaterialParams.Constant2Color,
					mat.MaterialParams.Constant3Color, mat.MaterialParams.Constant4Color, mat.MaterialParams.Constant5Color }.Select(Rgb).ToArray(),
				masks = new[] { mat.Texture1Name, mat.Texture2Name }.Where(t => t != null).Cast<string>().ToArray() });
		}
	}

	/// <summary>
	/// Alpha is dropped; components are scaled to 0..1.
	/// </summary>
	private static float[] Rgb(RGBA c) => new[] { c.R / 255f, c.G / 255f, c.B / 255f };

	/// <summary>Writes static geometry in the same mesh layout as H3D geometry, bound to a single root bone.</summary>
	public void AddStatic(string part, string name, string texture, List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs, List<int> tris, float alphaRef)
	{
		// Static geometry binds to bone 0, so a unit-scale root is created when no skeleton has
		// been added yet.
		if (bones.Count == 0) { boneIndex["root"] = 0; bones.Add(new Bone { Name = "root", Parent = -1, S = Vector3.One }); }
		long start = bin.BaseStream.Position;
		foreach (var p in positions)
		{
			bin.Write(-p.X);
			bin.Write(p.Y);
			bin.Write(p.Z);
		}
		foreach (var n in normals)
		{
			bin.Write(-n.X);
			bin.Write(n.Y);
			bin.Write(n.Z);
		}
		foreach (var uv in uvs)
		{
			bin.Write(uv.X);
			bin.Write(uv.Y);
		}
		// Each int writes four zero bytes, i.e. the four bone indices of one vertex.
		foreach (var _ in positions) bin.Write(0);
		// Weight bytes 255,0,0,0 give full weight to bone 0.
		foreach (var _ in positions)
		{
			bin.Write((byte)255);
			bin.Write((byte)0);
			bin.Write((byte)0);
			bin.Write((byte)0);
		}
		for (int i = 0; i < tris.Count; i += 3) // winding flipped for the X negation above
		{
			bin.Write((ushort)tris[i]);
			bin.Write((ushort)tris[i + 2]);
			bin.Write((ushort)tris[i + 1]);
		}
		// Unlike H3D meshes, this entry carries a shiny flag and no frag, emission, constants or
		// masks.
		meshes.Add(new { part, node = name, name, texture, offset = start, verts = positions.Count, idx = tris.Count,
			scale = new[] { 1f, 1f }, offsetUV = new float[2], alphaTest = true, alphaRef, layer = 0, priority = 0,
			wrapU = "Repeat", wrapV = "Repeat", blend = (string?)null, depthWrite = true, shiny = true });
	}

	/// <summary>
	/// Overwrites any texture already held under the name.
	/// </summary>
	public void AddRawTexture(string part, string name, int w, int h, byte[] rgba) => pixels[name] = (w, h, rgba, part);

	public void AddTextures(string part, IEnumerable<H3DTexture> list)
	{
		foreach (var tex in list)
		{
			if (pixels.ContainsKey(tex.Name)) continue; // the first part added owns shared maps
			pixels[tex.Name] = (tex.Width, tex.Height, tex.ToRGBA(), part);
		}
	}

	public void AddShinyTextures(IEnumerable<H3DTexture> list)
	{
		Directory.CreateDirectory(Path.Combine(dir, "shiny"));
		foreach (var tex in list)
		{
			// The JSON maps the source texture name to this relative PNG path.
			string rel = "shiny/" + Path.GetFileNameWithoutExtension(tex.Name) + ".png";
			Png.Write(Path.Combine(dir, rel), tex.Width, tex.Height, tex.ToRGBA());
			shiny[tex.Name] = rel;
		}
	}

	/// <summary>Tints each color map by the colors of its masks, weighted by each mask's alpha.</summary>
	public void BakeMasks(Func<string, string, Vector3> color)
	{
		foreach (var (texName, (w, h, rgba, part)) in pixels)
		{
			string baseName = Path.GetFileNameWithoutExtension(texName);
			// An "_on" variant is tinted by the same masks as its plain base.
			if (baseName.EndsWith("_on")) baseName = baseName[..^3];
			foreach (var (maskName, (mw, mh, mask, _)) in pixels)
			{
				string mn = Path.GetFileNameWithoutExtension(maskName);
				// A mask is the base name plus "_m0" and one character, at the same size: "body"
				// matches "body_m01". The last two characters ("01") select the color.
				if (mn.Length != baseName.Length + 4 || !mn.StartsWith(baseName + "_m0") || mw != w || mh != h) continue;
				var c = color(part, mn[^2..]);
				for (int i = 0; i < rgba.Length; i += 4)
				{
					float s = mask[i + 3] / 255f;
					// Each channel is scaled by lerp(1, c, alpha): at alpha 1 and c 0.5 the
					// channel halves, and at alpha 0 it is untouched.
					for (int ch = 0; ch < 3; ch++) rgba[i + ch] = (byte)(rgba[i + ch] * (1 - s + s * c[ch]));
				}
			}
		}
	}

	public void AddMotion(string set, GFMotion motion, List<GFBone> source, bool retarget)
	{
		var skel  = motion.SkeletalAnimation != null ? motion.ToH3DSkeletalAnimation(source) : null;
		var mat   = motion.MaterialAnimation != null ? motion.ToH3DMaterialAnimation() : null;
		var vis   = motion.VisibilityAnimation != null ? motion.ToH3DVisibilityAnimation() : null;
		// The frame count includes both end frames, so FramesCount 30 gives 31 samples.
		int frames = (int)motion.FramesCount + 1;
		if (frames > 3000) Console.Error.WriteLine($"[models] WARN {set} motion {motion.Index}: {frames} frames");
		var srcT = source.ToDictionary(b => b.Name, b => b.Translation);
		// When retargeting, every root bone of the rig reads the curve of the source's first bone.
		string? hip = source.Count > 0 ? source[0].Name : null;
		var tracks = skel?.Elements.ToDictionary(e => e.Name, e => e.Content) ?? [];
		var samples = new List<(int bone, int mask, List<float[]>)>();

		for (int i = 0; i < bones.Count; i++)
		{
			var b = bones[i];
			string? curveName = retarget && b.Parent < 0 ? hip : b.Name;
			if (curveName == null || !tracks.TryGetValue(curveName, out object? content)) continue;

			var list = new List<float[]>();
			var bindQ = Euler(b.R);
			for (int f = 0; f < frames; f++)
			{
				var t = b.T; var s = b.S; var q = bindQ;
				// Only the sampled offset from the source bind is added: a source bind Y of 1
				// animated to 1.2 raises the target by 0.2 above its own bind.
				if (retarget && srcT.TryGetValue(curveName, out var bind))
				{
					var st = bind; Sample(content, f, b.R, ref st, ref q, ref s);
					t += st - bind; // only the difference crosses the rig rename
				}
				else Sample(content, f, b.R, ref t, ref q, ref s);
				// Ten floats per frame: translation, quaternion XYZW, scale, in the mirrored
				// convention of BindOf.
				list.Add([-t.X, t.Y, t.Z, q.X, -q.Y, -q.Z, q.W, s.X, s.Y, s.Z]);
			}
			int mask = MaskOf(list, BindOf(b));
			// Bones that never leave bind are omitted and keep their rest pose.
			if (mask != 0) samples.Add((i, mask, list));
		}
		// Wait (0) and walk (1) clips are kept for AddSwim.
		if (set == "chara" && motion.Index <= 1) charaClips[motion.Index] = (frames, samples);
		long offset = WriteSamples(frames, samples);

		var materials = new List<object>();
		if (mat != null)
			foreach (var e in mat.Elements)
				if (e.TargetType == H3DTargetType.MaterialTexCoord0Trans && e.Content is H3DAnimVector2D v)
				{
					long o = anim.BaseStream.Position;
					// Two floats per frame for the UV translation; a missing axis writes 0.
					for (int f = 0; f < frames; f++) { anim.Write(v.X.Exists ? v.X.GetFrameValue(f) : 0); anim.Write(v.Y.Exists ? v.Y.GetFrameValue(f) : 0); }
					materials.Add(new { e.Name, offset = o });
				}

		var flags = new List<object>();
		if (vis != null)
			foreach (var e in vis.Elements)
				if (e.Content is H3DAnimBoolean bo)
				{
					long o = anim.BaseStream.Position;
					// One byte per frame, 1 when visible.
					for (int f = 0; f < frames; f++) anim.Write((byte)(bo.GetFrameValue(f) ? 1 : 0));
					flags.Add(new { e.Name, offset = o });
				}

		anims.Add(new { set, index = motion.Index, frames, motion.IsLooping, offset,
			bones = samples.Select(s => new[] { s.bone, s.mask }), materials, flags });
	}

	/// <summary>The bone's bind pose in the same layout as a sampled frame.</summary>
	private static float[] BindOf(Bone bone)
	{
		var q = Euler(bone.R);
		return [-bone.T.X, bone.T.Y, bone.T.Z, q.X, -q.Y, -q.Z, q.W, bone.S.X, bone.S.Y, bone.S.Z];
	}

	/// <summary>
	/// Bit 1 marks moved translation, bit 2 rotation, bit 4 scale, set when any frame departs from
	/// bind.
	/// </summary>
	private static int MaskOf(List<float[]> list, float[] bind)
	{
		int mask = 0;
		foreach (float[] p in list)
		{
			if (Diff(p, bind, 0, 3) > 1e-3f) mask |= 1;
			// Rotation compares |dot| with 1 so q and -q count as the same orientation.
			if (MathF.Abs(MathF.Abs(p[3] * bind[3] + p[4] * bind[4] + p[5] * bind[5] + p[6] * bind[6]) - 1f) > 1e-5f) mask |= 2;
			if (Diff(p, bind, 7, 3) > 1e-4f) mask |= 4;
		}
		return mask;
	}

	/// <summary>
	/// Frame-major and interleaved: for each frame, every listed bone writes only its masked
	/// channels, so a bone with mask 5 adds six floats per frame.
	/// </summary>
	private long WriteSamples(int frames, List<(int bone, int mask, List<float[]> samples)> samples)
	{
		long o = anim.BaseStream.Position;
		for (int f = 0; f < frames; f++)
			foreach (var (_, mask, list) in samples)
			{
				float[] p = list[f];
				if ((mask & 1) != 0) for (int i = 0; i < 3; i++) anim.Write(p[i]);
				if ((mask & 2) != 0) for (int i = 3; i < 7; i++) anim.Write(p[i]);
				if ((mask & 4) != 0) for (int i = 7; i < 10; i++) anim.Write(p[i]);
			}
		return o;
	}

	/// <summary>Generated 60-frame clip 90: the wait pose with arm and leg rotations slerped 60% toward the walk, the waist lowered with a slight bob.</summary>
	public const int SwimIndex = 90, SwimFrames = 60;
	private readonly Dictionary<int, (int frames, List<(int bone, int mask, List<float[]>)> bones)> charaClips = [];

	public object? AddSwim()
	{
		// Needs the wait clip, a bone named Waist and some positive vertex height; otherwise no
		// clip is added.
		if (!charaClips.TryGetValue(0, out var wait) || !boneIndex.TryGetValue("Waist", out int waist) || maxY <= 0) return null;
		charaClips.TryGetValue(1, out var walk);
		// M42 is the Y translation of the Waist's world bind matrix.
		float dy = World()[waist].M42;                   // bind height above the feet
		// The waist sinks by 90% of its bind height, with a bob of 1.5% of model height.
		float hover = .9f * dy;
		float bob = .015f * maxY;
		var waitM = wait.bones.ToDictionary(t => t.bone, t => t.Item3);
		var walkM = walk.bones?.ToDictionary(t => t.bone, t => t.Item3) ?? [];
		var samples = new List<(int bone, int mask, List<float[]>)>();
		void emit(int index, float[] bind, List<float[]>? a, List<float[]>? b, bool limb, float t, bool body)
		{
			var list = new List<float[]>();
			for (int f = 0; f < SwimFrames; f++)
			{
				// Source frames are resampled by integer scaling: a 120-frame wait contributes
				// every second frame.
				var p = (float[])(a != null ? a[f * wait.frames / SwimFrames] : bind).Clone();
				// Without a walk clip the default tuple has 0 frames and limbs stay on the wait
				// pose.
				if (limb && walk.frames > 0)
				{
					var r = b != null ? b[f * walk.frames / SwimFrames] : bind;
					var qa = new Quaternion(p[3], p[4], p[5], p[6]);
					var qb = new Quaternion(r[3], r[4], r[5], r[6]);
					var q = Quaternion.Slerp(qa, qb, t);
					p[3] = q.X; p[4] = q.Y; p[5] = q.Z; p[6] = q.W;
				}
				// One sine period over the 60 frames, so the loop closes smoothly.
				if (body) p[1] += -hover + bob * MathF.Sin(2 * MathF.PI * f / 60);
				list.Add(p);
			}
			int mask = MaskOf(list, bind);
			if (mask != 0) samples.Add((index, mask, list));
		}
		for (int i = 0; i < bones.Count; i++)
		{
			bool limb = Regex.IsMatch(bones[i].Name, "^[LR](Arm|ForeArm|Thigh|Leg)$");
			// Bones the wait clip leaves at bind are skipped, unless they are walking limbs or the
			// waist.
			if (!waitM.ContainsKey(i) && !(limb && walkM.ContainsKey(i)) && i != waist) continue; // twists etc. keep binding
			var bind = BindOf(bones[i]);
			emit(i, bind, waitM.TryGetValue(i, out var sa) ? sa : null,
				walkM.TryGetValue(i, out var sb) ? sb : null, limb, .6f, i == waist);
		}
		long o = WriteSamples(SwimFrames, samples);
		anims.Add(new { set = "chara", index = SwimIndex, frames = SwimFrames, IsLooping = true, offset = o,
			bones = samples.Select(s => new[] { s.bone, s.mask }), materials = new List<object>(), flags = new List<object>() });
		// depth is the waist height as a fraction of maxY.
		return new { toe = 0f, depth = dy / maxY, ankle = .9f, clip = maxY, derivation = "swim clip 90 from wait+walk" };
	}

	/// <summary>
	/// Largest absolute difference over n components starting at o.
	/// </summary>
	private static float Diff(float[] a, float[] b, int o, int n)
	{
		float m = 0;
		for (int i = o; i < o + n; i++) m = MathF.Max(m, MathF.Abs(a[i] - b[i]));
		return m;
	}

	/// <summary>Writes the textures and model.json; extra is stored in the JSON as given.</summary>
	public void Finish(object? extra = null)
	{
		foreach (var (tex, (w, h, rgba, _)) in pixels)
		{
			string stem = Path.GetFileNameWithoutExtension(tex);
			// Mask textures are not written as their own PNGs.
			if (Regex.IsMatch(stem, "_m0[0-9]$")) continue; // baked into the base map
			Png.Write(Path.Combine(dir, stem + ".png"), w, h, rgba);
			textures[tex] = stem + ".png";
		}
		var json = new
		{
			version = 2,
			bones = bones.Select(b => { var q = Euler(b.R); return new { b.Name, b.Parent, T = new[] { -b.T.X, b.T.Y, b.T.Z }, R = new[] { q.X, -q.Y, -q.Z, q.W }, S = new[] { b.S.X, b.S.Y, b.S.Z } }; }),
			meshes, textures, shiny, anims, extra
		};
		// Closing the writers flushes the binary files before the JSON that points into them.
		bin.Dispose(); anim.Dispose();
		File.WriteAllText(Path.Combine(dir, "model.json"), JsonSerializer.Serialize(json));
	}

	public string Summary => $"{bones.Count} bones, {meshes.Count} meshes, {pixels.Count} textures, {anims.Count} motions";

	// ---- transforms ----

	private Matrix4x4[] World()
	{
		// A single forward pass works because every Parent index is lower than its child's.
		var res = new Matrix4x4[bones.Count];
		for (int i = 0; i < bones.Count; i++)
		{
			var b = bones[i];
			// Row-vector order: scale, then X, Y, Z rotation, then translation, then the parent's
			// world matrix.
			var m = Matrix4x4.CreateScale(b.S) * Matrix4x4.CreateRotationX(b.R.X) * Matrix4x4.CreateRotationY(b.R.Y) * Matrix4x4.CreateRotationZ(b.R.Z) * Matrix4x4.CreateTranslation(b.T);
			res[i] = b.Parent >= 0 ? m * res[b.Parent] : m;
		}
		return res;
	}

	/// <summary>
	/// Same X-then-Y-then-Z order as World, so bind quaternions agree with bind matrices.
	/// </summary>
	private static Quaternion Euler(Vector3 r) => Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationX(r.X) * Matrix4x4.CreateRotationY(r.Y) * Matrix4x4.CreateRotationZ(r.Z));

	/// <summary>Samples one frame of a transform or quaternion track; channels without a curve keep the values passed in.</summary>
	private static void Sample(object? content, int f, Vector3 bindEuler, ref Vector3 t, ref Quaternion q, ref Vector3 s)
	{
		switch (content)
		{
			case H3DAnimTransform tr:
				// Euler tracks: each axis without a curve keeps its passed-in value; rotation
				// falls back per axis to the bind angles and is only rebuilt when some axis is
				// animated.
				s = new Vector3(tr.ScaleX.Exists ? tr.ScaleX.GetFrameValue(f) : s.X, tr.ScaleY.Exists ? tr.ScaleY.GetFrameValue(f) : s.Y, tr.ScaleZ.Exists ? tr.ScaleZ.GetFrameValue(f) : s.Z);
				t = new Vector3(tr.TranslationX.Exists ? tr.TranslationX.GetFrameValue(f) : t.X, tr.TranslationY.Exists ? tr.TranslationY.GetFrameValue(f) : t.Y, tr.TranslationZ.Exists ? tr.TranslationZ.GetFrameValue(f) : t.Z);
				if (tr.RotationX.Exists || tr.RotationY.Exists || tr.RotationZ.Exists)
					q = Euler(new Vector3(tr.RotationX.Exists ? tr.RotationX.GetFrameValue(f) : bindEuler.X, tr.RotationY.Exists ? tr.RotationY.GetFrameValue(f) : bindEuler.Y, tr.RotationZ.Exists ? tr.RotationZ.GetFrameValue(f) : bindEuler.Z));
				break;
			case H3DAnimQuatTransform qt:
				if (qt.HasTranslation) t = qt.GetTranslationValue(f);
				if (qt.HasRotation) q = qt.GetRotationValue(f);
				if (qt.HasScale) s = qt.GetScaleValue(f);
				break;
		}
	}

	// ---- geometry ----

	private (List<PICAVertex> verts, List<int> tris) Geometry(H3DDict<H3DBone> skeleton, H3DMesh mesh, Matrix4x4[] world)
	{
		var raw = mesh.GetVertices();
		var verts = new List<PICAVertex>();
		var tris = new List<int>();
		foreach (var sm in mesh.SubMeshes)
		{
			// Indices are deduplicated per submesh only, since each submesh has its own bone
			// table; a vertex shared by two submeshes is emitted twice.
			var map = new Dictionary<ushort, int>();
			var w = new int[3];
			for (int i = 0; i < sm.Indices.Length; i++)
			{
				ushort src = sm.Indices[i];
				if (!map.TryGetValue(src, out int idx))
				{
					map[src] = idx = verts.Count;
					verts.Add(Transform(raw[src], sm, skeleton, world));
				}
				w[i % 3] = idx;
				// Each triangle is emitted as 0,2,1 to undo the mirror from negating X.
				if (i % 3 == 2) { tris.Add(w[0]); tris.Add(w[2]); tris.Add(w[1]); }
			}
		}
		return (verts, tris);
	}

	/// <summary>
	/// Indices past the source skeleton fall back to the merged list.
	/// </summary>
	private string BoneName(H3DDict<H3DBone> sk, int i) => i < sk.Count ? sk[i].Name : bones[i].Name;

	private PICAVertex Transform(PICAVertex v, H3DSubMesh sm, H3DDict<H3DBone> skeleton, Matrix4x4[] world)
	{
		// H3D mesh bone indices address the skeleton they were exported with, which can differ from the combined rig
		bool localSpace = sm.BoneIndices.All(i => i < skeleton.Count);
		// Looked up from the source index before the remapping below overwrites it.
		string first = BoneName(skeleton, sm.BoneIndices[v.Indices[0]]);
		Matrix4x4 m;
		if (sm.Skinning == H3DSubMeshSkinning.Smooth)
		{
			if (localSpace)
			{
				// Smooth-skinned vertices are taken out of the source skeleton's bind space of the
				// first bone and put into the merged rig's world pose of the same bone name.
				Matrix4x4.Invert(skeleton[sm.BoneIndices[v.Indices[0]]].GetWorldTransform(skeleton), out var inv);
				m = inv * world[boneIndex[first]];
			}
			else m = Matrix4x4.Identity;
			float sum = v.Weights[0] + v.Weights[1] + v.Weights[2] + v.Weights[3];
			for (int i = 0; i < 4; i++)
				v.Indices[i] = v.Weights[i] > 0 ? boneIndex[BoneName(skeleton, sm.BoneIndices[v.Indices[i]])] : 0;
			if (sum > 0)
				for (int i = 0; i < 4; i++) v.Weights[i] /= sum;
			else
			{
				v.Indices[0] = boneIndex[first];
				v.Weights = new BoneWeights { w0 = 1f };
			}
		}
		else
		{
			// Rigid vertices are stored relative to their bone, so they are moved by its world
			// bind matrix and bound to it alone.
			m = world[boneIndex[first]];
			v.Indices[0] = boneIndex[first];
			v.Indices[1] = v.Indices[2] = v.Indices[3] = 0;
			v.Weights = new BoneWeights { w0 = 1f };
		}
		v.Position = Vector4.Transform(new Vector3(v.Position.X, v.Position.Y, v.Position.Z), m);
		// With W = 0 the translation part of m does not affect the normal.
		v.Normal.W = 0;
		v.Normal = Vector4.Normalize(Vector4.Transform(v.Normal, m));
		return v;
	}
}
