/*
 * Turns the current mouse position into a unit direction from a world point, using the main
 * camera.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace JalteRio.ChefKnight
{
    public static class DirectionHelper
    {
        // Normalised direction from origin toward the mouse cursor's world point.
        public static Vector2 GetMouseDirection(Vector3 origin)
        {
            Camera camera = Camera.main;
            Vector2 screen = Mouse.current.position.ReadValue();
            // Uses the camera's distance along z as the depth, so a camera facing along the z axis
            // maps the cursor onto the z = 0 plane.
            Vector3 world = camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, Mathf.Abs(camera.transform.position.z)));
            return ((Vector2)world - (Vector2)origin).normalized;
        }
    }
}
