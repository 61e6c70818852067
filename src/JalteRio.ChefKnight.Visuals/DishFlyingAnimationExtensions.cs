/*
 * Flies an item visual from a start point to its slot in a tower along an arc, using one LitMotion
 * sequence whose tracks start either at time zero or at the apex. Horizontal position and rotation
 * run for the whole duration. Vertical position is split into a rise to the apex and a fall to the
 * landing point, and the sorting layer switches from the start layer to the end layer at the apex.
 * When the horizontal track completes, a landing sound is picked and played through the
 * MoreMountains sound manager.
 */
using System;
using JalteRio.Utils.Extensions;
using LitMotion;
using LitMotion.Extensions;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.Audio;

namespace JalteRio.ChefKnight.Visuals
{
    public static class DishFlyingAnimationExtensions
    {
        /// <summary>
        /// Reads the item's current local position as its resting slot, so the item must already be
        /// parented and placed before this runs, and startPosition must be in that same parent's
        /// local space. Returns the handle of the running sequence so callers can await or cancel
        /// it.
        /// </summary>
        public static MotionHandle Animate(in this ItemFlyingAnimation.AnimationParameters animation, Item bindTo, Vector2 startPosition)
        {
            Transform trans = bindTo.transform;
            SpriteRenderer renderer = bindTo.Renderer;

            float duration = animation.duration.Random();
            float riseRelative = animation.riseRelative.Random();
            // riseRelative splits duration between rise and fall. With duration 1.0 and
            // riseRelative 0.4, the rise lasts 0.4 and the fall 0.6, so the two vertical tracks
            // together span exactly the horizontal track.
            float riseStep = duration * riseRelative;
            float fallStep = duration * (1 - riseRelative);
            int startLayer = animation.startLayer;
            int endLayer = animation.endLayer;

            Vector2 endPosition = (Vector2)trans.localPosition + animation.endPositionRandomize.Random();
            // The apex is measured above the higher of start and end, so the arc always climbs
            // before landing: start y 2, end y 5 and riseHeight 1 give an apex at 6.
            float riseHeight = animation.riseHeight.Random() + Mathf.Max(startPosition.y, endPosition.y);
            // Copied into locals because the completion lambda cannot capture the in-parameter
            // itself.
            AudioClip[] landingSounds = animation.landingSounds;
            AudioMixerGroup landingAudioGroup = animation.landingAudioGroup;
            float landingMinPitch = animation.landingMinPitch;
            float landingMaxPitch = animation.landingMaxPitch;

            // Set before the sequence starts so the item draws on the start layer until the apex
            // callback changes it.
            renderer.sortingLayerID = startLayer;

            // The fall track uses WithImmediateBind(false) so it does not write its starting y to
            // the transform while the rise track is still running. The zero-length motion at
            // riseStep only fires the layer switch at the apex. The landing sound hangs on the
            // horizontal track because that track ends exactly at duration.
            return LSequence.Create()
                .Insert(
                    0,
                    LMotion.Create(animation.statRotation.Random().GetRandomPolarity(), animation.endRotation.Random().GetRandomPolarity(), duration)
                        .WithEase(animation.rotationEase)
                        .BindToLocalEulerAnglesZ(trans)
                )
                .Insert(
                    0,
                    LMotion.Create(startPosition.x, endPosition.x, duration)
                        .WithEase(Ease.Linear)
                        .WithOnComplete(() => PlayLandingSound(landingSounds, landingAudioGroup, landingMinPitch, landingMaxPitch, trans.position))
                        .BindToLocalPositionX(trans)
                )
                .Insert(
                    0,
                    LMotion.Create(startPosition.y, riseHeight, riseStep)
                        .WithEase(animation.easeRise)
                        .BindToLocalPositionY(trans)
                )
                .Insert(
                    riseStep,
                    LMotion.Create(riseHeight, endPosition.y, fallStep)
                        .WithEase(animation.easeFall)
                        .WithImmediateBind(false)
                        .BindToLocalPositionY(trans)
                )
                .Insert(
                    riseStep,
                    LMotion.Create(0f, 0f, 0f)
                        .WithOnComplete(() => renderer.sortingLayerID = endLayer)
                        .RunWithoutBinding()
                )
                .Run();
        }

        private static void PlayLandingSound(
            AudioClip[] landingSounds,
            AudioMixerGroup landingAudioGroup,
            float landingMinPitch,
            float landingMaxPitch,
            Vector3 position
        )
        {
            // No clips, or a chosen clip that is null or destroyed, means silence.
            if (landingSounds == null || landingSounds.Length == 0)
            {
                return;
            }

            AudioClip clip = landingSounds.GetRandom();
            if (!clip)
            {
                return;
            }

            // Non-positive pitches count as unset: min falls back to 1 and max falls back to min.
            // So 0 and 0 play at pitch 1, and 1.2 with 0 plays at 1.2. Reversed bounds are then
            // put in order.
            float minPitch = landingMinPitch > 0f ? landingMinPitch : 1f;
            float maxPitch = landingMaxPitch > 0f ? landingMaxPitch : minPitch;
            if (maxPitch < minPitch)
            {
                (minPitch, maxPitch) = (maxPitch, minPitch);
            }

            // position is the item's world position at the moment the horizontal track completes.
            MMSoundManagerSoundPlayEvent.Trigger(
                clip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                position,
                audioGroup: landingAudioGroup,
                pitch: UnityEngine.Random.Range(minPitch, maxPitch)
            );
        }
    }
}
