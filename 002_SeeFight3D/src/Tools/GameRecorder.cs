/*
 * Records the running game to a video file by piping raw RGBA frames into an ffmpeg child process.
 * Boot creates one persistent instance before the first scene when a --record path is given, and
 * Start launches ffmpeg. LateUpdate captures the screen on a 30 fps schedule, scales it to
 * 1600x900 and requests an asynchronous GPU readback whose callback writes the bytes to ffmpeg's
 * standard input. Stop drains pending readbacks and closes the pipe so ffmpeg can finish the file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace SeeFight3D.Tools
{
    /// <summary>
    /// Client build only: `--record out.mp4 [--record-seconds N]` captures the running game
    /// (30 fps, 1600x900, ffmpeg on PATH) while you play. Frames are read back from the GPU
    /// asynchronously and piped into ffmpeg.
    /// </summary>
    public sealed class GameRecorder : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            if (Application.isBatchMode || Application.isEditor) return;
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--record");
            if (i < 0 || i + 1 >= args.Length) return;
            var go = new GameObject("GameRecorder");
            DontDestroyOnLoad(go);
            var rec = go.AddComponent<GameRecorder>();
            // Resolved against the working directory right away, so later directory changes don't
            // move the output.
            rec._out = Path.GetFullPath(args[i + 1]);
            int s = Array.IndexOf(args, "--record-seconds");
            if (s >= 0 && s + 1 < args.Length && float.TryParse(args[s + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sec))
                rec._maxSeconds = sec;
        }

        /// <summary>
        /// A non-positive limit, the default, means recording runs until quit or destroy.
        /// </summary>
        float _maxSeconds = -1f;
        string _out;
        float _next, _started;
        Process _ff;
        Stream _pipe;
        RenderTexture _grab, _rt;
        int _w, _h, _frames, _pending;
        bool _stopping;

        void Start()
        {
            _w = 1600; _h = 900;
            _rt = new RenderTexture(_w, _h, 0, RenderTextureFormat.ARGB32);
            Directory.CreateDirectory(Path.GetDirectoryName(_out));
            // Escapes double quotes in the path, since the path is passed inside quotes on the
            // ffmpeg command line.
            string quotedOut = _out.Replace("\"", "\\\"");
            // ffmpeg reads raw rgba frames of the fixed size from stdin at 30 fps, overwrites any
            // existing output (-y) and encodes H.264 in yuv420p; +faststart moves the index to the
            // start of the file.
            var psi = new ProcessStartInfo("ffmpeg",
                $"-hide_banner -loglevel error -y -f rawvideo -pix_fmt rgba -s {_w}x{_h} -r 30 -i - " +
                $"-c:v libx264 -preset veryfast -crf 20 -pix_fmt yuv420p -movflags +faststart \"{quotedOut}\"")
            { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true };
            try
            {
                _ff = Process.Start(psi);
                _pipe = _ff.StandardInput.BaseStream;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SeeFight3D] Recorder: ffmpeg not started: " + e.Message);
                // Disabling stops LateUpdate; _pipe also stays null, which LateUpdate checks
                // first.
                enabled = false;
                return;
            }
            _started = Time.unscaledTime;
            _next = _started;
            Debug.Log($"[SeeFight3D] Recorder: {_w}x{_h} at 30 fps -> {_out}");
        }

        void LateUpdate()
        {
            if (_pipe == null || _stopping) return;
            if (_maxSeconds > 0f && Time.unscaledTime - _started >= _maxSeconds) { Stop(); return; }
            if (Time.unscaledTime < _next) return;
            int copies = 1;
            // When the game runs slower than 30 fps, each missed slot adds a copy of this frame so
            // the video keeps real-time length. At 20 fps, arriving 0.05 s after _next gives
            // copies 2 and leaves _next 0.0167 s ahead.
            while (Time.unscaledTime >= _next + 1f / 30f) { _next += 1f / 30f; copies++; }
            _next += 1f / 30f;

            if (_grab == null || _grab.width != Screen.width || _grab.height != Screen.height)
            {
                if (_grab != null) _grab.Release();
                _grab = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
            }
            ScreenCapture.CaptureScreenshotIntoRenderTexture(_grab);
            // Blit stretches the screen-sized grab to 1600x900, so a window of another aspect
            // ratio is distorted in the video.
            Graphics.Blit(_grab, _rt);
            _pending++;
            AsyncGPUReadback.Request(_rt, 0, TextureFormat.RGBA32, req =>
            {
                // The callback runs later and writes the copies count captured for this frame; a
                // write failure nulls _pipe, which ends capture.
                _pending--;
                if (req.hasError || _pipe == null) return;
                var data = req.GetData<byte>();
                var bytes = data.ToArray();
                try
                {
                    for (int k = 0; k < copies; k++) { _pipe.Write(bytes, 0, bytes.Length); _frames++; }
                }
                catch (Exception e) { Debug.LogWarning("[SeeFight3D] Recorder: write failed: " + e.Message); _pipe = null; }
            });
        }

        void Stop()
        {
            if (_stopping) return;
            _stopping = true;
            // Completes all outstanding readbacks first so their frames reach the pipe before it
            // closes. Closing stdin lets ffmpeg finalise the file, and the code waits up to 15 s
            // for it.
            AsyncGPUReadback.WaitAllRequests();
            try { _pipe?.Flush(); _pipe?.Close(); } catch { }
            _pipe = null;
            try { _ff?.WaitForExit(15000); } catch { }
            // Duration assumes 30 fps output; for example, 900 frames report 30.0 s.
            Debug.Log($"[SeeFight3D] Recorder: {_frames} frames ({_frames / 30f:0.0} s) -> {_out}");
        }

        void OnApplicationQuit() { Stop(); }

        void OnDestroy()
        {
            Stop();
            if (_rt != null) _rt.Release();
            if (_grab != null) _grab.Release();
        }
    }
}
