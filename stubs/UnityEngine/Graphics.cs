/*
 * Stand-in for the game engine's textures and sprites (UnityEngine) and its UI components
 * (UnityEngine.UI): they hold what is set on them, and a texture keeps its pixels so that the
 * host can read back what was drawn.
 */
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public sealed class Texture2D : Object
    {
        public int width, height;
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool preserveAspect;
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
    }

    public struct Navigation
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode;
    }
}
