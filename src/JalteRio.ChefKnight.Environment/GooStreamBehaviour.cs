/*
 * Plays a one-shot goo stream hazard. When enabled, it measures how far the stream can reach along
 * its local x axis, grows a scrolling beam out to that length, lingers, and removes the beam by
 * one of two modes. It then hands the Hazard back through its pool handle. Animation builds one
 * LitMotion sequence of flipbooks and size motions and runs it alongside timed tasks that toggle
 * the start and closing-cap sprites and notify an optional SewerLightController at set points of
 * the same timeline. Every size change goes through SetSize, which positions the beam, caps and
 * BoxCollider2D relative to the base values captured in Awake.
 */
using JalteRio.Utils;
using JalteRio.Utils.Extensions;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using System;
using System.Threading;
using Unity.Mathematics;
using UnityEngine;
using float2 = Unity.Mathematics.float2;
using Ease = LitMotion.Ease;

namespace JalteRio.ChefKnight.Environment {
    [RequireComponent(typeof(Hazard), typeof(BoxCollider2D))]
    public class GooStreamBehaviour : MonoBehaviour, ISpawnPointAwareHazard {
        /// <summary>
        /// RetractToExit slides the stream's near edge forward until it meets the far end, while
        /// NarrowWidth keeps the full length and thins the stream to nothing.
        /// </summary>
        private enum ScaleDownMode {
            RetractToExit,
            NarrowWidth
        }

        /// <summary>
        /// These describe a room rectangle centred on the world origin, used both as the box the
        /// wall ray is cast against and as the fallback stream length.
        /// </summary>
        private const float RoomWidth = 35f;
        private const float RoomHeight = 15.45f;

        [SerializeField]
        private Hazard _hazard;
        [SerializeField]
        private BoxCollider2D _collider;

        [Header("Visual References")]
        [SerializeField]
        private Sprite[] _startSprites;
        [Header("Visual References")]
        [SerializeField]
        private Sprite[] _endSprites;
        [SerializeField]
        private SpriteRenderer _beam;
        [SerializeField]
        private SpriteRenderer _end;
        [SerializeField]
        private SpriteRenderer _start;
        [SerializeField]
        private SpriteRenderer _closingCap;

        [Header("Timing")]
        [SerializeField]
        private float _scaleUpDuration = 1f;
        [SerializeField]
        private float _lingerDuration = 2f;
        [SerializeField]
        private float _scaleDownDuration = 1f;
        [Header("Scale Down")]
        [SerializeField]
        private ScaleDownMode _scaleDownMode = ScaleDownMode.RetractToExit;
        [SerializeField]
        private Ease _narrowWidthShrinkEase = Ease.OutCubic;
        [SerializeField]
        private float _scrollSpeed = -3f;
        [SerializeField]
        [Header("Directional Length Offsets")]
        [Tooltip("Extra stream length applied only when the stream is travelling downward.")]
        private float _downwardLengthOffset = 0f;
        [SerializeField]
        private float _tilingFactor = 1f / 3f;
        [SerializeField]
        private float _spritesPerSecond = 10f;

        /// <summary>
        /// Stays null unless InitializeSpawnContext found a light under the spawn point; every
        /// notification below is skipped when it is null.
        /// </summary>
        private SewerLightController _sewerLight;
        /// <summary>
        /// Multiplier on the stream's thickness (1 full, 0 gone), read by SetSize and only animated
        /// in NarrowWidth mode.
        /// </summary>
        private float _widthScale = 1f;
        /// <summary>
        /// SetSize rebuilds each transform from these base values on every call, overwriting only x
        /// and the thickness axes, so repeated calls never accumulate.
        /// </summary>
        private Vector3 _beamBaseLocalPosition;
        private Vector3 _beamBaseLocalScale;
        private Vector3 _endBaseLocalPosition;
        private Vector3 _endBaseLocalScale;
        private Vector3 _startBaseLocalPosition;
        private Vector3 _startBaseLocalScale;
        private Vector3 _closingCapBaseLocalPosition;
        private Vector3 _closingCapBaseLocalScale;
        private Vector2 _colliderBaseOffset;
        private Vector2 _colliderBaseSize;
        private CancellationTokenSource _behaviorCancellation;

        private void Awake() {
            if (_beam) {
                _beamBaseLocalPosition = _beam.transform.localPosition;
                _beamBaseLocalScale = _beam.transform.localScale;
            }

            if (_end) {
                _endBaseLocalPosition = _end.transform.localPosition;
                _endBaseLocalScale = _end.transform.localScale;
            }

            if (_start) {
                _startBaseLocalPosition = _start.transform.localPosition;
                _startBaseLocalScale = _start.transform.localScale;
            }

            if (_closingCap) {
                _closingCapBaseLocalPosition = _closingCap.transform.localPosition;
                _closingCapBaseLocalScale = _closingCap.transform.localScale;
            }

            _colliderBaseOffset = _collider.offset;
            _colliderBaseSize = _collider.size;
            _widthScale = 1f;
        }


        /// <summary>
        /// The behaviour token is linked to the RunManager's destroy token, so the animation also
        /// stops if the run manager is destroyed.
        /// </summary>
        private void OnEnable() {
            _behaviorCancellation = CancellationTokenSource.CreateLinkedTokenSource(MMSingleton<RunManager>.Instance.destroyCancellationToken);
            Behavior(_behaviorCancellation.Token).Forget();
        }

        /// <summary>
        /// Cancelling stops every task awaited in Animation, so Behavior never reaches Release for
        /// this run. The sewer light is told the stream has gone, even if it was interrupted
        /// mid-animation.
        /// </summary>
        private void OnDisable() {
            _behaviorCancellation.TryCancel();
            _widthScale = 1f;
            _sewerLight?.OnStreamFullyExitedOpening();
        }

        /// <summary>
        /// Release runs only after the whole Animation completes without cancellation.
        /// </summary>
        private async UniTask Behavior(CancellationToken cancellationToken) {
            var startHazardScale = GetHazardStartScale();
            await Animation(startHazardScale, cancellationToken);
            _hazard.Release();
        }
        
        /// <summary>
        /// The stream's length is fixed in scaleFactor before the sequence starts, so later wall
        /// changes don't affect a running stream.
        /// </summary>
        private async UniTask Animation(float scaleFactor, CancellationToken cancellationToken) {
            _widthScale = 1f;
            SetSize(new MinMax(0, 0));
            SetBeamScrollOffset(0f);

            // With defaults (1s up, 2s linger, 1s down), retractDuration and scaleDownStartEvent
            // are 3, finalCollapseDuration is 4, and scaleDownEndEvent is 3. scaleDownEndEvent is
            // used as the length of the end flipbook that starts at 1s, so that flipbook also
            // finishes at 4.
            var retractDuration = _scaleUpDuration + _lingerDuration;
            var finalCollapseDuration = retractDuration + _scaleDownDuration;
            var scaleDownStartEvent = retractDuration;
            var scaleDownEndEvent = _lingerDuration + _scaleDownDuration;
            var sewerLightScaleDownEvent = _scaleDownMode == ScaleDownMode.RetractToExit
                ? scaleDownStartEvent
                : finalCollapseDuration;
            var streamFinishedEvent = _scaleDownMode == ScaleDownMode.RetractToExit
                ? scaleDownStartEvent
                : scaleDownEndEvent;
            var hazardReleaseTime = _scaleDownMode == ScaleDownMode.NarrowWidth
                ? finalCollapseDuration
                : retractDuration;

            var sequence = LSequence.Create();
            // Frame count is duration times sprites per second, rounded: 3s at 10 per second gives
            // 30 frames in RetractToExit, or 40 in NarrowWidth, where the start sprite plays
            // through the collapse.
            sequence.Insert(0f,
                LMotion.Create(0, Mathf.RoundToInt(hazardReleaseTime * _spritesPerSecond), hazardReleaseTime).BindFlipbook(_start, _startSprites));
            // Feeds raw elapsed seconds to SetBeamScrollOffset, so the texture scrolls at a
            // constant _scrollSpeed, reaching an offset of -9 after 3s with defaults.
            sequence.Insert(0f,
                LMotion.Create(0f, retractDuration, retractDuration)
                    .Bind(this, (elapsedSeconds, behaviour) => behaviour.SetBeamScrollOffset(elapsedSeconds)));

            {
                sequence.Insert(0f,
                    LMotion.Create(0, Mathf.RoundToInt(_scaleUpDuration * _spritesPerSecond), _scaleUpDuration)
                        .BindFlipbook(_end, _startSprites));

                // Grows only the far edge from 0 to scaleFactor, so the stream extends outward
                // from its origin.
                sequence.Insert(0f, LitMotionExtensions.Create(new MinMax(0, 0), new MinMax(0, scaleFactor), _scaleUpDuration)
                        .Bind(this, (size, behaviour) => behaviour.SetSize(size)));
                
                // WithImmediateBind(false) on this and the later motions keeps them from writing
                // their start values before their insert time, which would otherwise override the
                // scale-up.
                sequence.Insert(_scaleUpDuration, LMotion.Create(0, Mathf.RoundToInt(scaleDownEndEvent * _spritesPerSecond), scaleDownEndEvent).WithImmediateBind(false).BindFlipbook(_end, _endSprites));
                
                if (_scaleDownMode == ScaleDownMode.RetractToExit) {
                    // Moves the near edge from 0 to scaleFactor while the far edge stays put, so
                    // the beam shortens toward the end and the closing cap, placed at size.min,
                    // rides along with it.
                    sequence.Insert(scaleDownStartEvent, LitMotionExtensions
                            .Create(new MinMax(0, scaleFactor), new MinMax(scaleFactor, scaleFactor), _scaleDownDuration)
                            .WithImmediateBind(false)
                            .Bind(this, (size, behaviour) => behaviour.SetSize(size)));

                    if (_closingCap) {
                        sequence.Insert(scaleDownStartEvent, LMotion.Create(0, Mathf.RoundToInt(_scaleDownDuration * _spritesPerSecond), _scaleDownDuration).WithImmediateBind(false).BindFlipbook(_closingCap, _endSprites));
                    }
                }
                else {
                    // Animates only thickness from 1 to 0. SetWidthScale re-applies the full
                    // length each frame.
                    sequence.Insert(scaleDownStartEvent, LMotion.Create(1f, 0f, _scaleDownDuration)
                            .WithEase(_narrowWidthShrinkEase)
                            .WithImmediateBind(false)
                            .Bind(this, (widthScale, behaviour) => behaviour.SetWidthScale(widthScale, scaleFactor)));
                }
            }
            
            // Awaiting the tuple runs all six tasks at once and finishes when the last one does.
            // Each helper returns straight away when it has nothing to do in the current mode.
            await (
                sequence.Run().ToUniTask(cancellationToken),
                WaitForLingerPhase(retractDuration, cancellationToken),
                WaitForScaleDownPhase(scaleDownStartEvent, cancellationToken),
                WaitForSewerLightReveal(sewerLightScaleDownEvent, cancellationToken),
                WaitForStreamExitedOpening(streamFinishedEvent, cancellationToken),
                WaitForNarrowWidth(scaleDownStartEvent, cancellationToken)
            );
        }

        /// <summary>
        /// Shows the start sprite from the beginning until the retract time, then hides it.
        /// </summary>
        private async UniTask WaitForLingerPhase(float delay, CancellationToken closeCancellationToken) {
            _start.gameObject.SetActive(true);
            await UniTask.WaitForSeconds(delay, cancellationToken: closeCancellationToken);
            _start.gameObject.SetActive(false);
        }
        /// <summary>
        /// In RetractToExit with a closing cap, the cap is hidden until the scale-down begins. It
        /// is then shown on the first end sprite for the scale-down duration and hidden again.
        /// </summary>
        private async UniTask WaitForScaleDownPhase(float delay, CancellationToken closeCancellationToken) {
            if (_scaleDownMode != ScaleDownMode.RetractToExit || !_closingCap) return;
            _closingCap.gameObject.SetActive(false);
            await UniTask.WaitForSeconds(delay, cancellationToken: closeCancellationToken);
            _closingCap.gameObject.SetActive(true);
            if (_endSprites != null && _endSprites.Length > 0) _closingCap.sprite = _endSprites[0];
            if (_scaleDownDuration > 0f) await UniTask.WaitForSeconds(_scaleDownDuration, cancellationToken: closeCancellationToken);
            _closingCap.gameObject.SetActive(false);
        }

        /// <summary>
        /// Not used in NarrowWidth. With no delay the light is notified at once, and with no light
        /// nothing happens.
        /// </summary>
        private async UniTask WaitForStreamExitedOpening(float delay, CancellationToken closeCancellationToken) {
            if (_scaleDownMode == ScaleDownMode.NarrowWidth) {
                return;
            }

            if (_sewerLight == null || delay <= 0f) {
                _sewerLight?.OnStreamFullyExitedOpening();
                return;
            }

            await UniTask.WaitForSeconds(delay, cancellationToken: closeCancellationToken);
            _sewerLight.OnStreamFullyExitedOpening();
        }

        /// <summary>
        /// Fires at the start of the scale-down in RetractToExit, and only after the full collapse
        /// in NarrowWidth.
        /// </summary>
        private async UniTask WaitForSewerLightReveal(float delay, CancellationToken closeCancellationToken) {
            if (_sewerLight == null) {
                return;
            }

            if (delay > 0f) {
                await UniTask.WaitForSeconds(delay, cancellationToken: closeCancellationToken);
            }

            _sewerLight.OnStreamStartedNarrowingDown();
        }

        /// <summary>
        /// In NarrowWidth, passes the scale-down duration and ease to the light at the moment the
        /// shrink starts, so the light's contraction can follow the same curve.
        /// </summary>
        private async UniTask WaitForNarrowWidth(float delay, CancellationToken closeCancellationToken) {
            if (_scaleDownMode != ScaleDownMode.NarrowWidth || _sewerLight == null) {
                return;
            }

            if (delay > 0f) {
                await UniTask.WaitForSeconds(delay, cancellationToken: closeCancellationToken);
            }

            _sewerLight.SyncContractToStreamShrink(_scaleDownDuration, _narrowWidthShrinkEase);
        }

        /// <summary>
        /// Example: size (2, 10) gives midpoint 6 and width 8. The beam and collider are centred at
        /// x = 6 and 8 wide, the end cap sits at x = 10, and the closing cap sits at x = 2.
        /// </summary>
        private void SetSize(MinMax size) {
            var midpoint = (size.min + size.max) / 2f;
            var width = size.max - size.min;
            if (_beam) {
                var beamLocalPosition = _beamBaseLocalPosition;
                beamLocalPosition.x = midpoint;
                _beam.transform.localPosition = beamLocalPosition;

                var beamScale = _beamBaseLocalScale;
                beamScale.x = width;
                beamScale.y = _beamBaseLocalScale.y * _widthScale;
                _beam.transform.localScale = beamScale;

                // Tiling grows with width so the texture keeps a fixed world size. A width of 9 at
                // the default 1/3 factor repeats it 3 times.
                _beam.material.SetVector("_Tiling", new Vector2(width * _tilingFactor, 1));
            }

            if (_end) {
                var endLocalPosition = _endBaseLocalPosition;
                endLocalPosition.x = size.max;
                _end.transform.localPosition = endLocalPosition;
                _end.transform.localScale = GetWidthScaledScale(_endBaseLocalScale);
            }

            if (_start) {
                _start.transform.localPosition = _startBaseLocalPosition;
                _start.transform.localScale = GetWidthScaledScale(_startBaseLocalScale);
            }

            if (_closingCap) {
                var closingCapLocalPosition = _closingCapBaseLocalPosition;
                closingCapLocalPosition.x = size.min;
                _closingCap.transform.localPosition = closingCapLocalPosition;
                _closingCap.transform.localScale = GetWidthScaledScale(_closingCapBaseLocalScale);
            }

            var colliderOffset = _colliderBaseOffset;
            colliderOffset.x = midpoint;
            _collider.offset = colliderOffset;

            var colliderSize = _colliderBaseSize;
            colliderSize.x = width;
            colliderSize.y = _colliderBaseSize.y * _widthScale;
            _collider.size = colliderSize;
        }

        private void SetBeamScrollOffset(float elapsedSeconds) {
            if (!_beam) {
                return;
            }

            _beam.material.SetVector("_Offset", new Vector2(elapsedSeconds * _scrollSpeed, 0f));
        }

        /// <summary>
        /// The clamp stops an ease that overshoots past 0 from giving a negative thickness.
        /// </summary>
        private void SetWidthScale(float widthScale, float scaleFactor) {
            _widthScale = Mathf.Max(0f, widthScale);
            SetSize(new MinMax(0, scaleFactor));
        }

        /// <summary>
        /// Leaves x alone because length along the stream is set by position, not scale.
        /// </summary>
        private Vector3 GetWidthScaledScale(Vector3 baseScale) => new Vector3(baseScale.x, baseScale.y * _widthScale, baseScale.z * _widthScale);

        /// <summary>
        /// Searches the spawn point's children, including inactive ones. It must run before the
        /// component is enabled, because each helper checks for the light when it starts.
        /// </summary>
        public void InitializeSpawnContext(Transform spawnPoint) => _sewerLight = spawnPoint ? spawnPoint.GetComponentInChildren<SewerLightController>(true) : null;

        /// <summary>
        /// The stream always points along the transform's local right. Downward streams get
        /// _downwardLengthOffset added to whichever length was found.
        /// </summary>
        private float GetHazardStartScale() {
            var direction = (float2)(Vector2)transform.right;
            var defaultStart = TryGetWallDistance(direction, out var wallDistance)
                ? wallDistance
                : GetDefaultStartScale(direction);

            if (IsDownwardDirection(direction)) {
                defaultStart += _downwardLengthOffset;
            }
            return defaultStart;
        }

        private static float GetDefaultStartScale(float2 direction) {
            // Counts as horizontal when the direction is more than 60 degrees from vertical;
            // math.select then picks RoomWidth, and otherwise RoomHeight.
            var isHorizontal = math.abs(math.dot(direction, new float2(0f, 1f))) < 0.5f;
            return math.select(RoomHeight, RoomWidth, isHorizontal);
        }

        /// <summary>
        /// Uses a ray-against-box slab test on the room rectangle and returns the distance to where
        /// the ray exits it.
        /// </summary>
        private bool TryGetWallDistance(float2 direction, out float distance) {
            distance = 0f;
            if (math.lengthsq(direction) <= 0f) {
                return false;
            }

            direction = math.normalize(direction);
            var origin = (float2)(Vector2)transform.position;
            var roomBounds = new Rect(-RoomWidth / 2f, -RoomHeight / 2f, RoomWidth, RoomHeight);

            // min starts at 0 so only hits ahead of the origin count, and max starts unbounded
            // until the axes narrow it.
            var min = 0f;
            var max = float.PositiveInfinity;
            if (!TryIntersectAxis(origin.x, direction.x, roomBounds.xMin, roomBounds.xMax, ref min, ref max)) {
                return false;
            }

            if (!TryIntersectAxis(origin.y, direction.y, roomBounds.yMin, roomBounds.yMax, ref min, ref max)) {
                return false;
            }

            // From the origin with direction (1, 0), the x slab gives exit 17.5 and the y slab
            // passes untouched, so the distance is 17.5.
            distance = max;
            return !float.IsNaN(distance) && !float.IsInfinity(distance) && distance > 0f;
        }

        /// <summary>
        /// Narrows the ray's [min, max] interval to the part inside one axis slab.
        /// </summary>
        private static bool TryIntersectAxis(float origin, float direction, float minBound, float maxBound, ref float min, ref float max) {
            // A ray parallel to this axis never crosses its bounds, so it either stays inside the
            // slab for its whole length or misses.
            if (Mathf.Approximately(direction, 0f)) {
                return origin >= minBound && origin <= maxBound;
            }

            var enter = (minBound - origin) / direction;
            var exit = (maxBound - origin) / direction;

            // A negative direction reaches maxBound first, so the two are swapped to keep enter
            // before exit.
            if (enter > exit) {
                (enter, exit) = (exit, enter);
            }

            min = math.max(min, enter);
            max = math.min(max, exit);
            // Fails when the interval is empty or the whole overlap lies behind the origin.
            return max >= min && max >= 0f;
        }

        /// <summary>
        /// True within 60 degrees of straight down.
        /// </summary>
        private static bool IsDownwardDirection(float2 direction) => math.dot(direction, new float2(0f, -1f)) > 0.5f;
    }
}
