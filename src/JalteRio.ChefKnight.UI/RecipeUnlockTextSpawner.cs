/*
 * Floating "New recipe!" text, pooled through FloatingNumbersSpawner. The spawner is a singleton.
 * A text instance returns itself to the spawner when released, or destroys itself if no spawner
 * exists. ShowAbovePlayer places the text at the player's position plus an offset.
 */
using UnityEngine;

namespace JalteRio.ChefKnight.UI
{
    public sealed class RecipeUnlockFloatingText : FloatingNumber
    {
        /// <summary>
        /// Null text is written as empty text.
        /// </summary>
        public void SetText(string text) => _text.text = text ?? string.Empty;

        public override void ReleaseNumber()
        {
            if (RecipeUnlockTextSpawner.Instance)
            {
                RecipeUnlockTextSpawner.Instance.ReleaseNumber(this);
                return;
            }

            Destroy(gameObject);
        }
    }

    public sealed class RecipeUnlockTextSpawner : FloatingNumbersSpawner<RecipeUnlockFloatingText>
    {
        public static RecipeUnlockTextSpawner Instance { get; private set; }

        [SerializeField]
        private Vector2 _spawnOffset = new(0f, 1.75f);

        /// <summary>
        /// This fixed text is used by ShowAbovePlayer and is not localized.
        /// </summary>
        private const string DefaultUnlockText = "New recipe!";

        protected override void Awake()
        {
            // A duplicate destroys its whole GameObject and skips base.Awake.
            if (!TryRegisterSingleton())
                return;

            base.Awake();

            bool TryRegisterSingleton()
            {
                var success = Instance == null;
                if (success)
                {
                    Instance = this;
                    return success;
                }

                Destroy(gameObject);
                return success;
            }
        }

        public RecipeUnlockFloatingText ShowAbovePlayer()
        {
            // Returns null when there is no player.
            if (!PlayerManager.Instance)
                return null;

            var spawnPosition = (Vector2)PlayerManager.Instance.transform.position + _spawnOffset;
            return ShowText(spawnPosition, DefaultUnlockText);
        }

        public RecipeUnlockFloatingText ShowText(Vector2 spawnPositionWorld, string text)
        {
            var number = GetNumber(spawnPositionWorld);
            number.SetText(text);
            number.Animate();
            return number;
        }
    }
}
