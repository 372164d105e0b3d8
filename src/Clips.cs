/*
 * Loads each numbered voice line once as a Unity AudioClip, preferring a loose WAV file beside the
 * plugin and falling back to an embedded resource of the same name. For hands the stream to Parse,
 * which walks the RIFF chunks, converts 16-bit PCM samples to floats and builds the clip. The
 * result is cached per line, including a null after a missing file or a failed parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TrumpParodyEmotes
{
    /// <summary>The voice samples, read as 16-bit mono WAV.</summary>
    internal static class Clips
    {
        /// <summary>
        /// Keyed by line number. Null entries are stored too, so a line that failed to load is
        /// never read again.
        /// </summary>
        private static readonly Dictionary<int, AudioClip> loaded = new Dictionary<int, AudioClip>();

        internal static AudioClip For(int line)
        {
            // Lines are numbered from 1, matching the file names line1.wav upward.
            if (line < 1 || line > Plugin.QuoteCount) return null;
            if (loaded.TryGetValue(line, out AudioClip clip)) return clip;

            string file = Path.Combine(Plugin.Folder, "line" + line + ".wav");
            try
            {
                if (File.Exists(file))
                    clip = Parse(File.OpenRead(file), "line" + line);
                else
                {
                    var stream = typeof(Clips).Assembly
                        .GetManifestResourceStream("line" + line + ".wav");
                    if (stream != null) clip = Parse(stream, "line" + line);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load " + Path.GetFileName(file) + ": " + e.Message);
            }
            // Stored even when null, so a failure is logged only once.
            loaded[line] = clip;
            return clip;
        }

        private static AudioClip Parse(Stream stream, string name)
        {
            using (var r = new BinaryReader(stream))
            {
                string Tag() => System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                if (Tag() != "RIFF") throw new InvalidDataException("not a WAV file");
                r.ReadInt32();
                if (Tag() != "WAVE") throw new InvalidDataException("not a WAV file");

                int channels = 0, rate = 0;
                // Each chunk starts with a 4-byte id and a 4-byte size, so fewer than 8 bytes left
                // means there is no further chunk header.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = Tag();
                    int size = r.ReadInt32();
                    // RIFF chunks are padded to an even length. A 13-byte chunk is followed by one
                    // pad byte, so the next header starts 14 bytes after the size field.
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        short format = r.ReadInt16();
                        channels = r.ReadInt16();
                        rate = r.ReadInt32();
                        r.ReadInt32();
                        r.ReadInt16();
                        // Byte rate and block align are skipped, then bits per sample is read.
                        // Format 1 is uncompressed PCM.
                        if (format != 1 || r.ReadInt16() != 16)
                            throw new InvalidDataException("only 16-bit PCM is supported");
                    }
                    else if (id == "data")
                    {
                        if (channels < 1 || rate < 1) throw new InvalidDataException("no format before the data");
                        byte[] bytes = r.ReadBytes(size);
                        var samples = new float[bytes.Length / 2];
                        for (int i = 0; i < samples.Length; i++)
                            samples[i] = (short)(bytes[i * 2] | bytes[i * 2 + 1] << 8) / 32768f;
                        // Samples are interleaved across channels, so the length in frames is
                        // samples divided by channels. For example, 8 data bytes in stereo give 4
                        // samples and 2 frames.
                        var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                        clip.hideFlags = HideFlags.HideAndDontSave;
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    r.BaseStream.Position = next;
                }
                throw new InvalidDataException("no audio data");
            }
        }
    }
}
