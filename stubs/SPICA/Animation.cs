// Stand-in for the SPICA library's H3D animation types (SPICA is not served by any registry).
// Plain data holders: one value per frame, the last value held past the end.
using System.Numerics;

namespace SPICA.Formats.CtrH3D.Animation
{
    public enum H3DTargetType { Bone, MaterialTexCoord0Trans, MeshNodeVisibility }

    public class H3DAnimation
    {
        public List<H3DAnimationElement> Elements = new();
    }

    public class H3DAnimationElement
    {
        public string Name = "";
        public H3DTargetType TargetType;
        public object? Content;
    }

    public class H3DFloatKeyFrameGroup
    {
        public List<float> Values = new();
        public bool Exists => Values.Count > 0;
        /// <summary>
        /// Returns the stored per-frame value with no interpolation, while SPICA's key frame groups
        /// hold key frames and interpolate between them.
        /// </summary>
        public float GetFrameValue(int frame) => Values[Math.Clamp(frame, 0, Values.Count - 1)];
    }

    public class H3DAnimVector2D
    {
        public H3DFloatKeyFrameGroup X = new(), Y = new();
    }

    public class H3DAnimBoolean
    {
        public List<bool> Values = new();
        public bool GetFrameValue(int frame) => Values.Count > 0 && Values[Math.Clamp(frame, 0, Values.Count - 1)];
    }

    public class H3DAnimTransform
    {
        public H3DFloatKeyFrameGroup ScaleX = new(), ScaleY = new(), ScaleZ = new();
        public H3DFloatKeyFrameGroup RotationX = new(), RotationY = new(), RotationZ = new();
        public H3DFloatKeyFrameGroup TranslationX = new(), TranslationY = new(), TranslationZ = new();
    }

    public class H3DAnimQuatTransform
    {
        public List<Vector3> Translations = new(), Scales = new();
        public List<Quaternion> Rotations = new();
        public bool HasTranslation => Translations.Count > 0;
        public bool HasRotation => Rotations.Count > 0;
        public bool HasScale => Scales.Count > 0;
        public Vector3 GetTranslationValue(int frame) => Translations[Math.Clamp(frame, 0, Translations.Count - 1)];
        public Quaternion GetRotationValue(int frame) => Rotations[Math.Clamp(frame, 0, Rotations.Count - 1)];
        public Vector3 GetScaleValue(int frame) => Scales[Math.Clamp(frame, 0, Scales.Count - 1)];
    }
}
