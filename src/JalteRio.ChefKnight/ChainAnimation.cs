/*
 * Stretches a sprite between two points and animates deform, width and color shader values on a
 * material owned by this instance. While that sequence plays, a loop scrolls the shader offset
 * each frame. When the sequence completes, its token stops the scroll and the effect is released
 * to its pool. OnDisable cancels both.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Animation;
using LitMotion.Extensions;
using JalteRio.ChefKnight.Visuals;
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using UnityEngine;
namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(Renderer))]
    public sealed class ChainAnimation : VFXSprite {
        [SerializeField] float _widthScale = 2f;
        [SerializeField] float _offsetScrollSpeed = 1f;

        [SerializeField] Renderer _renderer;
        [SerializeField] SerializableMotionSettings<Vector2, NoOptions> _deformStrength;
        [SerializeField] SerializableMotionSettings<float, NoOptions> _shapeWidth;
        [SerializeField] SerializableMotionSettings<float, NoOptions> _shapeColor;
        [SerializeField] MinMax _startOffset;

        Material _defaultMaterial;
        Material _runtimeMaterial;
        CancellationTokenSource _cts;

        /// <summary>
        /// The shared material is captured before any runtime instance replaces it on the renderer.
        /// </summary>
        void Awake() => _defaultMaterial = _renderer.sharedMaterial;

        public void Play(Vector2 from, Vector2 to, Material material = null)
        {
            transform.StretchBetween(from, to);
            transform.localScale = new Vector3(_widthScale, transform.localScale.y, transform.localScale.z);
            // Scale is set first because the sprite width is divided by it. A distance of 6 with a
            // width scale of 2 gives a size of 3.
            SetWidth(Vector2.Distance(from, to));
            var mat = GetMaterialInstance(material);
            // The scroll loop's token comes from the animation task, so the loop ends when the
            // animation completes.
            ScrollOffset(mat, PlayAnimationAsync(mat, this.GetCancellationTokenSource(ref _cts)).ToCancellationToken()).Forget();
        }

        void OnDisable() => _cts.TryCancel();

        void OnDestroy()
        {
            if (_runtimeMaterial) Destroy(_runtimeMaterial);
        }

        async UniTask PlayAnimationAsync(Material mat, CancellationToken cancellationToken = default)
        {
            await LSequence.Create()
            .Insert(0f, LMotion.Create(_deformStrength).BindToMaterialVector(mat, "_Strength"))
            .Insert(0f, LMotion.Create(_shapeWidth).BindToMaterialFloat(mat, "_TotalWidth"))
            .Insert(0f, LMotion.Create(_shapeColor).BindToMaterialFloat(mat, "_ColorWidth"))
            .Run().ToUniTask(cancellationToken);
            // Cancellation throws before this line, so the object is released only after a full
            // playthrough.
            Release();
        }

        async UniTask ScrollOffset(Material mat, CancellationToken cancellationToken = default)
        {
            var offset = _startOffset.Random();
            while (!cancellationToken.IsCancellationRequested)
            {
                mat.SetFloat("_Offset", offset);
                offset += Time.deltaTime * _offsetScrollSpeed;
                // The yield throws once the token is cancelled, which ends the loop.
                await UniTask.Yield(cancellationToken);
            }
        }

        /// <summary>
        /// The instance is kept when the shader matches and its properties are copied over. When
        /// the shader differs, the old instance is destroyed and a new one is made.
        /// </summary>
        Material GetMaterialInstance(Material material)
        {
            Material targetMaterial = material ? material : _defaultMaterial;
            if (!_runtimeMaterial || _runtimeMaterial.shader != targetMaterial.shader)
            {
                if (_runtimeMaterial) Destroy(_runtimeMaterial);
                _runtimeMaterial = new Material(targetMaterial);
                _renderer.material = _runtimeMaterial;
            }
            else
            {
                _runtimeMaterial.CopyPropertiesFromMaterial(targetMaterial);
            }

            return _runtimeMaterial;
        }

        void SetWidth(float width)
        {
            var size = SpriteRenderer.size;
            size.x = width / transform.localScale.x;
            SpriteRenderer.size = size;
        }

    }
}
