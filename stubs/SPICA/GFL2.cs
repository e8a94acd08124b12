// Stand-in for the SPICA library's GFL2 (Game Freak) model, texture, shader and motion readers
// (SPICA is not served by any registry). Every reader and every conversion to H3D throws
// NotSupportedException: SPICA is not included in this build.
using System.Collections;
using System.Numerics;
using SPICA.Formats.CtrH3D;
using SPICA.Formats.CtrH3D.Animation;
using SPICA.Formats.CtrH3D.Texture;
using SPICA.Formats.GFL2.Model;
using SPICA.Formats.GFL2.Shader;
using SPICA.Formats.GFL2.Texture;

namespace SPICA.Formats.GFL2
{
    public class GFModelPack
    {
        public List<GFModel> Models = new();
        public List<GFTexture> Textures = new();
        public List<GFShader> Shaders = new();

        public GFModelPack() { }
        public GFModelPack(BinaryReader reader) => throw NotIncluded.Error("GFModelPack");

        public H3D ToH3D() => throw NotIncluded.Error("GFModelPack.ToH3D");
    }
}

namespace SPICA.Formats.GFL2.Model
{
    public class GFModel
    {
        public string Name = "";
        public List<GFBone> Skeleton = new();
        public List<GFMaterial> Materials = new();

        public GFModel(BinaryReader reader, string name) => throw NotIncluded.Error("GFModel " + name);
    }

    public class GFBone
    {
        public string Name = "";
        public Vector3 Translation;
    }

    public class GFMaterial
    {
        public string MaterialName = "", FragShaderName = "";
        public GFTextureCoord[] TextureCoords = [new(), new(), new()];
    }

    public class GFTextureCoord
    {
        public string Name = "";
    }
}

namespace SPICA.Formats.GFL2.Shader
{
    public class GFShader
    {
        public GFShader(BinaryReader reader) => throw NotIncluded.Error("GFShader");
    }
}

namespace SPICA.Formats.GFL2.Texture
{
    public class GFTexture
    {
        public string Name = "";
        public int Width, Height;

        public GFTexture(BinaryReader reader) => throw NotIncluded.Error("GFTexture");

        public H3DTexture ToH3DTexture() => throw NotIncluded.Error("GFTexture.ToH3DTexture");
    }
}

namespace SPICA.Formats.GFL2.Motion
{
    public class GFMotion
    {
        public int Index;
        public uint FramesCount;
        public bool IsLooping;
        public object? SkeletalAnimation, MaterialAnimation, VisibilityAnimation;

        public GFMotion(BinaryReader reader, int index) => throw NotIncluded.Error("GFMotion");

        public H3DAnimation ToH3DSkeletalAnimation(List<GFBone> skeleton) => throw NotIncluded.Error("GFMotion.ToH3DSkeletalAnimation");
        public H3DAnimation ToH3DMaterialAnimation() => throw NotIncluded.Error("GFMotion.ToH3DMaterialAnimation");
        public H3DAnimation ToH3DVisibilityAnimation() => throw NotIncluded.Error("GFMotion.ToH3DVisibilityAnimation");
    }

    public class GFMotionPack : IEnumerable<GFMotion>
    {
        readonly List<GFMotion> motions = new();

        public GFMotionPack(BinaryReader reader) => throw NotIncluded.Error("GFMotionPack");

        public IEnumerator<GFMotion> GetEnumerator() => motions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
