// A plain stand-in for the engine's audio, texture and web-request parts, written for this project.
// Audio is decoded for real but never reaches a speaker: each sound that starts is printed instead.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    using StbImageSharp;

    /// <summary>Kinds of encoded audio a web request can decode.</summary>
    public enum AudioType { WAV, OGGVORBIS, MPEG }

    /// <summary>Sampled audio held in memory as interleaved floats.</summary>
    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip() { }

        /// <summary>Length in frames (samples per channel).</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Length in seconds.</summary>
        public float length => (float)samples / frequency;

        /// <summary>Makes a silent clip; stream is accepted and ignored.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("An AudioClip needs a positive length, channel count and frequency.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping to the start past the end.</summary>
        public bool SetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, true);

        /// <summary>Reads interleaved samples from frame offsetSamples on, wrapping to the start past the end.</summary>
        public bool GetData(float[] data, int offsetSamples) => Copy(data, offsetSamples, false);

        bool Copy(float[] buf, int offset, bool write)
        {
            if (buf == null || offset < 0 || offset >= samples) return false;
            for (int i = 0, j = offset * channels; i < buf.Length; j = 0)
            {
                int n = Math.Min(buf.Length - i, data.Length - j);
                if (write) Array.Copy(buf, i, data, j, n); else Array.Copy(data, j, buf, i, n);
                i += n;
            }
            return true;
        }
    }

    /// <summary>Plays a clip. There is no speaker: Play prints the sound, and time advances with the frames.</summary>
    public class AudioSource : Behaviour
    {
        AudioClip started; // the clip the current playback began with

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>Playback position in seconds.</summary>
        public float time { get; set; }

        /// <summary>Starts the clip from the beginning; does nothing without a clip or while disabled.</summary>
        public void Play()
        {
            if (!clip || !enabled) return;
            // A looping clip that is already going restarts quietly.
            if (!(loop && isPlaying && started == clip))
                Console.WriteLine($"[sound] {clip.name} ({volume.ToString("0.##", CultureInfo.InvariantCulture)})");
            started = clip;
            time = 0f;
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        void Update()
        {
            if (!isPlaying) return;
            if (!clip) { Stop(); return; }
            time += Time.deltaTime * pitch;
            if (time < clip.length) return;
            if (loop) time %= clip.length; else Stop();
        }

        void OnDisable() => Stop();
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat }

    /// <summary>Base of all textures: a width; a wrap mode is accepted and ignored.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public TextureWrapMode wrapMode { set { } }
    }

    /// <summary>A 2D texture whose pixels are kept on the CPU until it is made non-readable.</summary>
    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels; // rows from the bottom up, as the engine orders them; null once non-readable

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>Format and mip chain are accepted and ignored; pixels are kept as Color.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Replace(width, height, new Color[width * height]);

        /// <summary>A shared 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "white" };
                Array.Fill(white.pixels, new Color(1f, 1f, 1f, 1f));
                return white;
            }
        }

        Color[] Readable => pixels ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");

        internal void Replace(int w, int h, Color[] px)
        {
            width = w;
            pixels = px;
        }

        /// <summary>Sets every pixel, bottom row first; the array must match the texture's size.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != Readable.Length)
                throw new ArgumentException("SetPixels needs exactly width * height colors.");
            colors.CopyTo(pixels, 0);
        }

        /// <summary>Nothing to upload here; makeNoLongerReadable drops the CPU copy of the pixels.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) pixels = null;
        }
    }

    /// <summary>Decoding of image files into textures.</summary>
    public static class ImageConversion
    {
        /// <summary>Replaces the texture with a decoded PNG or JPG at the image's size; false if the data is not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            var px = new Color[w * h];
            byte[] d = img.Data;
            // Image files store rows top-down; the engine's rows run bottom-up.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f);
                }
            tex.Replace(w, h, markNonReadable ? null : px);
            return true;
        }
    }
}

namespace UnityEngine.Networking
{
    using NLayer;
    using NVorbis;

    /// <summary>A request for an audio file. Only file:// URIs are served; the file is decoded inside SendWebRequest.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError, DataProcessingError }

        readonly AudioType audioType;
        internal AudioClip clip;

        internal UnityWebRequest(string url, AudioType audioType)
        {
            this.url = url;
            this.audioType = audioType;
        }

        public string url { get; }
        public Result result { get; private set; }
        /// <summary>What went wrong, or null on success.</summary>
        public string error { get; private set; }

        /// <summary>Reads and decodes the file at once; the returned operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !uri.IsFile)
                (result, error) = (Result.ConnectionError, "Unsupported protocol: only file:// URIs are served.");
            else if (!File.Exists(uri.LocalPath))
                (result, error) = (Result.ConnectionError, $"Cannot connect to destination host: no file at '{uri.LocalPath}'.");
            else
            {
                try
                {
                    clip = Decode(uri.LocalPath, audioType);
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    (result, error) = (Result.DataProcessingError, $"Could not decode the file as {audioType}: {e.Message}");
                }
            }
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>Nothing native to release.</summary>
        public void Dispose() { }

        static AudioClip Decode(string path, AudioType type)
        {
            float[] s;
            int ch, rate;
            switch (type)
            {
                case AudioType.OGGVORBIS:
                    using (var r = new VorbisReader(path)) { ch = r.Channels; rate = r.SampleRate; s = ReadAll(r.ReadSamples, ch); }
                    break;
                case AudioType.MPEG:
                    using (var m = new MpegFile(path)) { ch = m.Channels; rate = m.SampleRate; s = ReadAll(m.ReadSamples, ch); }
                    break;
                case AudioType.WAV:
                    (s, ch, rate) = DecodeWav(File.ReadAllBytes(path));
                    break;
                default:
                    throw new NotSupportedException($"audio type {type} is not supported.");
            }
            if (ch < 1 || rate < 1 || s.Length < ch) throw new InvalidDataException("the file holds no audio.");
            var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), s.Length / ch, ch, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>Drains a decoder's interleaved float output, whole frames at a time.</summary>
        static float[] ReadAll(Func<float[], int, int, int> read, int channels)
        {
            var all = new List<float>();
            var buf = new float[4096 * Math.Max(channels, 1)];
            for (int n; (n = read(buf, 0, buf.Length)) > 0;) all.AddRange(new ArraySegment<float>(buf, 0, n));
            return all.ToArray();
        }

        /// <summary>Plain 16-bit PCM RIFF/WAVE.</summary>
        static (float[], int, int) DecodeWav(byte[] b)
        {
            string Tag(int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);
            if (b.Length < 12 || Tag(0) != "RIFF" || Tag(8) != "WAVE") throw new InvalidDataException("not a RIFF/WAVE file.");
            int ch = 0, rate = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                int len = BitConverter.ToInt32(b, p + 4), body = p + 8;
                if (len < 0) break;
                if (Tag(p) == "fmt " && body + 16 <= b.Length)
                {
                    if (BitConverter.ToInt16(b, body) != 1 || BitConverter.ToInt16(b, body + 14) != 16)
                        throw new InvalidDataException("only 16-bit PCM WAV is supported.");
                    ch = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                }
                else if (Tag(p) == "data" && ch > 0)
                {
                    int n = Math.Min(len, b.Length - body) / 2;
                    n -= n % ch;
                    var s = new float[n];
                    for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(b, body + 2 * i) / 32768f;
                    return (s, ch, rate);
                }
                p = body + len + (len & 1); // chunks are padded to an even size
            }
            throw new InvalidDataException("no fmt chunk before the data chunk.");
        }
    }

    /// <summary>The operation a coroutine yields on while a request runs; here it is always done.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>Makes requests for audio files.</summary>
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    /// <summary>Hands out the clip a finished audio request decoded.</summary>
    public static class DownloadHandlerAudioClip
    {
        /// <summary>The decoded clip, named after the file, or null if the request did not succeed.</summary>
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
