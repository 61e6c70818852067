// Stand-in for UnityEngine.Renderer, SpriteRenderer, TrailRenderer, Material, Shader, Sprite, Texture, Texture2D, Mesh, Camera and Gizmos (Unity rendering): they keep the values set (a material's keywords aside) and draw nothing; Camera maps screen points to the world as an orthographic camera.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple }
    public enum SpriteMaskInteraction { None, VisibleInsideMask }

    public class Renderer : Component
    {
        Material m_Material;

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        // A renderer without an assigned material has a blank default one, as Unity's default sprite material.
        public Material sharedMaterial
        {
            get => m_Material ??= new Material(Shader.Find("Sprites/Default"));
            set => m_Material = value;
        }

        // The renderer's own copy of its material, made on first use.
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                // The copy keeps the source material's name unchanged, while Unity's instanced
                // material gets " (Instance)" added to its name.
                if (!ReferenceEquals(shared.m_Owner, this)) m_Material = new Material(shared) { m_Owner = this };
                return m_Material;
            }
            set
            {
                m_Material = value;
                if (value != null && value.m_Owner is null) value.m_Owner = this;
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        Vector2 m_Size;
        bool m_SizeSet;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }

        public Vector2 size
        {
            get => m_SizeSet || !sprite ? m_Size : (Vector2)sprite.bounds.size;
            set { m_Size = value; m_SizeSet = true; }
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public SpriteMaskInteraction maskInteraction { get; set; }
        public void Clear() { }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new();
        static readonly Dictionary<string, Shader> s_Shaders = new();

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }

        // Shaders are engine assets: each name gives one blank placeholder shader.
        public static Shader Find(string name)
        {
            // A name that matches no shader still gives a new shader here, where Unity's
            // Shader.Find returns null.
            if (!s_Shaders.TryGetValue(name, out var shader)) s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        Dictionary<int, float> m_Floats = new();
        Dictionary<int, Vector4> m_Vectors = new();
        internal Renderer m_Owner;

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { name = source.name; CopyPropertiesFromMaterial(source); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            shader = mat.shader;
            m_Floats = new Dictionary<int, float>(mat.m_Floats);
            m_Vectors = new Dictionary<int, Vector4>(mat.m_Vectors);
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;
        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out float v) ? v : 0f;
        public void SetVector(string name, Vector4 value) => m_Vectors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a);
        public Vector4 GetVector(int nameID) => m_Vectors.TryGetValue(nameID, out var v) ? v : default;
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
    }

    public sealed class Sprite : Object
    {
        public Bounds bounds { get; private set; }

        // Host-side: a sprite of the rect's size in world units (pixels / pixelsPerUnit) around the pivot (0..1).
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            var centre = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite { name = texture ? texture.name : "Sprite", bounds = new Bounds(centre, size) };
        }
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Width and height are ignored in this stub. A Unity Texture2D allocates pixels of that
        /// size and reports it through width and height.
        /// </summary>
        public Texture2D(int width, int height) { }
    }
    public sealed class Mesh : Object
    {
        // The vertices a VertexHelper filled in.
        internal UI.UIVertex[] vertices = System.Array.Empty<UI.UIVertex>();
    }

    public sealed class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

        // The first enabled camera tagged MainCamera on an active object.
        public static Camera main
        {
            get
            {
                foreach (var o in Engine.FindAll(typeof(Camera), false))
                    if (((Camera)o).CompareTag("MainCamera")) return (Camera)o;
                return null;
            }
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = orthographicSize, w = h * Screen.width / Mathf.Max(1, Screen.height);
            float x = (position.x / Mathf.Max(1, Screen.width) * 2f - 1f) * w;
            float y = (position.y / Mathf.Max(1, Screen.height) * 2f - 1f) * h;
            var t = transform;
            return t.position + t.right * x + t.up * y + t.forward * position.z;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
