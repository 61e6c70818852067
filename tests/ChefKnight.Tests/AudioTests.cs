/*
 * Checks the game's audio in the running game: the kitchen and combat tracks crossfade when a run
 * starts and ends, and repeated shop-sale sounds climb in pitch until a pause resets them. Each
 * test starts the first run, advances time with Host.RunSeconds, and then reads volume or pitch
 * once the change should have finished.
 */
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using MoreMountains.Tools;
using UnityEngine;
using Xunit;
using Sound = JalteRio.ChefKnight.RisingInteractionSoundManager.SoundType;

namespace ChefKnight.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// The tracks are children of the "Background Music" object. Both stay playing throughout,
        /// and only their volumes move.
        /// </summary>
        static AudioSource Music(string name) => GameObject.Find("Background Music").transform.Find(name).GetComponent<AudioSource>();

        [Fact]
        public void MusicCrossfadesToCombatWhenARunStartsAndBackWhenItEnds()
        {
            World.StartFirstRun();
            var kitchen = Music("Kitchen Music 1");
            var combat = Music("Combat Music");
            // The run is ended first, so the later checks start from the kitchen state. After 1.5
            // s the fade must be complete.
            Play.EndRunBackToKitchen();
            Host.RunSeconds(1.5f);
            Assert.Equal((1f, 0f), (kitchen.volume, combat.volume));
            Assert.True(kitchen.isPlaying && combat.isPlaying);

            // Half a second in, both volumes must sit between their ends, which shows a gradual
            // crossfade rather than a cut.
            Play.StartRunFromLevelSelect(halfASecondLater: () =>
            {
                Assert.InRange(kitchen.volume, 0.5f, 0.9f);
                Assert.InRange(combat.volume, 0.3f, 0.7f);
            });
            Host.RunSeconds(1.5f);
            Assert.Equal((0f, 1f), (kitchen.volume, combat.volume));
            Assert.Equal("Meadow Battle", combat.clip.name);

            Play.EndRunBackToKitchen();
            Host.RunSeconds(1.5f);
            Assert.Equal((1f, 0f), (kitchen.volume, combat.volume));
        }

        [Fact]
        public void RepeatedInteractionsRiseInPitchUntilAPause()
        {
            World.StartFirstRun();
            // Inside this test the name Play means this local function.
            float Play()
            {
                RisingInteractionSoundManager.Instance.PlaySound(Sound.ShopSale);
                // Single fails if no source, or two sources, play the clip at once. So each call
                // expects the previous sale sound to have stopped or been reused.
                var source = MMSoundManager.Current.Sounds.Select(s => s.Source).Single(s => s.isPlaying && s.clip.name == nameof(Sound.ShopSale));
                Host.RunSeconds(0.3f);
                return source.pitch;
            }

            // The pitch steps up 0.01 per call when calls are 0.3 s apart: 1.01, 1.02, 1.03. A
            // further 1 s, 1.3 s since the last sound, resets it to 1.01. The last argument
            // compares to three decimals.
            Assert.Equal(1.01f, Play(), 3);
            Assert.Equal(1.02f, Play(), 3);
            Assert.Equal(1.03f, Play(), 3);
            Host.RunSeconds(1f);
            Assert.Equal(1.01f, Play(), 3);
        }
    }
}
