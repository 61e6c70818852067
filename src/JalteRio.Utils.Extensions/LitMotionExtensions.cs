/*
 * LitMotion helpers: a builder for MinMax tweens that uses MinMaxMotionAdapter, and Bind shortcuts
 * that write the tweened value into alpha, uniform scale, a material vector or a flipbook frame.
 */
using System;
using LitMotion;
using LitMotion.Adapters;
using UnityEngine;

namespace JalteRio.Utils.Extensions
{
    public static class LitMotionExtensions
    {
        public static MotionBuilder<MinMax, NoOptions, MinMaxMotionAdapter> Create(MinMax from, MinMax to, float duration) =>
            LMotion.Create<MinMax, NoOptions, MinMaxMotionAdapter>(from, to, duration);

        // LitMotion's Bind with a state takes only classes.
        public static MotionHandle Bind<TState>(this MotionBuilder<float, NoOptions, FloatMotionAdapter> builder, TState state, Action<float, TState> action)
            where TState : struct =>
            builder.Bind(value => action(value, state));

        /// <summary>
        /// Passing the target as state lets these lambdas be static, so no closure is allocated for
        /// each motion.
        /// </summary>
        public static MotionHandle BindToAlpha(this MotionBuilder<float, NoOptions, FloatMotionAdapter> builder, SpriteRenderer renderer) =>
            builder.Bind(renderer, static (alpha, target) =>
            {
                // Color is a struct, so it is copied, changed and written back.
                Color color = target.color;
                color.a = alpha;
                target.color = color;
            });

        public static MotionHandle BindToLocalScale(this MotionBuilder<float, NoOptions, FloatMotionAdapter> builder, Transform transform) =>
            builder.Bind(transform, static (scale, target) => target.localScale = new Vector3(scale, scale, scale));

        /// <summary>
        /// This lambda captures name, so unlike the static ones it allocates a closure.
        /// </summary>
        public static MotionHandle BindToMaterialVector(this MotionBuilder<Vector2, NoOptions, Vector2MotionAdapter> builder, Material material, string name) =>
            builder.Bind(material, (vector, target) => target.SetVector(name, vector));

        public static MotionHandle BindFlipbook(this MotionBuilder<int, IntegerOptions, IntMotionAdapter> builder, SpriteRenderer renderer, Sprite[] sprites) =>
            builder.Bind(renderer, (frame, target) => target.sprite = sprites[(frame % sprites.Length + sprites.Length) % sprites.Length]);
    }
}
