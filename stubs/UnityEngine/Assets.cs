// Stand-in for UnityEngine's assets and application services: Sprite, Texture2D,
// ImageConversion.LoadImage (reads width and height from a PNG's IHDR header; false for anything that is
// not a PNG), Font, Material, Resources.GetBuiltinResource (one shared object per type and name), the
// text enums, ScreenCapture (writes a blank 1x1 PNG at the path) and Application.Quit (sets QuitCalled).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public enum FontStyle { Normal = 0, Bold = 1 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6 }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    public enum VerticalWrapMode { Truncate = 0 }

    // Pixels are not kept: nothing reads them back.
    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        public int width { get; internal set; }
        public int height { get; internal set; }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => new Sprite { rect = rect, border = border };
    }

    public class Font : Object
    {
    }

    public class Material : Object
    {
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> Builtin = new Dictionary<(Type, string), Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue((typeof(T), path), out var res))
            {
                Builtin[(typeof(T), path)] = res = (Object)Activator.CreateInstance(typeof(T), true);
                res.name = path;
            }
            return (T)res;
        }
    }

    public static class ScreenCapture
    {
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=");

        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, BlankPng);
    }

    public static class Application
    {
        /// <summary>Set once Quit has been called; the host and tests read it.</summary>
        public static bool QuitCalled { get; set; }

        public static void Quit() => QuitCalled = true;
    }
}
