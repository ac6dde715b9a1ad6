// Stand-in for the Unity engine: AssetBundle (no bundle format is read) and ScreenCapture (writes blank PNGs of the screen size).
using System;
using System.IO;

namespace UnityEngine
{
    /// A bundle file that exists loads as a bundle with no assets, so callers fall back to Resources; a missing file gives null.
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            return new AssetBundle { name = Path.GetFileName(path) };
        }
        public string[] GetAllAssetNames() => new string[0];
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class ScreenCapture
    {
        /// Writes the file at once (Unity writes it at the end of the frame), blank, at the screen's size times superSize.
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int k = Math.Max(1, superSize);
            try { File.WriteAllBytes(filename, Png.Blank(Screen.width * k, Screen.height * k)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message); }
        }
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }
}
