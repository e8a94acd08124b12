// Stand-in for the SPICA library's H3D model types (SPICA is not served by any registry).
// Plain data holders: only the types and members Crosscurrent calls, holding their data as given.
using System.Numerics;
using SPICA.Formats.CtrH3D.Model;
using SPICA.Formats.CtrH3D.Model.Material;
using SPICA.Formats.CtrH3D.Model.Mesh;
using SPICA.Math3D;
using SPICA.PICA.Commands;
using SPICA.PICA.Converters;

namespace SPICA.Formats.CtrH3D
{
    /// <summary>A scene: the models it holds.</summary>
    public class H3D
    {
        public H3DDict<H3DModel> Models = new();
    }

    /// <summary>An ordered list of named items.</summary>
    public class H3DDict<T> : List<T> { }

    static class NotIncluded
    {
        public static NotSupportedException Error(string what) =>
            new($"{what}: SPICA is not included in this build (only a stand-in is).");
    }
}

namespace SPICA.Formats.CtrH3D.Model
{
    public class H3DModel
    {
        public string Name = "";
        public H3DDict<H3DBone> Skeleton = new();
        public H3DDict<H3DMesh> Meshes = new();
        public H3DDict<H3DMaterial> Materials = new();
        public List<string>? MeshNodesTree = new();
    }

    public class H3DBone
    {
        public string Name = "";
        public short ParentIndex = -1;
        public Vector3 Translation, Rotation, Scale = Vector3.One;

        /// <summary>This bone's scale, Euler rotation (X, Y, Z) and translation, then each parent's in turn.</summary>
        public Matrix4x4 GetWorldTransform(H3DDict<H3DBone> skeleton)
        {
            var m = Matrix4x4.Identity;
            for (var b = this; b != null; b = b.ParentIndex >= 0 ? skeleton[b.ParentIndex] : null)
                m *= Matrix4x4.CreateScale(b.Scale) * Matrix4x4.CreateRotationX(b.Rotation.X) * Matrix4x4.CreateRotationY(b.Rotation.Y)
                   * Matrix4x4.CreateRotationZ(b.Rotation.Z) * Matrix4x4.CreateTranslation(b.Translation);
            return m;
        }
    }
}

namespace SPICA.Formats.CtrH3D.Model.Material
{
    public class H3DMaterial
    {
        public string Name = "";
        public string? Texture0Name, Texture1Name, Texture2Name;
        public H3DMaterialParams MaterialParams = new();
        public H3DTextureMapper[] TextureMappers = [new(), new(), new()];
    }

    public class H3DMaterialParams
    {
        public H3DTextureCoord[] TextureCoords = [new(), new(), new()];
        public PICAAlphaTest AlphaTest;
        public PICAColorOperation ColorOperation;
        public PICABlendFunction BlendFunction;
        public PICADepthColorMask DepthColorMask;
        public RGBA EmissionColor, Constant0Color, Constant1Color, Constant2Color, Constant3Color, Constant4Color, Constant5Color;
    }

    public class H3DTextureCoord
    {
        public string Name = "";
        public Vector2 Scale = Vector2.One, Translation;
    }

    public class H3DTextureMapper
    {
        public PICATextureWrap WrapU, WrapV;
    }
}

namespace SPICA.Formats.CtrH3D.Model.Mesh
{
    public enum H3DMeshType { Normal, Silhouette }
    public enum H3DMeshSkinning { Mixed, Rigid, Smooth }
    public enum H3DSubMeshSkinning { None, Rigid, Smooth }

    public class H3DMesh
    {
        public ushort MaterialIndex, NodeIndex;
        public int Layer, Priority;
        public H3DMeshType Type;
        public H3DMeshSkinning Skinning;
        public PICAVertex[] Vertices = [];
        public List<H3DSubMesh> SubMeshes = new();

        /// <summary>
        /// Returns the stored array as is, while SPICA's H3DMesh decodes its vertices from the raw
        /// vertex buffer and its attribute layout.
        /// </summary>
        public PICAVertex[] GetVertices() => Vertices;
    }

    public class H3DSubMesh
    {
        public H3DSubMeshSkinning Skinning;
        public ushort[] BoneIndices = [];
        public ushort[] Indices = [];
    }
}

namespace SPICA.Formats.CtrH3D.Texture
{
    public class H3DTexture
    {
        public string Name = "";
        public int Width, Height;
        /// <summary>Straight 8-bit RGBA, Width * Height * 4 bytes.</summary>
        public byte[] Pixels = [];

        /// <summary>
        /// Ignores Face and returns Pixels as stored, while SPICA's H3DTexture decodes the chosen
        /// face from its native texture format into RGBA.
        /// </summary>
        public byte[] ToRGBA(int Face = 0) => Pixels;
    }
}
