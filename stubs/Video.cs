// Stand-in for the engine's video player (UnityEngine.Video): no decoding; Prepare reports whether
// the URL's file exists, and Play and Stop set isPlaying.
using System.IO;

namespace UnityEngine.Video
{
    /// <summary>
    /// Imitates the engine's video player without decoding: Prepare reports synchronously, and
    /// length, width and height stay 0, unlike Unity, which prepares asynchronously and reports the
    /// clip's values.
    /// </summary>
    public enum VideoAudioOutputMode { None }
    public enum VideoRenderMode { RenderTexture }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; }
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; }
        public bool skipOnDrop { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public string url { get; set; }
        public double time { get; set; }
        public double length { get { return 0; } }
        public uint width { get { return 0; } }
        public uint height { get { return 0; } }
        public bool isPlaying { get; private set; }

        public void Prepare()
        {
            string path = url.StartsWith("file:///") ? url.Substring("file:///".Length) : url;
            if (File.Exists(path)) prepareCompleted?.Invoke(this);
            else errorReceived?.Invoke(this, "Can't open " + path);
        }

        public void Play() { isPlaying = true; }

        public void Stop() { isPlaying = false; }
    }
}
