// Stand-in for Unity's camera and rendering types. Nothing is drawn: the orthographic Camera does the projections,
// Renderer.isVisible tests the object against enabled cameras' views, Material keeps the values set on it so they
// can be read back, and GUI/Gizmos keep a list of what was drawn this frame.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every camera projects orthographically here, with orthographicSize as half the view height,
    /// although Unity cameras can also use a perspective projection.
    /// </summary>
    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public float depth;
        public int cullingMask = -1;

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();

        /// <summary>
        /// This is always the full screen, while Unity's pixelRect follows the camera's viewport
        /// rectangle.
        /// </summary>
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            return new Vector3((local.x / (orthographicSize * Aspect) + 1f) * 0.5f, (local.y / orthographicSize + 1f) * 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 v = WorldToViewportPoint(world);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 screen) =>
            new Vector3(Screen.width > 0 ? screen.x / Screen.width : 0f, Screen.height > 0 ? screen.y / Screen.height : 0f, screen.z);

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            Vector3 v = ScreenToViewportPoint(screen);
            return transform.TransformPoint(new Vector3((v.x * 2f - 1f) * orthographicSize * Aspect, (v.y * 2f - 1f) * orthographicSize, screen.z));
        }

        public Ray ScreenPointToRay(Vector3 screen) =>
            new Ray(ScreenToWorldPoint(new Vector3(screen.x, screen.y, nearClipPlane)), transform.forward);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only the object's position point is checked against each enabled camera's view here,
        /// whereas Unity decides visibility from whether the renderer was actually drawn.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy && Camera.allCameras.Any(c =>
        {
            Vector3 v = c.WorldToViewportPoint(transform.position);
            return v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f && (c.cullingMask & (1 << gameObject.layer)) != 0;
        });
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// The method is empty because nothing is drawn; Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot arguments are ignored, so the sprite only keeps its texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        /// <summary>
        /// A new Shader named after the argument is returned for any name, while Unity returns null
        /// when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value is Vector4[] a ? a.ToArray() : kv.Value;
        }

        public void SetFloat(string name, float v) => values[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetInt(string name, int v) => values[Shader.PropertyToID(name)] = (float)v;
        public void SetInt(int id, int v) => values[id] = (float)v;
        public void SetColor(int id, Color v) => values[id] = v;
        public void SetVectorArray(int id, Vector4[] v) => values[id] = v.ToArray();

        /// <summary>Host side: reads back what was set.</summary>
        public float GetFloat(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f;
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) && v is Color c ? c : default;
        public Vector4[] GetVectorArray(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) ? (Vector4[])v : null;
    }

    public static class GUI
    {
        /// <summary>Host side: what OnGUI drew this frame (kind, rectangle, text or texture name, colour).</summary>
        public static readonly List<(string kind, Rect rect, string content, Color color)> drawn = new List<(string, Rect, string, Color)>();
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text) => drawn.Add(("Label", position, text, color));
        public static void DrawTexture(Rect position, Texture image) => drawn.Add(("Texture", position, image != null ? image.name : null, color));
    }

    public static class Gizmos
    {
        /// <summary>Host side: what OnDrawGizmos drew this frame.</summary>
        public static readonly List<(Vector3 center, float radius, Color color)> drawn = new List<(Vector3, float, Color)>();
        public static Color color { get; set; } = Color.white;
        public static void DrawSphere(Vector3 center, float radius) => drawn.Add((center, radius, color));
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { NotEqual = 6 }
}
