/*
 * Runs the plug-in's file readers against files written to a fresh temporary folder. WavLoader
 * reads WAV bytes built by Wav, Assets.LoadSounds and FireWindows read a sounds folder, and
 * ObjLoader reads small OBJ texts. xUnit makes one instance per test, so each test gets its own
 * folder, which Dispose deletes. The constructor gives Plugin.Log a source before any reader runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace KeysMonster.Tests
{
    /// <summary>Tests for the plug-in's own file readers: WAV, fire-window .txt and OBJ.</summary>
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory adds a unique suffix to the prefix, so parallel test instances
        /// never share a folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("keysmonster-").FullName;

        public ReaderTests() => Plugin.Log = new BepInEx.Logging.ManualLogSource("test");

        /// <summary>
        /// Deletes recursively, which also removes the subfolders Write creates.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>A canonical 44-byte-header WAV: RIFF, a 16-byte fmt chunk, then data.</summary>
        static byte[] Wav(int format, int channels, int bits, byte[] data, int rate = 22050)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Block align is bytes per frame: 2 channels at 16 bits give 4. The byte rate is the
            // sample rate times this.
            int align = channels * bits / 8;
            // WAVE_FORMAT_EXTENSIBLE (65534) carries 24 more bytes: its sub-format here is float (3).
            int fmt = format == 65534 ? 40 : 16;
            // The RIFF size counts everything after its own field: 4 for WAVE, 8 plus fmt for the
            // fmt chunk, and 8 plus the data length, hence 20 + fmt + data length.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(20 + fmt + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(fmt); w.Write((short)format); w.Write((short)channels);
            w.Write(rate); w.Write(rate * align); w.Write((short)align); w.Write((short)bits);
            // cbSize 22 counts the valid-bits field, the 4-byte channel mask and the 16-byte
            // sub-format that follow. The short and the 14 zero bytes make up those 16.
            if (format == 65534) { w.Write((short)22); w.Write((short)bits); w.Write(0); w.Write((short)3); w.Write(new byte[14]); }
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
            return ms.ToArray();
        }

        /// <summary>
        /// Creates any subfolder named in name first, so names like sounds/x.wav work, and returns
        /// the full path.
        /// </summary>
        string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// samples counts frames, so the buffer holds frames times channels interleaved values.
        /// </summary>
        static float[] Data(AudioClip clip)
        {
            var buf = new float[clip.samples * clip.channels];
            clip.GetData(buf, 0);
            return buf;
        }

        // ---- WavLoader ----

        [Theory]
        [InlineData(1, 8, new byte[] { 0, 255, 128 }, new[] { -1f, 127 / 128f, 0f })]
        [InlineData(1, 16, new byte[] { 0x00, 0x80, 0xFF, 0x7F }, new[] { -1f, 32767 / 32768f })]
        [InlineData(1, 24, new byte[] { 0, 0, 0x80, 0xFF, 0xFF, 0x7F }, new[] { -1f, 8388607 / 8388608f })]
        [InlineData(1, 32, new byte[] { 0, 0, 0, 0x80, 0xFF, 0xFF, 0xFF, 0x7F }, new[] { -1f, 1f })]
        [InlineData(3, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0x80, 0xBE }, new[] { 0.5f, -0.25f })]
        [InlineData(65534, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0x80, 0xBE }, new[] { 0.5f, -0.25f })]
        public void Wav_DecodesEachSampleFormat(int format, int bits, byte[] data, float[] expected)
        {
            // Each case writes a mono file. The expected floats show the scaling: 8-bit data is
            // unsigned with 128 as silence, 16-bit is divided by 32768 so its top value lands just
            // under 1, and float data, plain or extensible, is read as it stands.
            AudioClip clip = WavLoader.Load(Write("a.wav", Wav(format, 1, bits, data)));
            Assert.NotNull(clip);
            Assert.Equal(expected.Length, clip.samples);
            float[] got = Data(clip);
            // Compared within 1e-6, since the expected values are float quotients.
            for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], got[i], 1e-6f);
        }

        [Fact]
        public void Wav_StereoDropsTrailingPartialFrame()
        {
            // 11 bytes of 16-bit stereo: five whole samples, of which only two full frames remain.
            var data = new byte[] { 0, 0x40, 0, 0xC0, 0, 0x20, 0, 0xE0, 1, 2, 3 };
            // A rate of 8000, rather than the default, checks that the header's rate reaches the
            // clip.
            AudioClip clip = WavLoader.Load(Write("s.wav", Wav(1, 2, 16, data, 8000)));
            Assert.NotNull(clip);
            // clip.samples counts frames, so it is 2 here, with 2 channels at 8000 Hz.
            Assert.Equal((2, 2, 8000), (clip.samples, clip.channels, clip.frequency));
            Assert.Equal(new[] { 0.5f, -0.5f, 0.25f, -0.25f }, Data(clip));
        }

        [Theory]
        [InlineData(0, "RIFX", 1, "is not a RIFF/WAVE file")]
        [InlineData(8, "AVI ", 1, "is not a RIFF/WAVE file")]
        [InlineData(0, "RIFF", 2, "uses an unsupported WAV encoding (format 2)")]
        public void Wav_NotRiffWaveOrAnUnknownEncoding_ReturnsNullWithItsWarning(int at, string magic, int format, string warning)
        {
            // Overwrites the magic at offset 0, where RIFF sits, or at offset 8, where WAVE sits,
            // or keeps the magic and writes format 2, which the loader does not decode.
            byte[] bytes = Wav(format, 1, 16, new byte[64]);
            Encoding.ASCII.GetBytes(magic).CopyTo(bytes, at);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // The warning is read from Console.Out, which is redirected for the load and restored
            // in finally, so a failing assert cannot leave it redirected.
            Console.SetOut(log);
            try { Assert.Null(WavLoader.Load(Write("x.wav", bytes))); }
            finally { Console.SetOut(console); }
            Assert.Contains(warning, log.ToString());
        }

        [Fact]
        public async System.Threading.Tasks.Task Wav_ChunkWithNegativeSize_ReturnsNullInsteadOfHanging()
        {
            // A LIST chunk whose size field is -8, between the fmt and data chunks; a hang times out.
            byte[] wav = Wav(1, 1, 16, new byte[64]);
            // The first 36 bytes are the RIFF header (12) and the fmt chunk (24), so the bad chunk
            // lands just before data.
            byte[] list = Encoding.ASCII.GetBytes("LIST").Concat(BitConverter.GetBytes(-8)).ToArray();
            string path = Write("n.wav", wav.Take(36).Concat(list).Concat(wav.Skip(36)).ToArray());
            // The load runs on a worker task, so WaitAsync fails the test after 5 s if the chunk
            // walk never advances.
            Assert.Null(await System.Threading.Tasks.Task.Run(() => WavLoader.Load(path)).WaitAsync(TimeSpan.FromSeconds(5)));
        }

        // ---- Fire windows ----

        [Fact]
        public void FireWindows_ReadFromMatchingTxt()
        {
            byte[] wav = Wav(1, 1, 16, new byte[200]);
            // Only ally_voice1 gets a .txt, so ally_voice2 must come back with no windows at all,
            // not an empty array.
            Write("sounds/ally_voice1.wav", wav);
            // Only the first two of the four ranges survive: 5 - 5 is empty and 7 - 6 runs
            // backwards.
            Write("sounds/ally_voice1.txt", Encoding.ASCII.GetBytes("1.2 - 1.8, 3 - 4.5, 5 - 5, 7 - 6"));
            Write("sounds/ally_voice2.wav", wav);

            Assets.LoadSounds(dir);
            AudioClip[] clips = Assets.AllyVoiceDefault;
            // Clips are named after their files without the extension and come back in name order.
            Assert.Equal(new[] { "ally_voice1", "ally_voice2" }, clips.Select(c => c.name));

            // Each window is a Vector2 holding start in x and end in y, in seconds.
            Vector2[] w = Assets.FireWindows(clips[0]);
            Assert.Equal(new[] { 1.2f, 1.8f, 3f, 4.5f }, w.SelectMany(v => new[] { v.x, v.y }));
            Assert.Null(Assets.FireWindows(clips[1]));
        }

        // ---- ObjLoader ----

        const string Quad = "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\n";

        Mesh Obj(string text, float scale = 1f, Vector3 offset = default) =>
            ObjLoader.Load(Write("m.obj", Encoding.ASCII.GetBytes(text)), scale, offset);

        [Fact]
        public void Obj_QuadIsFannedIntoTwoTriangles()
        {
            // The four-index face is fanned from its first vertex into (1,2,3) and (1,3,4), which
            // are 0,1,2 and 0,2,3 zero-based. Each triangle is sorted before comparing, so winding
            // is not checked.
            Mesh m = Obj(Quad + "f 1 2 3 4\n");
            Assert.Equal(4, m.vertices.Length);
            Assert.Equal(6, m.triangles.Length);
            Assert.Equal(new[] { 0, 1, 2 }, m.triangles.Take(3).OrderBy(i => i));
            Assert.Equal(new[] { 0, 2, 3 }, m.triangles.Skip(3).OrderBy(i => i));
        }

        [Fact]
        public void Obj_NegativeIndicesMatchPositive()
        {
            Mesh pos = Obj(Quad + "f 1 2 3 4\n");
            // Negative indices count back from the last vertex read, so -4 is vertex 1 and -1 is
            // vertex 4.
            Mesh neg = Obj(Quad + "f -4 -3 -2 -1\n");
            Assert.Equal(pos.vertices, neg.vertices);
            Assert.Equal(pos.triangles, neg.triangles);
        }

        [Fact]
        public void Obj_FlipsXThenScalesThenOffsets()
        {
            // (1,2,3) has x flipped to (-1,2,3), is doubled to (-2,4,6), then offset to (8,24,36).
            Mesh m = Obj("v 1 2 3\nv 0 0 0\nv 0 1 0\nf 1 2 3\n", 2f, new Vector3(10, 20, 30));
            Assert.Equal(new Vector3(8, 24, 36), m.vertices[0]);
        }

        /// <summary>
        /// Vertices alone make no triangle, and the loader returns null rather than an empty mesh.
        /// </summary>
        [Fact]
        public void Obj_VerticesWithoutFaces_ReturnsNull() => Assert.Null(Obj(Quad));
    }
}
