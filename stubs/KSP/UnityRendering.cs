// Stand-in of the Unity engine's rendering components and textures that the plug-in calls, so that it
// runs outside the game. Nothing is drawn: these keep the state the plug-in sets and reads.
using System;
using StbImageSharp;

namespace UnityEngine
{
    /// <summary>
    /// Keeps rendering state as plain fields, decodes image bytes into textures and lets cube map
    /// faces be set until Apply locks them.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
    }

    public class Renderer : Component
    {
        public bool forceRenderingOff;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
    }

    public sealed class ReflectionProbe : Behaviour { }

    public sealed class Canvas : Behaviour { }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        // Rows run bottom-up, as Unity keeps them.
        internal Color[] pixels;

        /// <summary>
        /// Format and mip chain are ignored in this stub; Unity honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("Texture rectangle is out of bounds.");
            Color[] block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPEG into the texture, resized to the image; false when the data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++) {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.pixels[y * image.Width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f,
                                                                image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            return true;
        }
    }

    public enum CubemapFace { PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];
        bool readable = true;

        public Cubemap(int width, TextureFormat format, bool mipChain) { this.width = height = width; }

        /// <summary>
        /// The mip level is ignored in this stub, unlike Unity, which writes only that level.
        /// </summary>
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if (!readable) throw new InvalidOperationException("Cubemap is not readable.");
            if (colors.Length != width * height) throw new ArgumentException("Pixel count does not match the face size.");
            faces[(int)face] = (Color[])colors.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Apply here only locks the pixels; Unity also uploads them to the graphics card.
            if (makeNoLongerReadable) readable = false;
        }
    }

    public static class RenderSettings
    {
        public static Cubemap customReflection;
    }
}
