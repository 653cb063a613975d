// Stand-in for UnityEngine's assets (no pixels, no glyphs): Sprite, Texture2D, Font, Material as named objects.
namespace UnityEngine
{
    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { name = texture ? texture.name : "" };
    }

    public sealed class Font : Object
    {
        /// <summary>No system fonts here: a named font object stands for the OS font.</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public class Material : Object { }
}
