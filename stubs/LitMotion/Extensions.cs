// Stand-in for LitMotion.Extensions (the BindTo* binders): set a transform, material, RectTransform or AudioSource value each frame of a motion.
using UnityEngine;
using F = LitMotion.MotionBuilder<float, LitMotion.NoOptions, LitMotion.Adapters.FloatMotionAdapter>;
using V2 = LitMotion.MotionBuilder<UnityEngine.Vector2, LitMotion.NoOptions, LitMotion.Adapters.Vector2MotionAdapter>;
using V3 = LitMotion.MotionBuilder<UnityEngine.Vector3, LitMotion.NoOptions, LitMotion.Adapters.Vector3MotionAdapter>;
using C = LitMotion.MotionBuilder<UnityEngine.Color, LitMotion.NoOptions, LitMotion.Adapters.ColorMotionAdapter>;

namespace LitMotion.Extensions
{
    public static class LitMotionTransformExtensions
    {
        /// <summary>
        /// These binders take only builders with NoOptions and the stub's own adapter, whereas
        /// LitMotion's are generic over options and adapter. They also have no null check, so a
        /// null target fails only when a value is applied; LitMotion's binders throw
        /// ArgumentNullException when called.
        /// </summary>
        public static MotionHandle BindToPosition(this V3 builder, Transform transform) => builder.Bind(transform, static (v, t) => t.position = v);
        public static MotionHandle BindToPositionX(this F builder, Transform transform) => builder.Bind(transform, static (v, t) => { var p = t.position; p.x = v; t.position = p; });
        public static MotionHandle BindToPositionY(this F builder, Transform transform) => builder.Bind(transform, static (v, t) => { var p = t.position; p.y = v; t.position = p; });
        public static MotionHandle BindToPositionXY(this V2 builder, Transform transform) => builder.Bind(transform, static (v, t) => t.position = new Vector3(v.x, v.y, t.position.z));

        public static MotionHandle BindToLocalPosition(this V3 builder, Transform transform) => builder.Bind(transform, static (v, t) => t.localPosition = v);
        public static MotionHandle BindToLocalPositionX(this F builder, Transform transform) => builder.Bind(transform, static (v, t) => { var p = t.localPosition; p.x = v; t.localPosition = p; });
        public static MotionHandle BindToLocalPositionY(this F builder, Transform transform) => builder.Bind(transform, static (v, t) => { var p = t.localPosition; p.y = v; t.localPosition = p; });
        public static MotionHandle BindToLocalPositionXY(this V2 builder, Transform transform) => builder.Bind(transform, static (v, t) => t.localPosition = new Vector3(v.x, v.y, t.localPosition.z));

        public static MotionHandle BindToLocalScale(this V3 builder, Transform transform) => builder.Bind(transform, static (v, t) => t.localScale = v);
        public static MotionHandle BindToLocalScaleXY(this V2 builder, Transform transform) => builder.Bind(transform, static (v, t) => t.localScale = new Vector3(v.x, v.y, t.localScale.z));

        public static MotionHandle BindToEulerAnglesZ(this F builder, Transform transform) => builder.Bind(transform, static (v, t) => { var e = t.eulerAngles; e.z = v; t.eulerAngles = e; });
        public static MotionHandle BindToLocalEulerAngles(this V3 builder, Transform transform) => builder.Bind(transform, static (v, t) => t.localEulerAngles = v);
        public static MotionHandle BindToLocalEulerAnglesZ(this F builder, Transform transform) => builder.Bind(transform, static (v, t) => { var e = t.localEulerAngles; e.z = v; t.localEulerAngles = e; });
    }

    public static class LitMotionMaterialExtensions
    {
        public static MotionHandle BindToMaterialColor(this C builder, Material material, int nameID) => builder.Bind(material, (v, m) => m.SetColor(nameID, v));
        public static MotionHandle BindToMaterialFloat(this F builder, Material material, int nameID) => builder.Bind(material, (v, m) => m.SetFloat(nameID, v));
        public static MotionHandle BindToMaterialFloat(this F builder, Material material, string name) => builder.Bind(material, (v, m) => m.SetFloat(name, v));
    }

    public static class LitMotionRectTransformExtensions
    {
        public static MotionHandle BindToAnchoredPosition(this V2 builder, RectTransform rectTransform) => builder.Bind(rectTransform, static (v, t) => t.anchoredPosition = v);
    }

    public static class LitMotionAudioSourceExtensions
    {
        public static MotionHandle BindToVolume(this F builder, AudioSource audioSource) => builder.Bind(audioSource, static (v, a) => a.volume = v);
    }
}
