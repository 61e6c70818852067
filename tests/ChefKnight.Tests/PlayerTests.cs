/*
 * xUnit tests of the player: keyboard, mouse and gamepad movement and aiming, contact damage with
 * its invincibility window, the heart display and healing cap, and footstep sounds tied to
 * movement. Each test starts a run or a quiet room and drives input through the Input System's
 * test devices, Host's frame stepping and Play's helpers. Aim reads the rotation of the player's
 * Aim child, which several tests compare in degrees.
 */
using System.Linq;
using ChefKnight.Example;
using JalteRio.ChefKnight;
using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace ChefKnight.Tests
{
    public class PlayerTests
    {
        /// <summary>
        /// Looked up on each access, so it always refers to the current player instance.
        /// </summary>
        static Transform Aim => PlayerManager.Instance.transform.Find("Aim");

        [Fact]
        public void KeyboardMovesThePlayerAtItsSpeedAndTheCursorTurnsTheAim()
        {
            World.StartFirstRun();
            var player = PlayerManager.Instance;
            var start = player.transform.position;

            Keyboard.current.SetKey(Key.D, true);
            Host.RunSeconds(1f);
            // After a second of holding D, the horizontal velocity equals the movement speed to
            // two decimals.
            Assert.Equal(PlayerStatsManager.Instance.Stats.player.movementSpeed, player.Rigidbody.linearVelocity.x, 2);
            Keyboard.current.SetKey(Key.D, false);
            Host.RunSeconds(0.5f);
            Assert.Equal(Vector2.zero, player.Rigidbody.linearVelocity);
            // The range allows for acceleration and stopping around the one second of travel.
            Assert.InRange(player.transform.position.x - start.x, 3.5f, 5.5f);
            Assert.Equal(start.y, player.transform.position.y, 3);

            Play.AimAt(player.transform.position + new Vector3(-3f, 0f));
            Host.RunSeconds(0.5f);
            // Aiming three units to the left points the aim at 180 degrees.
            Assert.Equal(180f, Aim.eulerAngles.z, 0);
        }

        [Fact]
        public void AnEnemysTouchHurtsOnceDuringTheInvincibilityAndTheLastHeartEndsTheRun()
        {
            var run = World.StartFirstRun();
            var player = PlayerManager.Instance;
            var health = player.PlayerHealthManager;
            // The weapon is switched off so the slime is not killed by the contact.
            player.MeleeConeWeapon.enabled = false;
            var enemy = EnemyManager.Instance.SpawnEnemy(player.transform.position, Content.Slime, 1000f);
            // Always returns false; it is used for its side effect of snapping the enemy onto the
            // player on every frame of a wait, so only the other clause can end the wait.
            bool Touching() { enemy.transform.position = player.transform.position; return false; }
            int start = health.CurrentHealth, deaths = 0;
            PlayerHealthManager.OnPlayerDeath += () => deaths++;

            // Waits up to 60 frames for the first hit.
            Host.RunUntil(() => Touching() || health.CurrentHealth < start, 60);
            Assert.Equal(start - 1, health.CurrentHealth);
            Assert.True(health.IsInvincible);
            // Waits 80 percent of the invincibility time in frames (1 second gives 48 frames);
            // health must not drop again within it.
            Host.RunUntil(() => Touching(), (int)(PlayerStatsManager.Instance.Stats.player.iFramesDuration * 60 * 0.8f));
            Assert.Equal(start - 1, health.CurrentHealth);

            // Keeps touching until the last heart is gone.
            Host.RunUntil(() => Touching() || health.CurrentHealth == 0, 60 * 10);
            Host.RunFrames(2);
            // The death event fires exactly once.
            Assert.Equal(1, deaths);
            Assert.False(run.RoundInProgress);
            Assert.False(player.PlayerMovement.enabled);
            Assert.False(InputListener.Instance.enabled);
        }

        [Fact]
        public void HeartsFollowHealthTheSpriteBlinksWhileInvincibleAndHealingStopsAtTheMaximum()
        {
            var player = WeaponTests.QuietRoom();
            var health = player.PlayerHealthManager;
            var sprite = player.transform.Find("Sprite").GetComponent<SpriteRenderer>();
            var hearts = GameObject.Find("Hearts").GetComponentsInChildren<Image>();
            int max = PlayerStatsManager.Instance.Stats.player.health;
            health.SetInvincible(0f);

            player.TakeDamage(1f);
            int now = health.CurrentHealth;
            Assert.Equal(max, hearts.Length);
            Assert.Equal(now, hearts.Count(h => h.sprite.name == "Heart Full"));
            bool blinked = false;
            // The or-assignment latches any frame where the sprite was hidden; the wait ends once
            // invincibility is over.
            Host.RunUntil(() => (blinked |= !sprite.enabled) && !health.IsInvincible, 60 * 3);
            // Ten frames later the sprite must be visible again.
            Host.RunFrames(10);
            Assert.True(blinked);
            Assert.True(sprite.enabled);

            // Restoring 100 is far above the maximum and must stop at it.
            health.RestoreHealth(100);
            Assert.Equal(max, health.CurrentHealth);
            Assert.Equal(max, hearts.Count(h => h.sprite.name == "Heart Full"));
        }

        [Fact]
        public void TheRunAnimationsFootstepSoundsOnlyWhileThePlayerMoves()
        {
            World.StartFirstRun();
            var steps = PlayerManager.Instance.GetComponent<PlayerFootstepAudio>();
            int Playing() => MMSoundManager.Current.Sounds.Count(s => s.Source.clip.name == "Footstep" && s.Source.isPlaying);

            // Standing still, a footstep call plays nothing.
            steps.PlayFootstep();
            Assert.Equal(0, Playing());
            Keyboard.current.SetKey(Key.D, true);
            Host.RunSeconds(0.5f);
            steps.PlayFootstep();
            Keyboard.current.SetKey(Key.D, false);
            // After moving, the same call plays exactly one footstep.
            Assert.Equal(1, Playing());
        }

        [Fact]
        public void WithMouseMovementOnThePlayerWalksToTheCursor()
        {
            World.StartFirstRun();
            var player = PlayerManager.Instance;
            SettingsData.Instance[SettingsData.SettingBool.MoveToCursor] = true;
            var target = (Vector2)player.transform.position + new Vector2(4f, 2f);
            Play.AimAt(target);
            Host.RunSeconds(2f);
            Assert.Equal(PlayerMovement.ControlMode.Mouse, player.PlayerMovement.CurrentMode);
            // Two seconds are enough to get within 0.3 units of the cursor.
            Assert.True(Vector2.Distance(target, player.transform.position) < 0.3f);
        }

        [Fact]
        public void AGamepadSwitchesTheSchemeMovesByTheLeftStickAndAimsByTheRightOrByTheMovementSetting()
        {
            World.StartFirstRun();
            var player = PlayerManager.Instance;
            var pad = InputSystem.AddDevice<Gamepad>();
            InputListener.ControlScheme? changed = null;
            InputListener.Instance.ControlSchemeChanged += s => changed = s;
            float y = player.transform.position.y;

            // Stick up moves the player up; right stick left aims at 180 degrees.
            pad.leftStick.SetValue(new Vector2(0f, 1f));
            pad.rightStick.SetValue(new Vector2(-1f, 0f));
            Host.RunSeconds(0.5f);
            Assert.Equal(InputListener.ControlScheme.XboxController, changed);
            Assert.True(player.transform.position.y > y + 1f);
            Assert.Equal(180f, Aim.eulerAngles.z, 0);

            // Aiming by movement direction turns the aim to the stick's upward direction, 90
            // degrees.
            SettingsData.Instance[SettingsData.SettingBool.AimAtMovementDirection] = true;
            Host.RunSeconds(0.5f);
            Assert.Equal(90f, Aim.eulerAngles.z, 0);
            // The setting is restored and the pad removed, so neither carries over.
            SettingsData.Instance[SettingsData.SettingBool.AimAtMovementDirection] = false;
            InputSystem.RemoveDevice(pad);
        }
    }
}
