/*
 * Draws the track area's clips and their stereo waveform previews, builds the mixer panel of
 * channel strips, and runs the Audio Layers window, along with the handlers that edit Channel Rack
 * channels and add new track-area clips. Every panel is rebuilt from scratch by clearing its root
 * and creating fresh layers, text, buttons and sliders, so handlers change data first and then
 * redraw. Edits that change what is heard (enable, mute, solo, instrument loads) push mixer state
 * to the native engine before `RefreshAll`. Cosmetic edits such as renaming or selecting only
 * redraw the rack and the mixer. State shared across the methods includes
 * `selectedTrackAreaClipId`, `selectedChannelRackChannelId`, `nextTrackAreaClipId` and the layers
 * window's scroll value and root references.
 */
using System.Collections.Generic;
using System.IO;
using DAWCito.Audio;
using DAWCito.PianoRoll;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Builds one clip block inside `trackAreaClipRoot`, with its waveform, name, resize
        /// handle, lock badge and pointer handlers. `ghostVisual` draws a faded, non-interactive
        /// copy. Locked layers are drawn but cannot be dragged or resized.
        /// </summary>
        private void DrawTrackAreaClip(TrackAreaLayerData layer, TrackAreaClipData clip, int layerIndex, bool ghostVisual)
        {
            float pixelsPerBeat = PixelsPerBeat;
            // The position is relative to the scrolled view. For example, startBeat 8,
            // viewStartBeat 4 and 20 pixels per beat give x = 80.
            float x = (clip.startBeat - viewStartBeat) * pixelsPerBeat;
            // The width is floored at 16 pixels, so very short clips stay visible and clickable. A
            // 0.5-beat clip at 20 px/beat would be 10 px, which this raises to 16.
            float width = Mathf.Max(
                16f,
                clip.durationBeats * pixelsPerBeat
            );

            // This culls clips wholly left of the view, or starting beyond 1388 pixels, so no UI
            // objects are created for them.
            if (x + width < 0f || x > 1388f)
                return;

            // Each layer occupies one row below a 30-pixel header, and clips sit 5 pixels into
            // their row.
            float y = 30f + (layerIndex * TrackAreaRowHeight) + 5f;
            bool selected = clip.clipId == selectedTrackAreaClipId;
            // Muted clips ignore the layer and kind colour and are drawn grey. The ghost alpha
            // below still applies on top of that grey.
            Color color =
                clip.muted
                    ? new Color(0.34f, 0.36f, 0.37f, 1f)
                    : ClipColorForKind(layer.color, clip.kind);

            if (ghostVisual)
                color = new Color(color.r, color.g, color.b, 0.34f);
            // The selection colour is applied last, so it replaces the ghost transparency and the
            // muted grey as well.
            if (selected)
                color = new Color(1f, 0.6f, 0.18f, 1f);

            RectTransform clipRect = CreateLayer(
                trackAreaClipRoot,
                "Clip_" + clip.clipId,
                new Vector2(x, -y),
                new Vector2(width, 100f),
                color
            );

            // Only clips that will get event handlers accept raycasts. This lets pointer events on
            // ghost or locked clips pass through to whatever lies underneath.
            clipRect.GetComponent<Image>().raycastTarget =
                !ghostVisual && !layer.locked;

            // The waveform is dimmed when the clip cannot be edited, which also greys out both
            // stereo halves.
            DrawStereoWaveform(
                layer,
                clipRect,
                clip,
                width,
                100f,
                ghostVisual || layer.locked
            );

            // The name is cut to roughly one character per 7 pixels, but never fewer than 8. A
            // 140-pixel clip allows 20 characters, while a 40-pixel clip still allows 8.
            CreateText(
                clipRect,
                "Name",
                Shorten(clip.name, Mathf.Max(8, Mathf.FloorToInt(width / 7f))),
                9,
                FontStyle.Bold,
                new Vector2(6f, -2f),
                new Vector2(width - 12f, 18f),
                Color.white
            ).alignment = TextAnchor.MiddleLeft;

            if (!ghostVisual && !layer.locked)
            {
                // The handle is a 6-pixel strip at the clip's right edge. Resizing is handled
                // through the clip's drag handlers, not by separate triggers on this child.
                CreateLayer(
                    clipRect,
                    "ResizeHandle",
                    new Vector2(width - 6f, 0f),
                    new Vector2(
                        6f,
                        100f
                    ),
                    new Color(1f, 0.9f, 0.54f, 0.92f)
                );
            }

            if (layer.locked)
            {
                CreateText(
                    clipRect,
                    "Locked",
                    "LOCKED",
                    8,
                    FontStyle.Bold,
                    new Vector2(
                        Mathf.Max(8f, width - 54f),
                        -17f
                    ),
                    new Vector2(48f, 12f),
                    new Color(1f, 0.82f, 0.46f, 1f)
                ).alignment = TextAnchor.MiddleRight;
            }

            // Ghost and locked clips stop here, so they never get an `EventTrigger`.
            if (ghostVisual || layer.locked)
                return;

            EventTrigger trigger =
                clipRect.gameObject.AddComponent<EventTrigger>();

            // The lambdas capture this layer, clip and rect, so each handler knows which block was
            // pressed. `Drag` and `EndDrag` take no clip argument and depend on state set up by
            // these handlers.
            AddTrigger(
                trigger,
                EventTriggerType.PointerDown,
                data => OnTrackAreaClipPointerDown(
                    layer,
                    clip,
                    clipRect,
                    data
                )
            );

            AddTrigger(
                trigger,
                EventTriggerType.BeginDrag,
                data => OnTrackAreaClipBeginDrag(
                    layer,
                    clip,
                    clipRect,
                    data
                )
            );

            AddTrigger(
                trigger,
                EventTriggerType.Drag,
                OnTrackAreaClipDrag
            );

            AddTrigger(
                trigger,
                EventTriggerType.EndDrag,
                _ => OnTrackAreaClipEndDrag()
            );
        }

        /// <summary>
        /// Draws an audio clip's left and right channel peaks as two rows of vertical bars, with
        /// centre lines and darkening overlays on channels that a stereo edit would not affect.
        /// Peaks are built on demand the first time a clip lacks them.
        /// </summary>
        private void DrawStereoWaveform(
            TrackAreaLayerData layer,
            RectTransform parent,
            TrackAreaClipData clip,
            float width,
            float height,
            bool dimmed
        )
        {
            // Piano-roll and Channel Rack pattern clips have no audio, so they get no waveform.
            if (clip.kind != TrackAreaClipKind.Audio)
                return;

            if (
                clip.leftWaveformPeaks == null ||
                clip.rightWaveformPeaks == null
            )
            {
                // Peaks are built lazily and stored on the clip, so later redraws reuse them. If
                // building fails, the null and empty checks below skip drawing.
                BuildWaveformPreview(clip);
            }

            float[] left = clip.leftWaveformPeaks;
            float[] right = clip.rightWaveformPeaks;

            if (
                left == null ||
                right == null ||
                left.Length == 0 ||
                right.Length == 0
            )
                return;

            // A channel is shown as active only when the clip is not dimmed and the layer's
            // current stereo edit mode targets that side.
            bool leftActive =
                !dimmed && StereoEditAffectsLeft(layer);

            bool rightActive =
                !dimmed && StereoEditAffectsRight(layer);

            Color leftAxis =
                new Color(1f, 1f, 1f, leftActive ? 0.42f : 0.14f);

            Color rightAxis =
                new Color(1f, 1f, 1f, rightActive ? 0.42f : 0.14f);

            Color leftWave =
                new Color(0.90f, 0.97f, 1f, leftActive ? 0.82f : 0.22f);

            Color rightWave =
                new Color(0.90f, 0.97f, 1f, rightActive ? 0.82f : 0.22f);

            Color overlay =
                new Color(0f, 0f, 0f, 0.22f);
            // The left channel is centred at 38% of the height and the right at 75%. The split
            // line at 56% divides the two halves.
            float leftCenter = height * 0.38f;
            float rightCenter = height * 0.75f;

            CreateLayer(
                parent,
                "LeftCenter",
                new Vector2(4f, -leftCenter),
                new Vector2(Mathf.Max(2f, width - 8f), 1f),
                leftAxis
            );

            CreateLayer(
                parent,
                "RightCenter",
                new Vector2(4f, -rightCenter),
                new Vector2(Mathf.Max(2f, width - 8f), 1f),
                rightAxis
            );

            CreateLayer(
                parent,
                "StereoSplit",
                new Vector2(4f, -height * 0.56f),
                new Vector2(Mathf.Max(2f, width - 8f), 1f),
                new Color(0f, 0f, 0f, 0.28f)
            );

            // Inactive halves get a translucent black cover. The left cover spans from the top
            // down to the split, and the right one from the split to the bottom.
            if (!leftActive)
            {
                CreateLayer(
                    parent,
                    "LeftInactiveOverlay",
                    new Vector2(0f, 0f),
                    new Vector2(width, height * 0.56f),
                    overlay
                );
            }

            if (!rightActive)
            {
                CreateLayer(
                    parent,
                    "RightInactiveOverlay",
                    new Vector2(0f, -height * 0.56f),
                    new Vector2(width, height * 0.44f),
                    overlay
                );
            }

            // The L and R labels are shown only when the clip is wider than 86 pixels, so they do
            // not crowd narrow blocks.
            if (width > 86f)
            {
                var leftLabel =
                    CreateText(
                        parent,
                        "LeftLabel",
                        "L",
                        7,
                        FontStyle.Bold,
                        new Vector2(6f, -10f),
                        new Vector2(10f, 10f),
                        new Color(
                            0.72f,
                            0.92f,
                            1f,
                            leftActive ? 1f : 0.36f
                        )
                    );

                leftLabel.alignment = TextAnchor.MiddleLeft;

                var rightLabel =
                    CreateText(
                        parent,
                        "RightLabel",
                        "R",
                        7,
                        FontStyle.Bold,
                        new Vector2(6f, -21f),
                        new Vector2(10f, 10f),
                        new Color(
                            0.72f,
                            0.92f,
                            1f,
                            rightActive ? 1f : 0.36f
                        )
                    );

                rightLabel.alignment = TextAnchor.MiddleLeft;
            }

            // Aims for about one bar per 5 pixels, with at least 8 bars and no more bars than the
            // shorter peak array has entries. A 200-pixel clip with 1000 peaks per side gets 40
            // bars.
            int pointCount =
                Mathf.Clamp(
                    Mathf.FloorToInt(width / 5f),
                    8,
                    Mathf.Min(left.Length, right.Length)
                );

            // Bars are spread over the width minus a 20-pixel margin, with at least 12 pixels of
            // span. For 200 pixels and 40 bars, xStep is 4.5 and barWidth is about 2.5.
            float xStep =
                Mathf.Max(12f, width - 20f) / pointCount;

            float barWidth =
                Mathf.Max(1f, xStep * 0.55f);

            for (int i = 0; i < pointCount; i++)
            {
                // Bars sample the peak arrays evenly. With 1000 peaks and 40 bars, bar i reads
                // index 25·i, and the clamp keeps the index inside the left array.
                int sampleIndex =
                    Mathf.Clamp(
                        Mathf.FloorToInt(
                            (float)(i * left.Length) / pointCount
                        ),
                        0,
                        left.Length - 1
                    );

                // Bars start 16 pixels in, which leaves room for the L/R labels.
                float x = 16f + (i * xStep);

                // Peak values scale to at most a quarter of the clip height, and each bar is at
                // least 1 pixel tall. A peak of 0.8 at height 100 gives a 20-pixel bar.
                float leftHeight =
                    Mathf.Max(
                        1f,
                        left[sampleIndex] * height * 0.25f
                    );

                // The index is clamped again against the right array, because the two arrays may
                // differ in length.
                float rightHeight =
                    Mathf.Max(
                        1f,
                        right[Mathf.Clamp(sampleIndex, 0, right.Length - 1)]
                        * height * 0.25f
                    );

                // The y offset places the bar's top half its height above the channel centre, so
                // each bar is drawn centred on that line.
                CreateLayer(
                    parent,
                    "WaveL_" + i,
                    new Vector2(
                        x,
                        -(leftCenter - leftHeight * 0.5f)
                    ),
                    new Vector2(barWidth, leftHeight),
                    leftWave
                );

                CreateLayer(
                    parent,
                    "WaveR_" + i,
                    new Vector2(
                        x,
                        -(rightCenter - rightHeight * 0.5f)
                    ),
                    new Vector2(barWidth, rightHeight),
                    rightWave
                );
            }
        }

        /// <summary>
        /// Rebuilds the whole mixer panel. It draws the title, the Play Song and Stop buttons, and
        /// one strip per channel view returned by `BuildMixerChannelViews`.
        /// </summary>
        private void DrawMixer()
        {
            if (mixerRoot == null)
                return;

            // Old strips are destroyed first. Because every mute, solo or slider change triggers a
            // redraw, skipping this would stack duplicate strips.
            ClearChildren(mixerRoot);

            CreateText(
                mixerRoot,
                "Title",
                "MIXER",
                14,
                FontStyle.Bold,
                new Vector2(12f, -8f),
                new Vector2(90f, 24f),
                new Color(0.94f, 0.98f, 1f, 1f)
            ).alignment = TextAnchor.MiddleLeft;

            CreateButton(
                mixerRoot,
                "PlaySong",
                "Play Song",
                new Vector2(108f, -8f),
                new Vector2(86f, 24f),
                PlaySong,
                "Play all DAW blocks through mixer."
            );

            CreateButton(
                mixerRoot,
                "Stop",
                "Stop",
                new Vector2(202f, -8f),
                new Vector2(58f, 24f),
                Stop,
                "Stop song."
            );

            List<MixerChannelViewData> channels =
                BuildMixerChannelViews();

            float x = 12f;
            float y = -42f;

            // Strips are placed 132 pixels apart and wrap once x passes 1900. That gives 15 strips
            // per row, at x = 12 through 1860, before dropping 104 pixels to the next row.
            for (int i = 0; i < channels.Count; i++)
            {
                DrawMixerStrip(channels[i], x, y);

                x += 132f;

                if (x > 1900f)
                {
                    x = 12f;
                    y -= 104f;
                }
            }
        }

        /// <summary>
        /// Builds one channel strip at the given offset, with a colour bar, name, mute and solo
        /// buttons, type label, volume and pan sliders, and a level meter.
        /// </summary>
        private void DrawMixerStrip(
            MixerChannelViewData channel,
            float x,
            float y
        )
        {
            RectTransform strip = CreateLayer(
                mixerRoot,
                "Mixer_" + channel.key,
                new Vector2(x, y),
                new Vector2(122f, 94f),
                new Color(0.058f, 0.070f, 0.078f, 1f)
            );

            CreateLayer(
                strip,
                "Color",
                new Vector2(6f, -6f),
                new Vector2(110f, 5f),
                channel.color
            );

            CreateText(
                strip,
                "Name",
                Shorten(channel.name, 15),
                9,
                FontStyle.Bold,
                new Vector2(6f, -14f),
                new Vector2(110f, 16f),
                Color.white
            ).alignment = TextAnchor.MiddleLeft;

            // Button labels gain an asterisk when mute or solo is on. The lambda captures this
            // channel view, so the toggle acts on the channel the strip was built for.
            CreateButton(
                strip,
                "Mute",
                channel.mute ? "M*" : "M",
                new Vector2(6f, -34f),
                new Vector2(26f, 20f),
                () => ToggleMixerMute(channel),
                "Mute mixer channel."
            );

            CreateButton(
                strip,
                "Solo",
                channel.solo ? "S*" : "S",
                new Vector2(36f, -34f),
                new Vector2(26f, 20f),
                () => ToggleMixerSolo(channel),
                "Solo mixer channel."
            );

            CreateText(
                strip,
                "Type",
                channel.type,
                8,
                FontStyle.Normal,
                new Vector2(68f, -34f),
                new Vector2(48f, 20f),
                new Color(0.72f, 0.84f, 0.88f, 1f)
            );

            // `SetValueWithoutNotify` puts the slider at the stored volume without calling
            // `SetMixerVolume` while the strip is being built.
            CreateSlider(
                strip,
                "Volume",
                new Vector2(6f, -60f),
                new Vector2(72f, 14f),
                value => SetMixerVolume(channel, value)
            ).SetValueWithoutNotify(Mathf.Clamp01(channel.volume));

            // The slider runs from 0 to 1 while pan runs from -1 to 1. A Lerp maps the slider
            // value out and InverseLerp maps the stored pan back in. Pan 0.5 shows as 0.75, and
            // slider 0 sends -1.
            CreateSlider(
                strip,
                "Pan",
                new Vector2(6f, -78f),
                new Vector2(72f, 12f),
                value => SetMixerPan(
                    channel,
                    Mathf.Lerp(-1f, 1f, value)
                )
            ).SetValueWithoutNotify(
                Mathf.InverseLerp(-1f, 1f, channel.pan)
            );

            // The meter is a static height computed from volume and mute, not a live level. Full
            // volume unmuted gives Lerp(8, 48, 0.75) = 38 pixels, and muted gives 14 pixels.
            float meterHeight =
                Mathf.Lerp(
                    8f,
                    48f,
                    Mathf.Clamp01(channel.volume) *
                    (channel.mute ? 0.15f : 0.75f)
                );

            CreateLayer(
                strip,
                "Meter",
                new Vector2(92f, -86f),
                new Vector2(14f, meterHeight),
                channel.mute
                    ? new Color(0.28f, 0.32f, 0.34f, 1f)
                    : new Color(0.28f, 0.95f, 0.58f, 1f)
            );
        }

        /// <summary>
        /// Selection affects only what the rack and the mixer highlight, so both are redrawn
        /// without pushing anything to the native engine.
        /// </summary>
        private void SelectChannelRackChannel(int channelId)
        {
            selectedChannelRackChannelId = channelId;
            DrawChannelRack();
            DrawMixer();
        }

        /// <summary>
        /// Unknown channel ids are ignored. The enable flag changes what plays, so mixer state goes
        /// to the native engine before the full refresh.
        /// </summary>
        private void ToggleChannelRackEnabled(
            int channelId,
            bool value
        )
        {
            ChannelRackChannelData channel =
                FindChannelRackChannel(channelId);

            if (channel == null)
                return;

            channel.enabled = value;

            ApplyMixerChannelsToNative();
            RefreshAll();
        }

        private void RenameChannelRackChannel(
            int channelId,
            string value
        )
        {
            ChannelRackChannelData channel =
                FindChannelRackChannel(channelId);

            if (channel == null)
                return;

            // Blank or whitespace-only names fall back to "Channel {id}", and other names are
            // trimmed. Renaming is display-only, so only the rack and the mixer redraw.
            channel.name =
                string.IsNullOrWhiteSpace(value)
                    ? $"Channel {channel.channelId}"
                    : value.Trim();

            DrawChannelRack();
            DrawMixer();
        }

        private void ToggleChannelRackMute(int channelId)
        {
            ChannelRackChannelData channel =
                FindChannelRackChannel(channelId);

            if (channel == null)
                return;

            // Mute and solo are flipped in place and then sent to the native mixer. This is the
            // same apply-then-refresh order used by the enable toggle.
            channel.mute = !channel.mute;

            ApplyMixerChannelsToNative();
            RefreshAll();
        }

        private void ToggleChannelRackSolo(int channelId)
        {
            ChannelRackChannelData channel =
                FindChannelRackChannel(channelId);

            if (channel == null)
                return;

            channel.solo = !channel.solo;

            ApplyMixerChannelsToNative();
            RefreshAll();
        }

        private void ToggleChannelRackStep(
            int channelId,
            int stepIndex
        )
        {
            ChannelRackChannelData channel =
                FindChannelRackChannel(channelId);

            // Out-of-range step indices are ignored, including negative ones. Only the rack
            // redraws, because a step toggle changes pattern data, not mixer state.
            if (
                channel == null ||
                stepIndex < 0 ||
                stepIndex >= channel.steps.Count
            )
                return;

            channel.steps[stepIndex].active =
                !channel.steps[stepIndex].active;

            DrawChannelRack();
        }

        /// <summary>
        /// The file dialog opens before the channel is looked up. A cancelled dialog, or a channel
        /// that disappears meanwhile, leaves the channel unchanged.
        /// </summary>
        private void OpenInstrumentForChannelRack(int channelId)
        {
            string path =
                OpenInstrumentPathDialog(
                    "Load Channel Rack Instrument"
                );

            if (string.IsNullOrWhiteSpace(path))
                return;

            ChannelRackChannelData channel =
                FindChannelRackChannel(channelId);

            if (channel == null)
                return;

            // The path and name are stored even if the native load fails. `instrumentLoaded`
            // records the outcome, and the log says "loaded" or just "assigned" to match.
            channel.instrumentPath = path;
            channel.instrumentName =
                Path.GetFileName(path);

            channel.instrumentLoaded =
                LoadInstrumentToNativeTrack(
                    ChannelRackTrackId(channel),
                    path,
                    channel.rootNote
                );

            AppendLog(
                (channel.instrumentLoaded
                    ? "[Channel Rack] Instrument loaded: "
                    : "[Channel Rack] Instrument assigned: "
                ) + channel.instrumentName
            );

            RefreshAll();
        }

        /// <summary>
        /// Loads the VST3 currently chosen in the browser as this channel's instrument. It clears
        /// the channel's native track first, then records the path, name and success flag on the
        /// channel.
        /// </summary>
        private void LoadSelectedVstToChannelRack(
            int channelId
        )
        {
            ChannelRackChannelData channel =
                FindChannelRackChannel(channelId);

            if (channel == null)
                return;

            // With no VST3 chosen, the method opens the browser for the user to pick one, and the
            // load is not attempted.
            if (string.IsNullOrWhiteSpace(selectedVst3Path))
            {
                OpenVst3Browser();
                AppendLog(
                    "[Channel Rack] Select a VST3 first."
                );
                return;
            }

            if (
                audioManager == null ||
                !audioManager.IsInitialized
            )
            {
                // The engine is started on demand. `audioManager` can still be null afterwards,
                // which is why the following calls check it again.
                InitEngine();
            }

            int trackId =
                ChannelRackTrackId(channel);

            // Any previous instrument on this track is removed before the plugin loads, so the two
            // are not stacked.
            if (audioManager != null)
                audioManager.ClearTrackInstrument(trackId);

            bool ok =
                (audioManager != null) &&
                audioManager.LoadVST3(
                    ChannelRackPluginId(channel),
                    selectedVst3Path,
                    trackId
                );

            // As with file instruments, the path and name are recorded even when `ok` is false.
            // The log then shows the native bridge's last error.
            channel.instrumentPath =
                selectedVst3Path;

            channel.instrumentName =
                selectedVst3Name;

            channel.instrumentLoaded =
                ok;

            ApplyMixerChannelsToNative();

            AppendLog(
                ok
                    ? "[Channel Rack] VST3 loaded: " +
                      selectedVst3Name
                    : "[Channel Rack] VST3 load failed: " +
                      NativeBridge.GetLastError()
            );

            RefreshAll();
        }

        /// <summary>
        /// Appends a clip that refers to the piano roll's selected MIDI layer. The clip goes on the
        /// editable track-area layer, which is created if needed, starts at the playhead and
        /// becomes the selected clip.
        /// </summary>
        private void AddTrackAreaClipFromSelectedPianoLayer(
            bool redraw
        )
        {
            TrackAreaLayerData layer =
                GetEditableTrackAreaLayerOrCreate();

            if (layer == null)
                return;

            TrackAreaAudioTrackData trackInfo =
                EnsureAudioTrack(layer);

            MidiLayerData selectedLayer =
                midiLayerManager.GetSelectedLayer();

            // Each clip takes the next id from the counter, so ids stay unique. The duration is
            // the song length but at least 4 beats, and playback reads the source layer from its
            // start.
            TrackAreaClipData clip =
                new TrackAreaClipData
                {
                    clipId =
                        nextTrackAreaClipId++,

                    name =
                        string.IsNullOrWhiteSpace(
                            selectedLayer.layerName
                        )
                            ? "Piano Clip"
                            : selectedLayer.layerName,

                    kind =
                        TrackAreaClipKind.PianoRollLayer,

                    audioTrackId =
                        trackInfo.trackId,

                    startBeat =
                        Mathf.Max(0f, playheadBeat),

                    durationBeats =
                        Mathf.Max(4f, SongLengthBeats()),

                    sourceStartBeat = 0f,

                    sourceLayerId =
                        selectedLayer.layerId
                };

            layer.clips.Add(clip);

            // The clip is added both to the layer's clip list and to the audio track's clip ids.
            // The two lists must stay in step for the track to own the clip.
            AddClipToAudioTrack(
                layer,
                trackInfo.trackId,
                clip.clipId
            );

            selectedTrackAreaClipId =
                clip.clipId;

            // Passing `redraw` as false lets callers add clips in bulk and refresh once at the
            // end.
            if (redraw)
            {
                AppendLog(
                    "[Track Area] Clip added from Piano Roll layer: " +
                    selectedLayer.layerName
                );
                RefreshAll();
            }
        }

        /// <summary>
        /// Adds a 4-beat pattern clip for the selected Channel Rack channel, falling back to the
        /// first channel if none is selected. It logs and stops when the rack is empty.
        /// </summary>
        private void AddTrackAreaClipFromSelectedChannelRack(
            bool redraw
        )
        {
            TrackAreaLayerData layer =
                GetEditableTrackAreaLayerOrCreate();

            if (layer == null)
                return;

            TrackAreaAudioTrackData trackInfo =
                EnsureAudioTrack(layer);

            ChannelRackChannelData channel =
                FindChannelRackChannel(
                    selectedChannelRackChannelId
                );

            // A stale or missing selection id falls back to the first channel rather than failing.
            if (
                channel == null &&
                channelRackChannels.Count > 0
            )
            {
                channel =
                    channelRackChannels[0];
            }

            if (channel == null)
            {
                AppendLog(
                    "[Track Area] No Channel Rack channel available."
                );
                return;
            }

            // The clip stores only `sourceChannelId`, so the pattern is read from the channel and
            // not copied into the clip.
            TrackAreaClipData clip =
                new TrackAreaClipData
                {
                    clipId =
                        nextTrackAreaClipId++,

                    name =
                        channel.name + " Pattern",

                    kind =
                        TrackAreaClipKind.ChannelRackPattern,

                    audioTrackId =
                        trackInfo.trackId,

                    startBeat =
                        Mathf.Max(0f, playheadBeat),

                    durationBeats = 4f,
                    sourceChannelId = channel.channelId
                };

            layer.clips.Add(clip);

            AddClipToAudioTrack(
                layer,
                trackInfo.trackId,
                clip.clipId
            );

            selectedTrackAreaClipId =
                clip.clipId;

            if (redraw)
            {
                AppendLog(
                    "[Track Area] Channel Rack clip added: " +
                    channel.name
                );

                RefreshAll();
                // The layers window is redrawn as well, so its rows pick up the new clip. It
                // returns at once if the window is closed.
                DrawTrackAreaLayersWindow();
            }
        }

        /// <summary>
        /// If the window already exists, it is moved back to its start position, brought to the
        /// front and redrawn, so no second window is created.
        /// </summary>
        private void OpenTrackAreaLayersWindow()
        {
            if (trackAreaLayersWindowRoot != null)
            {
                trackAreaLayersWindowRoot.anchoredPosition =
                    TrackAreaLayersWindowStartPosition();
                // Making it the last sibling draws it above the other content children and lets it
                // receive clicks first.
                trackAreaLayersWindowRoot.SetAsLastSibling();
                DrawTrackAreaLayersWindow();
                return;
            }

            trackAreaLayersWindowRoot = CreateLayer(
                contentRoot,
                "LayersTrackAreaWindow",
                TrackAreaLayersWindowStartPosition(),
                new Vector2(
                    TrackAreaLayersWindowWidth,
                    TrackAreaLayersWindowHeight
                ),
                new Color(0.06f, 0.074f, 0.084f, 0.98f)
            );

            DrawTrackAreaLayersWindow();
            AppendLog("[Track Area] Layers window opened.");
        }

        private static Vector2 TrackAreaLayersWindowStartPosition()
        {
            return new Vector2(116f, -1756f);
        }

        /// <summary>
        /// All three references are cleared after destroying the window. Redraw checks the root for
        /// null, and stale child references would point at destroyed objects.
        /// </summary>
        private void CloseTrackAreaLayersWindow()
        {
            if (trackAreaLayersWindowRoot == null)
                return;

            Destroy(trackAreaLayersWindowRoot.gameObject);
            trackAreaLayersWindowRoot = null;
            trackAreaLayersListRoot = null;
            trackAreaLayersScrollbar = null;
        }

        /// <summary>
        /// Rebuilds the whole window: a draggable title bar, a toolbar row of buttons, a masked,
        /// scrollable list of layer rows and a vertical scrollbar. The scroll value is kept between
        /// rebuilds so the list stays in place.
        /// </summary>
        private void DrawTrackAreaLayersWindow()
        {
            if (trackAreaLayersWindowRoot == null)
                return;

            ClearChildren(trackAreaLayersWindowRoot);

            RectTransform titleBar = CreateLayer(
                trackAreaLayersWindowRoot,
                "TitleBar",
                Vector2.zero,
                new Vector2(TrackAreaLayersWindowWidth, 34f),
                new Color(0.105f, 0.13f, 0.145f, 1f)
            );

            // The title bar must accept raycasts for the drag triggers below to receive events.
            titleBar.GetComponent<Image>().raycastTarget = true;

            EventTrigger trigger =
                titleBar.gameObject.AddComponent<EventTrigger>();

            AddTrigger(
                trigger,
                EventTriggerType.BeginDrag,
                BeginTrackAreaLayersWindowDrag
            );

            AddTrigger(
                trigger,
                EventTriggerType.Drag,
                DragTrackAreaLayersWindow
            );

            CreateText(
                titleBar,
                "Title",
                "Audio Layers",
                15,
                FontStyle.Bold,
                new Vector2(12f, -5f),
                new Vector2(210f, 24f),
                new Color(0.94f, 0.98f, 1f, 1f)
            ).alignment = TextAnchor.MiddleLeft;

            CreateButton(
                titleBar,
                "Close",
                "X",
                new Vector2(718f, -4f),
                new Vector2(30f, 26f),
                CloseTrackAreaLayersWindow,
                "Close Audio Layers."
            );

            CreateButton(
                trackAreaLayersWindowRoot,
                "AddLayer",
                "Add Audio Layer",
                new Vector2(14f, -48f),
                new Vector2(128f, 28f),
                () => AddTrackAreaLayer(true),
                "Add audio layer."
            );

            CreateButton(
                trackAreaLayersWindowRoot,
                "LoadAudio",
                "Load Audio",
                new Vector2(150f, -48f),
                new Vector2(96f, 28f),
                ImportAudioToSelectedTrackAreaLayer,
                "Load WAV or MP3 into selected audio layer."
            );

            CreateButton(
                trackAreaLayersWindowRoot,
                "AddClip",
                "+ Clip",
                new Vector2(254f, -48f),
                new Vector2(72f, 28f),
                () => AddTrackAreaClipFromSelectedPianoLayer(true),
                "Add Piano Roll clip."
            );

            CreateButton(
                trackAreaLayersWindowRoot,
                "AddRackClip",
                "+ Rack",
                new Vector2(334f, -48f),
                new Vector2(72f, 28f),
                () => AddTrackAreaClipFromSelectedChannelRack(true),
                "Add selected Channel Rack pattern."
            );

            CreateButton(
                trackAreaLayersWindowRoot,
                "LoadVST3",
                "Load VST3",
                new Vector2(414f, -48f),
                new Vector2(94f, 28f),
                LoadSelectedVstToTrackAreaLayer,
                "Load selected VST3 to selected audio layer."
            );

            // The content is at least as tall as the viewport, so an empty or short list never
            // needs scrolling.
            float listContentHeight =
                Mathf.Max(
                    TrackAreaLayersListHeight,
                    trackAreaLayers.Count * TrackAreaLayersListRowHeight
                );

            float maxScroll =
                Mathf.Max(0f, listContentHeight - TrackAreaLayersListHeight);

            // With nothing to scroll, the value is set to 1, which is the top for a BottomToTop
            // scrollbar. Otherwise the stored value is kept within 0 to 1.
            trackAreaLayersScrollValue =
                maxScroll <= 0f
                    ? 1f
                    : Mathf.Clamp01(trackAreaLayersScrollValue);

            // Value 1 maps to offset 0 (the top) and value 0 to the full `maxScroll`. With a
            // 300-pixel viewport and 500 pixels of content, a value of 0.5 shifts the list up by
            // 100 pixels.
            float scrollOffset =
                (1f - trackAreaLayersScrollValue) * maxScroll;

            RectTransform viewport = CreateLayer(
                trackAreaLayersWindowRoot,
                "LayerListViewport",
                new Vector2(14f, -86f),
                new Vector2(712f, TrackAreaLayersListHeight),
                new Color(0.043f, 0.054f, 0.061f, 1f)
            );

            // `RectMask2D` clips rows outside the viewport, so scrolled-off rows are hidden.
            viewport.gameObject.AddComponent<RectMask2D>();

            trackAreaLayersListRoot = CreateLayer(
                viewport,
                "LayerList",
                new Vector2(0f, scrollOffset),
                new Vector2(712f, listContentHeight),
                new Color(0f, 0f, 0f, 0f)
            );

            if (trackAreaLayers.Count == 0)
            {
                CreateText(
                    trackAreaLayersListRoot,
                    "Empty",
                    "No layers",
                    11,
                    FontStyle.Bold,
                    new Vector2(12f, -14f),
                    new Vector2(180f, 24f),
                    new Color(0.74f, 0.84f, 0.88f, 1f)
                ).alignment = TextAnchor.MiddleLeft;
            }

            // Rows start 4 pixels down and step by the row height, matching the height used for
            // `listContentHeight`.
            float rowY = -4f;

            foreach (TrackAreaLayerData layer in trackAreaLayers)
            {
                DrawTrackAreaLayerWindowRow(
                    trackAreaLayersListRoot,
                    layer,
                    rowY,
                    712f
                );

                rowY -= TrackAreaLayersListRowHeight;
            }

            // A new scrollbar is created on each rebuild. It is set without notify and then given
            // its listener, so setting the value does not start a scroll callback.
            trackAreaLayersScrollbar = CreateScrollbar(
                trackAreaLayersWindowRoot,
                "LayerListScroll",
                new Vector2(734f, -86f),
                new Vector2(12f, TrackAreaLayersListHeight),
                true
            );
            trackAreaLayersScrollbar.direction = Scrollbar.Direction.BottomToTop;

            // The handle size is the visible fraction of the list, so 300 of 500 pixels gives 0.6.
            // The bar is disabled when everything fits.
            trackAreaLayersScrollbar.size =
                maxScroll <= 0f
                    ? 1f
                    : Mathf.Clamp01(TrackAreaLayersListHeight / listContentHeight);

            trackAreaLayersScrollbar.interactable = maxScroll > 0f;
            trackAreaLayersScrollbar.SetValueWithoutNotify(trackAreaLayersScrollValue);
            trackAreaLayersScrollbar.onValueChanged.AddListener(SetTrackAreaLayersScroll);
        }
    }
}
