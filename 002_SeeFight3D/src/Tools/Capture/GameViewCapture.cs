/*
 * Renders Camera.main off screen at a chosen size, saves the frame as a time-stamped PNG under a
 * per-feature folder, and appends one JSON line describing the shot to a shared log. Root locates
 * the checkout directory and Sanitize turns the label into a file-name-safe fragment.
 */
using System;
using System.IO;
using UnityEngine;

namespace SeeFight3D.Tools.Capture
{
    /// <summary>
    /// Renders Camera.main to a PNG under Docs/progress and logs the shot
    /// in Docs/progress/log.jsonl.
    /// </summary>
    public static class GameViewCapture
    {
        /// <summary>
        /// Returns the full path of the written PNG, or null when there is no main camera, in which
        /// case nothing is written.
        /// </summary>
        public static string Capture(string feature, string label, int width = 1920, int height = 1080)
        {
            var cam = Camera.main;
            if (cam == null)
            {
                Debug.LogWarning("[Capture] No Camera.main");
                return null;
            }

            // UTC stamp plus sanitized label, e.g. 20240101_120000_sail_ok.png, keeps repeated
            // shots of one feature from overwriting each other.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            var rel = Path.Combine("Docs", "progress", feature);
            var dir = Path.Combine(Root(), rel);
            Directory.CreateDirectory(dir);
            var name = stamp + "_" + Sanitize(label) + ".png";
            var path = Path.Combine(dir, name);

            var rt = new RenderTexture(width, height, 24);
            // The camera's own target is saved and restored after the render, so normal on-screen
            // drawing resumes.
            var prev = cam.targetTexture;
            cam.targetTexture = rt;
            cam.Render();
            RenderTexture.active = rt;
            var tex = new Texture2D(width, height, TextureFormat.RGB24, false);
            // ReadPixels copies from RenderTexture.active, which is why rt is made active just
            // before.
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            tex.Apply();
            cam.targetTexture = prev;
            RenderTexture.active = null;
            rt.Release();

            File.WriteAllBytes(path, tex.EncodeToPNG());
            UnityEngine.Object.DestroyImmediate(tex);

            var logPath = Path.Combine(Root(), "Docs", "progress", "log.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath) ?? dir);
            // The logged path is relative to the root and uses forward slashes even where
            // Path.Combine produced backslashes.
            var line = $"{{\"utc\":\"{DateTime.UtcNow:o}\",\"feature\":\"{feature}\",\"label\":\"{label}\",\"path\":\"{rel.Replace("\\", "/")}/{name}\"}}\n";
            File.AppendAllText(logPath, line);
            Debug.Log("[Capture] " + path);
            return path;
        }

        private static string Root()
        {
            // Takes the folder above Assets if it holds the marker file, else two levels further
            // up if that holds it, else falls back to the folder above Assets.
            var twoUp = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            if (File.Exists(Path.Combine(twoUp, "CLAUDE.md"))) return twoUp;
            var four = Path.GetFullPath(Path.Combine(twoUp, "..", ".."));
            return File.Exists(Path.Combine(four, "CLAUDE.md")) ? four : twoUp;
        }

        private static string Sanitize(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            // Invalid file-name characters become underscores, then spaces do too: "a/b c" becomes
            // "a_b_c"; an empty or blank label becomes "shot".
            return string.IsNullOrWhiteSpace(s) ? "shot" : s.Replace(' ', '_');
        }
    }
}
