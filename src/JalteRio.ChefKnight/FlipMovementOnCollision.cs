/*
 * Each frame, bounces confined enemies off level borders. For each entry the LevelBorderConfiner
 * reports with a nonzero collision normal, an EnemyMovement heading into that surface has its
 * direction reflected. CollisionNormals and Confined are read as parallel arrays by index.
 */
using Unity.Mathematics;
using UnityEngine;

namespace JalteRio.ChefKnight
{
    [RequireComponent(typeof(LevelBorderConfiner))]
    public class FlipMovementOnCollision : MonoBehaviour
    {
        [SerializeField]
        private LevelBorderConfiner _confiner;
        
        private void Update()
        {
            var normals = _confiner.CollisionNormals;
            var confined = _confiner.Confined;
            
            for (int i = 0; i < confined.Length; i++)
            {
                float2 normal = normals[i];
                // A zero normal means no border contact for this entry.
                if (math.lengthsq(normal) <= 0)
                {
                    continue;
                }
                var comp = confined[i];
            
                // Flip if moving into the surface
                if (comp is EnemyMovement enemy)
                {
                    Vector2 direction = enemy.CurrentMoveDirection;
                    
                    if (direction == Vector2.zero)
                        continue;
                    
                    normal = math.normalizesafe(normal);
                    var dot = math.dot(direction, normal);
                    // The small tolerance leaves motion along the wall, where dot is near 0,
                    // unflipped; only movement into the surface is reflected.
                    if (dot < -0.01f)
                    {
                        // Example: direction (1, 1) against normal (-1, 0) gives dot -1 and
                        // reflects to (-1, 1), keeping the component along the wall.
                        Vector2 reflected = math.reflect(direction, normal);
                        enemy.CurrentMoveDirection = reflected;
                    }
                }
            }
        }
    }
}
