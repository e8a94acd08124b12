// Stand-in for the SPICA library's PICA (3DS GPU) types and its RGBA colour (SPICA is not served by any registry).
using System.Numerics;

namespace SPICA.Math3D
{
    public struct RGBA
    {
        public byte R, G, B, A;
        public RGBA(byte r, byte g, byte b, byte a) { R = r; G = g; B = b; A = a; }
    }
}

namespace SPICA.PICA.Commands
{
    public enum PICABlendMode { LogicalOp, Blend }
    /// <summary>
    /// Lists only the first eight factors; SPICA's enum goes on with the destination alpha,
    /// constant and alpha saturate factors.
    /// </summary>
    public enum PICABlendFunc { Zero, One, SourceColor, OneMinusSourceColor, DestinationColor, OneMinusDestinationColor, SourceAlpha, OneMinusSourceAlpha }
    public enum PICATextureWrap { ClampToEdge, ClampToBorder, Repeat, Mirror }

    public struct PICAAlphaTest { public bool Enabled; public byte Reference; }
    public struct PICAColorOperation { public PICABlendMode BlendMode; }
    public struct PICABlendFunction { public PICABlendFunc ColorSrcFunc, ColorDstFunc; }
    public struct PICADepthColorMask { public bool DepthWrite; }
}

namespace SPICA.PICA.Converters
{
    public struct BoneIndices
    {
        public int b0, b1, b2, b3;
        public int this[int i]
        {
            readonly get => i switch { 0 => b0, 1 => b1, 2 => b2, 3 => b3, _ => throw new IndexOutOfRangeException() };
            set { switch (i) { case 0: b0 = value; break; case 1: b1 = value; break; case 2: b2 = value; break; case 3: b3 = value; break; default: throw new IndexOutOfRangeException(); } }
        }
    }

    public struct BoneWeights
    {
        public float w0, w1, w2, w3;
        public float this[int i]
        {
            readonly get => i switch { 0 => w0, 1 => w1, 2 => w2, 3 => w3, _ => throw new IndexOutOfRangeException() };
            set { switch (i) { case 0: w0 = value; break; case 1: w1 = value; break; case 2: w2 = value; break; case 3: w3 = value; break; default: throw new IndexOutOfRangeException(); } }
        }
    }

    public struct PICAVertex
    {
        /// <summary>
        /// SPICA's PICAVertex also carries a colour, a tangent and two more texture coordinates.
        /// </summary>
        public Vector4 Position, Normal, TexCoord0;
        public BoneIndices Indices;
        public BoneWeights Weights;
    }
}
