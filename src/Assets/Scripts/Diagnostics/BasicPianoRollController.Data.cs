/*
 * Keeps the controller's Track Area and Channel Rack model consistent and supplies the byte
 * helpers its file code relies on. Layer lookups go by string id. GetVisibleTrackAreaLayer
 * rewrites selectedTrackAreaLayerId as a side effect whenever the stored choice is missing or
 * disabled, so GetEditableTrackAreaLayerOrCreate starts from that repaired selection. A layer owns
 * its clips in one list, while each of its audio tracks holds only clip ids, which
 * AddClipToAudioTrack keeps free of duplicates. ReadWavInfo walks RIFF chunks to size a WAV; the
 * big-endian and variable-length readers and writers handle MIDI data, and WriteTrackChunk frames
 * a finished track buffer as an MTrk chunk.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace DAWCito.Diagnostics
{
    /// <summary>
    /// basicpianoroll2 DAW block data (Channel Rack channels, Track Area layers, their audio tracks and clips, stereo
    /// edit modes) and the bytes of the files it reads and writes (MIDI, WAV, JSON).
    /// </summary>
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Null entries are skipped and the first matching id wins, so duplicate ids hide later
        /// channels; no match gives null.
        /// </summary>
        private ChannelRackChannelData FindChannelRackChannel(int channelId)
        {
            return channelRackChannels.Find(channel => channel != null && channel.channelId == channelId);
        }

        private TrackAreaLayerData FindTrackAreaLayer(string layerId)
        {
            // A null, empty or whitespace id can never match, so it returns null at once; this is
            // also how an empty selectedTrackAreaLayerId reads as no selection.
            if (string.IsNullOrWhiteSpace(layerId))
            {
                return null;
            }
            return trackAreaLayers.Find(layer => layer != null && layer.layerId == layerId);
        }

        /// <summary>Selects the first enabled audio layer, or none.</summary>
        private void SelectFirstEnabledTrackAreaLayer()
        {
            TrackAreaLayerData first = trackAreaLayers.Find(layer => layer != null && layer.enabled);
            // With no enabled layer the selection becomes the empty string, which
            // FindTrackAreaLayer then turns into null.
            selectedTrackAreaLayerId = first != null ? first.layerId : string.Empty;
        }

        /// <summary>The audio layer the Track Area shows: the selected one if it is enabled, else the first enabled one.</summary>
        private TrackAreaLayerData GetVisibleTrackAreaLayer()
        {
            TrackAreaLayerData selected = FindTrackAreaLayer(selectedTrackAreaLayerId);
            if (selected != null && selected.enabled)
            {
                return selected;
            }

            // Side effect: the stored selection is replaced here, so callers that only asked which
            // layer is visible can find selectedTrackAreaLayerId changed.
            SelectFirstEnabledTrackAreaLayer();
            // Looks the layer up again by the id just stored; the result is null when no layer is
            // enabled.
            return FindTrackAreaLayer(selectedTrackAreaLayerId);
        }

        /// <summary>The visible audio layer for a new clip or instrument (a new layer when none is enabled); null when it is locked.</summary>
        private TrackAreaLayerData GetEditableTrackAreaLayerOrCreate()
        {
            TrackAreaLayerData layer = GetVisibleTrackAreaLayer();
            if (layer == null)
            {
                // Reached only when no enabled layer exists; the new layer is returned without the
                // lock check below.
                return AddTrackAreaLayer(true);
            }

            if (layer.locked)
            {
                // A locked layer yields a log line and null, so every caller has to treat null as
                // "do nothing".
                AppendLog("[Audio Layers] Layer is locked: " + layer.name);
                return null;
            }
            return layer;
        }

        private TrackAreaAudioTrackData EnsureAudioTrack(TrackAreaLayerData layer)
        {
            // Creates the first audio track on demand, so the method never returns without a
            // track. The id comes from the shared counter nextTrackAreaAudioTrackId,
            // post-incremented so the next track gets a fresh id. The name is built before Add, so
            // it reads "Audio Track 1".
            if (layer.audioTracks.Count == 0)
            {
                layer.audioTracks.Add(new TrackAreaAudioTrackData
                {
                    trackId = nextTrackAreaAudioTrackId++,
                    name = "Audio Track " + (layer.audioTracks.Count + 1)
                });
            }
            // Returns the first track even when the layer already has several.
            return layer.audioTracks[0];
        }

        private void AddClipToAudioTrack(TrackAreaLayerData layer, int audioTrackId, int clipId)
        {
            TrackAreaAudioTrackData audioTrack = layer.audioTracks.Find(track => track != null && track.trackId == audioTrackId);
            // An unknown track id is ignored silently, and the Contains check keeps one clip id
            // from being listed twice on the same track.
            if (audioTrack != null && !audioTrack.clipIds.Contains(clipId))
            {
                audioTrack.clipIds.Add(clipId);
            }
        }

        private int GetAudioTrackRowIndex(TrackAreaLayerData layer, int audioTrackId)
        {
            int index = layer.audioTracks.FindIndex(track => track != null && track.trackId == audioTrackId);
            // FindIndex gives -1 for an unknown id; Max clamps that to row 0, so a clip with a
            // missing track draws on the first row instead of failing.
            return Mathf.Max(0, index);
        }

        private static bool TrackAreaLayerHasAudio(TrackAreaLayerData layer)
        {
            // Only Audio clips with a non-blank file path count; piano-roll and pattern clips
            // never make a layer "have audio".
            return layer.clips.Exists(clip => clip != null && clip.kind == TrackAreaClipKind.Audio && !string.IsNullOrWhiteSpace(clip.audioFilePath));
        }

        private static string ClipSummary(TrackAreaLayerData layer)
        {
            // For example, three clips give "3 clip(s)"; a layer with none reads "Empty".
            return layer.clips.Count == 0 ? "Empty" : layer.clips.Count + " clip(s)";
        }

        private static Color ClipColorForKind(Color layerColor, TrackAreaClipKind kind)
        {
            switch (kind)
            {
                case TrackAreaClipKind.Audio:
                    // Audio clips use the layer colour darkened to 70%: a layer colour of (1, 0.5,
                    // 0) becomes (0.7, 0.35, 0). Alpha is forced to 1.
                    return new Color(layerColor.r * 0.7f, layerColor.g * 0.7f, layerColor.b * 0.7f, 1f);
                case TrackAreaClipKind.ChannelRackPattern:
                    // Pattern clips average each channel with (1, 0.55, 0.15): a white layer (1,
                    // 1, 1) gives (1, 0.775, 0.575).
                    return new Color((layerColor.r + 1f) * 0.5f, (layerColor.g + 0.55f) * 0.5f, (layerColor.b + 0.15f) * 0.5f, 1f);
                default:
                    // Piano-roll layer clips keep the layer colour, with only the alpha reset to
                    // 1.
                    return new Color(layerColor.r, layerColor.g, layerColor.b, 1f);
            }
        }

        /// <summary>A flat preview for audio that cannot be read as a WAV.</summary>
        private static void BuildFallbackWaveformPreview(TrackAreaClipData clip)
        {
            // Both channels get TrackAreaWaveformBars bars at a constant 0.2, so the clip draws as
            // a flat low band. These arrays are not serialized, so a preview has to be rebuilt
            // after loading.
            clip.leftWaveformPeaks = new float[TrackAreaWaveformBars];
            clip.rightWaveformPeaks = new float[TrackAreaWaveformBars];
            for (int i = 0; i < TrackAreaWaveformBars; i++)
            {
                clip.leftWaveformPeaks[i] = 0.2f;
                clip.rightWaveformPeaks[i] = 0.2f;
            }
        }

        private static bool StereoEditAffectsLeft(TrackAreaLayerData layer)
        {
            // In Linked mode this and StereoEditAffectsRight are both true; a null layer affects
            // neither side.
            return layer != null && (layer.stereoEditMode == TrackAreaStereoEditMode.Left || layer.stereoEditMode == TrackAreaStereoEditMode.Linked);
        }

        private static bool StereoEditAffectsRight(TrackAreaLayerData layer)
        {
            return layer != null && (layer.stereoEditMode == TrackAreaStereoEditMode.Right || layer.stereoEditMode == TrackAreaStereoEditMode.Linked);
        }

        private static string StereoEditModeStatusText(TrackAreaStereoEditMode mode)
        {
            switch (mode)
            {
                case TrackAreaStereoEditMode.Left:
                    return "Editing Left";
                case TrackAreaStereoEditMode.Right:
                    return "Editing Right";
                // Linked shows as L+R.
                default:
                    return "Editing L+R";
            }
        }

        private static string StereoEditModeToProjectString(TrackAreaStereoEditMode mode)
        {
            switch (mode)
            {
                case TrackAreaStereoEditMode.Left:
                    return "L";
                case TrackAreaStereoEditMode.Right:
                    return "R";
                default:
                    // ParseStereoEditMode reads back the strings written here: "L" and "R", while
                    // "L+R" falls through to Linked.
                    return "L+R";
            }
        }

        private static TrackAreaStereoEditMode ParseStereoEditMode(string value)
        {
            // Null or blank becomes empty and ends in Linked. Matching is case-insensitive after
            // trimming, so " left " gives Left. Any other text, including "L+R" and "Both", gives
            // Linked.
            string mode = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (mode.Equals("L", StringComparison.OrdinalIgnoreCase) || mode.Equals("Left", StringComparison.OrdinalIgnoreCase))
            {
                return TrackAreaStereoEditMode.Left;
            }
            if (mode.Equals("R", StringComparison.OrdinalIgnoreCase) || mode.Equals("Right", StringComparison.OrdinalIgnoreCase))
            {
                return TrackAreaStereoEditMode.Right;
            }
            return TrackAreaStereoEditMode.Linked;
        }

        private static bool IsSupportedInstrumentPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Path.GetExtension keeps the dot, and lowercasing lets ".WAV" match. A path with no
            // extension yields an empty string and is rejected.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".wav" || extension == ".sf2" || extension == ".sfz" || extension == ".pat";
        }

        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Null comes back as the empty string, so a caller that wraps the result in quotes
                // writes "" rather than failing.
                return string.Empty;
            }

            // The extra 8 characters of capacity leave room for a few escapes before the builder
            // has to grow.
            StringBuilder builder = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ') builder.Append("\\u").Append(((int)c).ToString("x4"));
                        else builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>Format of a RIFF/WAVE file from its fmt and data chunks; a non-WAV gets the dummy 44100 Hz stereo of ReadAudioFileInfo.</summary>
        private static WavFileInfo ReadWavInfo(string path)
        {
            // These values are returned as they stand when the header is not RIFF/WAVE or when
            // there is no fmt chunk. Frame count and duration stay zero unless both fmt and data
            // are found.
            WavFileInfo info = new WavFileInfo { sampleRate = 44100, channels = 2, sampleFrames = 0, durationSeconds = 0.0 };
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (ReadAscii(reader, 4) != "RIFF")
                    {
                        return info;
                    }

                    // Skips the RIFF size field; the chunk walk below goes by the stream's real
                    // length instead.
                    reader.ReadUInt32();
                    if (ReadAscii(reader, 4) != "WAVE")
                    {
                        return info;
                    }

                    int blockAlign = 0;
                    long dataSize = 0;
                    // Continues while a full 8-byte chunk header fits. Each header is a
                    // 4-character id and a 32-bit size, which BinaryReader reads little-endian as
                    // RIFF stores it.
                    while (stream.Position + 8 <= stream.Length)
                    {
                        string id = ReadAscii(reader, 4);
                        uint size = reader.ReadUInt32();
                        // Marks where the chunk body starts, so the seek below lands correctly
                        // however many fmt fields were read.
                        long next = stream.Position;
                        if (id == "fmt ")
                        {
                            // Skips the format tag, then reads channels and sample rate, skips the
                            // byte rate, and reads block align, the bytes per frame across all
                            // channels.
                            reader.ReadUInt16();
                            info.channels = reader.ReadUInt16();
                            info.sampleRate = (int)reader.ReadUInt32();
                            reader.ReadUInt32();
                            blockAlign = reader.ReadUInt16();
                        }
                        else if (id == "data")
                        {
                            // Only the size is kept; the sample bytes themselves are never read.
                            dataSize = size;
                        }
                        // RIFF pads odd-sized chunks to an even length, so a chunk of size 11
                        // advances 12 bytes past its header.
                        stream.Position = next + size + (size % 2u);
                    }

                    if (blockAlign > 0 && info.sampleRate > 0)
                    {
                        // Frames are data bytes divided by block align: 176400 bytes at block
                        // align 4 (16-bit stereo) are 44100 frames, and at 44100 Hz that is 1.0
                        // second. Without an fmt chunk, blockAlign stays 0 and both values stay
                        // zero.
                        info.sampleFrames = dataSize / blockAlign;
                        info.durationSeconds = info.sampleFrames / (double)info.sampleRate;
                    }
                }
            }
            catch (Exception)
            {
                // Reached for a missing file, a locked file or a truncated header. Only the length
                // is cleared, so channels and sample rate already read from fmt are kept.
                info.sampleFrames = 0;
                info.durationSeconds = 0.0;
            }
            return info;
        }

        private static string ReadAscii(byte[] data, ref int index, int length)
        {
            string result = Encoding.ASCII.GetString(data, index, length);
            // Advances the caller's cursor, so successive reads walk through the buffer.
            index += length;
            return result;
        }

        private static string ReadAscii(BinaryReader reader, int count)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(count));
        }

        private static int ReadInt16BE(byte[] data, ref int index)
        {
            // Big-endian, as MIDI stores its header fields: bytes 0x01 0xE0 give 480.
            int value = (data[index] << 8) | data[index + 1];
            index += 2;
            return value;
        }

        private static int ReadInt32BE(byte[] data, ref int index)
        {
            // Bytes 00 00 00 06 give 6. A first byte of 0x80 or more lands in the sign bit and
            // gives a negative int.
            int value = (data[index] << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | data[index + 3];
            index += 4;
            return value;
        }

        private static int ReadVarLen(byte[] data, ref int index)
        {
            int value = 0;
            byte b;
            do
            {
                b = data[index++];
                // Each byte adds its low 7 bits, and a set high bit means another byte follows:
                // 0x81 0x00 gives 128, while a single 0x40 gives 64.
                value = (value << 7) | (b & 0x7F);
            }
            while ((b & 0x80) != 0);
            return value;
        }

        private static void WriteAscii(Stream stream, string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteUInt16BE(Stream stream, ushort value)
        {
            stream.WriteByte((byte)((value >> 8) & 0xFF));
            stream.WriteByte((byte)(value & 0xFF));
        }

        private static void WriteUInt32BE(Stream stream, uint value)
        {
            stream.WriteByte((byte)((value >> 24) & 0xFF));
            stream.WriteByte((byte)((value >> 16) & 0xFF));
            stream.WriteByte((byte)((value >> 8) & 0xFF));
            stream.WriteByte((byte)(value & 0xFF));
        }

        private static void WriteUInt16LE(Stream stream, ushort value)
        {
            stream.WriteByte((byte)(value & 0xFF));
            stream.WriteByte((byte)((value >> 8) & 0xFF));
        }

        private static void WriteUInt32LE(Stream stream, uint value)
        {
            stream.WriteByte((byte)(value & 0xFF));
            stream.WriteByte((byte)((value >> 8) & 0xFF));
            stream.WriteByte((byte)((value >> 16) & 0xFF));
            stream.WriteByte((byte)((value >> 24) & 0xFF));
        }

        private static void WriteVarLen(Stream stream, int value)
        {
            // Packs the 7-bit groups in reverse order into one int, the least significant group
            // lowest, with each higher group shifted in below it and flagged with 0x80. For 128,
            // buffer starts at 0x00 and becomes 0x81 after one pass. Zero stays as a single 0x00.
            int buffer = value & 0x7F;
            while ((value >>= 7) > 0)
            {
                buffer <<= 8;
                buffer |= (value & 0x7F) | 0x80;
            }

            while (true)
            {
                // Writes from the low byte, which now holds the most significant group, and stops
                // after the byte without 0x80; for 128 that writes 0x81 0x00, the same bytes
                // ReadVarLen reads back.
                stream.WriteByte((byte)(buffer & 0xFF));
                if ((buffer & 0x80) == 0)
                {
                    break;
                }
                buffer >>= 8;
            }
        }

        private static void WriteEndOfTrack(Stream stream)
        {
            // A zero delta time followed by the meta event FF 2F 00, which a standard MIDI file
            // needs as the last event of every track.
            WriteVarLen(stream, 0);
            stream.WriteByte(0xFF);
            stream.WriteByte(0x2F);
            stream.WriteByte(0x00);
        }

        private static void WriteTrackChunk(Stream output, MemoryStream track)
        {
            WriteAscii(output, "MTrk");
            // The big-endian length is taken from the whole buffer before the body is written, so
            // the track must be complete before this call. WriteTo copies all of the
            // MemoryStream's contents whatever its Position.
            WriteUInt32BE(output, (uint)track.Length);
            track.WriteTo(output);
        }
    }
}
