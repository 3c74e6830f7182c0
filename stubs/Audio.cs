// Stand-in for the engine's audio and its loading of audio files (UnityEngine,
// UnityEngine.Networking): no sound is output; each AudioSource.Play prints one line, and a WAV
// file is read for its length alone.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal AudioClip(float length) { this.length = length; }

        public float length { get; private set; }
    }

    public class AudioSource : Behaviour
    {
        private double playedAt = double.NegativeInfinity;

        public AudioClip clip;
        public float volume = 1f;
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;

        public bool isPlaying { get { return clip != null && EngineLoop.now < playedAt + clip.length; } }

        public void Play()
        {
            playedAt = EngineLoop.now;
            Console.WriteLine("[Audio] {0}: {1} vol {2:0.00} {3} at {4}", name, clip == null ? "(no clip)" : clip.name, volume,
                spatialBlend > 0f ? "3D" : "2D", transform.position);
        }

        public void Stop() { playedAt = double.NegativeInfinity; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        private readonly string url;
        internal AudioClip clip;

        internal UnityWebRequest(string url) { this.url = url; }

        public Result result { get; private set; }

        public string error { get; private set; }

        /// <summary>Reads the file that a file:/// URL names; the operation is done at once.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url.StartsWith("file:///") ? url.Substring("file:///".Length) : url;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else if ((clip = ReadWav(File.ReadAllBytes(path))) == null)
            {
                result = Result.DataProcessingError;
                error = "Not a RIFF/WAVE file";
            }
            else result = Result.Success;
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>
        /// Does nothing in this stub; in Unity, Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }

        /// <summary>The clip's length from its header: data size / (channels x bytes per sample x sample rate).</summary>
        private static AudioClip ReadWav(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int channels = 0, rate = 0, bytesPerSample = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (size < 0) break;
                if (id == "fmt " && size >= 16 && p + 24 <= b.Length)
                {
                    channels = BitConverter.ToInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bytesPerSample = BitConverter.ToInt16(b, p + 22) / 8;
                }
                else if (id == "data" && channels > 0 && rate > 0 && bytesPerSample > 0)
                    return new AudioClip(size / (float)(channels * bytesPerSample * rate));
                p += 8 + size + (size & 1);
            }
            return null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored here and only WAV headers are read, whereas Unity decodes the
        /// file as the given type.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest(uri); }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) { return www.clip; }
    }
}
