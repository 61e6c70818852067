using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    public class CursorIconSwitcher : MMSingleton<CursorIconSwitcher>
    {
        public Texture2D defaultCursor;
        public Texture2D clickedCursor; // 클릭했을 때 보여줄 이미지
        /// <summary>
        /// Both cursor textures share this hotspot.
        /// </summary>
        public Vector2 hotspot = Vector2.zero; // 커서의 중심점 (클릭 판정 위치)

        void Start()
        {
            SetDefaultCursor();
        }

        /// <summary>
        /// While the button is held, SetCursor runs every frame. On the release frame isPressed is
        /// already false, so only the reset applies.
        /// </summary>
        void Update()
        {
            // New Input System에서 마우스 왼쪽 버튼 상태 확인
            if (UnityEngine.InputSystem.Mouse.current.leftButton.isPressed)
            {
                Cursor.SetCursor(clickedCursor, hotspot, CursorMode.Auto);
            }

            // New Input System에서 마우스 왼쪽 버튼을 뗐는지 확인
            if (UnityEngine.InputSystem.Mouse.current.leftButton.wasReleasedThisFrame)
            {
                SetDefaultCursor();
            }
        }

        // 기본 커서 이미지로 설정
        private void SetDefaultCursor()
        {
            Cursor.SetCursor(defaultCursor, hotspot, CursorMode.Auto);
        }
    }
}
