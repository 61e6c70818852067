/*
 * Keeps this object at the world point under the mouse. It caches the aim screen position from
 * each input listener event and converts it through the main camera in every LateUpdate, but only
 * while keyboard and mouse is the current control scheme.
 */
using JalteRio.ChefKnight.IO;
using MoreMountains.Tools;
using UnityEngine;

namespace JalteRio.ChefKnight.Visuals
{
    public class FollowCursor : MonoBehaviour
    {
        Camera _camera;
        InputListener _inputListener;
        Vector2 _screenPos;

        void Awake()
        {
            _camera = Camera.main;
            _inputListener = MMPersistentSingleton<InputListener>.Instance;
        }

        void OnEnable()
        {
            if (_inputListener) _inputListener.AimScreen += CacheScreen;
        }

        void OnDisable()
        {
            if (_inputListener) _inputListener.AimScreen -= CacheScreen;
        }

       void LateUpdate()
        {
            if (_inputListener.CurrentControlScheme == InputListener.ControlScheme.KeyboardAndMouse)
                transform.position = (Vector2)_camera.ScreenToWorldPoint(_screenPos);
        }

        void CacheScreen(Vector2 pos)
        {
            // Under other schemes the cached value stays at the last mouse position.
            if (_inputListener.CurrentControlScheme == InputListener.ControlScheme.KeyboardAndMouse)
                _screenPos = pos;
            
        }       
    }
}
