/*
 * Reads a RIFF/WAVE file by walking its chunks to find the format and sample data, converts each
 * sample of 8-, 16-, 24- or 32-bit integer PCM or 32-bit float into a float, and builds a
 * non-streaming AudioClip from the interleaved result. Any unreadable or unsupported file gives
 * null.
 */
using System;
using System.IO;
using UnityEngine;

namespace KeysMonster
{
    /// <summary>
    /// Loads PCM/float WAV files into AudioClips entirely in memory.
    /// Any failure is logged and returns null, so one stray file cannot take the mod down.
    /// </summary>
    internal static class WavLoader
    {
        public static AudioClip Load(string path)
        {
            try
            {
                byte[] b = File.ReadAllBytes(path);
                if (b.Length < 44 ||
                    b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' ||
                    b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E')
                {
                    Plugin.Log.LogWarning($"'{Path.GetFileName(path)}' is not a RIFF/WAVE file.");
                    return null;
                }

                // These defaults apply when no fmt chunk comes before the data chunk.
                int format = 1, channels = 1, sampleRate = 44100, bits = 16;
                int dataOffset = -1, dataLen = 0;

                // Chunks start after the 12-byte RIFF header; each has a 4-byte id, a 4-byte size,
                // then its content.
                int i = 12;
                while (i + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, i, 4);
                    int size = BitConverter.ToInt32(b, i + 4);
                    int content = i + 8;

                    if (id == "fmt ")
                    {
                        format = BitConverter.ToUInt16(b, content);
                        channels = BitConverter.ToUInt16(b, content + 2);
                        sampleRate = BitConverter.ToInt32(b, content + 4);
                        bits = BitConverter.ToUInt16(b, content + 14);
                        if (format == 65534 && size >= 26)   // WAVE_FORMAT_EXTENSIBLE
                            format = BitConverter.ToUInt16(b, content + 24);
                    }
                    else if (id == "data")
                    {
                        dataOffset = content;
                        // Clamps the length to the bytes actually present, so a truncated file or
                        // an oversized size field reads only what exists.
                        dataLen = Mathf.Min(size < 0 ? int.MaxValue : size, b.Length - content);
                        break;
                    }

                    // Chunks are padded to an even length, so an odd size skips one extra byte. A
                    // negative size runs past the end of the file, so the walk ends there.
                    i = size < 0 ? b.Length : content + size + (size & 1);
                }

                if (dataOffset < 0 || channels < 1 ||
                    (format != 1 && format != 3))
                {
                    Plugin.Log.LogWarning($"'{Path.GetFileName(path)}' uses an unsupported WAV encoding (format {format}).");
                    return null;
                }

                // Bits not a multiple of 8 round down here and are then rejected by the switch's
                // default case, as is any width outside 8, 16, 24 and 32.
                int bytesPerSample = bits / 8;
                if (bytesPerSample < 1) return null;

                // Counts whole samples and trims to a multiple of the channel count: 10 bytes of
                // 16-bit stereo give 5 samples, trimmed to 4, which is 2 frames.
                int total = dataLen / bytesPerSample;
                total -= total % channels;
                if (total <= 0) return null;

                var samples = new float[total];
                for (int s = 0; s < total; s++)
                {
                    int o = dataOffset + s * bytesPerSample;
                    switch (bits)
                    {
                        // 8-bit data is unsigned and centred on 128; the wider integer widths are
                        // signed.
                        case 8:  samples[s] = (b[o] - 128) / 128f; break;
                        case 16: samples[s] = BitConverter.ToInt16(b, o) / 32768f; break;
                        // The sbyte cast sign-extends the top byte, so the three bytes FF FF FF
                        // read as -1 before scaling.
                        case 24: samples[s] = ((b[o] | (b[o + 1] << 8) | ((sbyte)b[o + 2] << 16))) / 8388608f; break;
                        case 32:
                            samples[s] = format == 3
                                ? BitConverter.ToSingle(b, o)
                                : BitConverter.ToInt32(b, o) / 2147483648f;
                            break;
                        default: return null;
                    }
                }

                // The length argument is in frames, total divided by channels; SetData takes the
                // interleaved samples as they are.
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), total / channels, channels, sampleRate, false);
                clip.SetData(samples, 0);
                clip.hideFlags = HideFlags.HideAndDontSave;
                return clip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not read '{Path.GetFileName(path)}': {e.Message}");
                return null;
            }
        }
    }
}
