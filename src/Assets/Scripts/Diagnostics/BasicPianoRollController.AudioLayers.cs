/*
 * Manages the audio layers of the track area, its mixer strips and the clips on its lanes.
 * Handlers are looked up by layer id and return quietly when no layer matches. They change fields
 * on the matching layer in trackAreaLayers and then redraw. Changes that affect sound go through
 * ApplyMixerChannelsToNative before RefreshAll and DrawTrackAreaLayersWindow. The handlers share
 * selectedTrackAreaLayerId, selectedTrackAreaClipId, the layer, track and clip id counters, and
 * the drag fields. Those drag fields are filled by OnTrackAreaClipBeginDrag, read by
 * OnTrackAreaClipDrag and cleared by OnTrackAreaClipEndDrag. BuildMixerChannelViews flattens rack
 * channels, piano-roll layers and audio layers into one strip list, ending with master.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        /// Builds one 30-pixel row of the layers window, with controls laid out at fixed x offsets
        /// from 8 to 654. Every callback captures only the layer id string, not the layer object.
        /// Each click therefore looks the layer up again, and a row left over from a deleted layer
        /// does nothing.
        /// </summary>
        private void DrawTrackAreaLayerWindowRow(Transform parent, TrackAreaLayerData layer, float y, float rowWidth)
        {
            var selected = layer.layerId == selectedTrackAreaLayerId;
            var row = CreateLayer(parent, "Layer_" + layer.layerNumber, new Vector2(0, y), new Vector2(rowWidth, 30), selected ? new Color(0.12f, 0.15f, 0.16f, 1f) : new Color(0.075f, 0.09f, 0.1f, 1f));
            // The row image must accept raycasts, or the PointerClick trigger added below never
            // receives clicks on empty parts of the row.
            row.GetComponent<Image>().raycastTarget = true;
            var rowEvents = row.gameObject.AddComponent<EventTrigger>();
            string layerId = layer.layerId;
            AddTrigger(rowEvents, EventTriggerType.PointerClick, _ => SelectTrackAreaLayer(layerId));
            CreateLayer(row, "Color", new Vector2(8, -7), new Vector2(16, 16), layer.color);
            CreateToggle(row, "Enabled", layer.enabled, new Vector2(32, -4), value => ToggleTrackAreaLayerEnabled(layerId, value));
            CreateText(row, "EnabledLabel", "Enabled", 9, FontStyle.Normal, new Vector2(52, -4), new Vector2(50, 20), Color.white).alignment = TextAnchor.MiddleLeft;
            CreateButton(row, "Select", "Select", new Vector2(106, -4), new Vector2(52, 22), () => SelectTrackAreaLayer(layerId), "Select audio layer.");
            CreateButton(row, "Lock", layer.locked ? "Locked" : "Lock", new Vector2(164, -4), new Vector2(54, 22), () => ToggleTrackAreaLayerLock(layerId), "Lock audio layer editing.");
            CreateButton(row, "Mute", layer.mute ? "Mute*" : "Mute", new Vector2(224, -4), new Vector2(50, 22), () => ToggleTrackAreaLayerMute(layerId), "Mute audio layer.");
            CreateButton(row, "Solo", layer.solo ? "Solo*" : "Solo", new Vector2(280, -4), new Vector2(48, 22), () => ToggleTrackAreaLayerSolo(layerId), "Solo audio layer.");
            CreateButton(row, "Duplicate", "Duplicate", new Vector2(334, -4), new Vector2(76, 22), () => DuplicateTrackAreaLayer(layerId), "Duplicate audio layer.");
            CreateButton(row, "Delete", "Delete", new Vector2(416, -4), new Vector2(56, 22), () => DeleteTrackAreaLayer(layerId), "Delete audio layer.");
            // Rename only selects the layer. The row drawn for the selected layer shows an
            // editable name field instead of a bold label.
            CreateButton(row, "Rename", "Rename", new Vector2(478, -4), new Vector2(62, 22), () => SelectTrackAreaLayer(layerId), "Rename selected audio layer.");
            if (selected)
            {
                CreateInputField(row, "Name", layer.name, new Vector2(546, -4), new Vector2(102, 22), value => RenameTrackAreaLayer(layerId, value));
            }
            else
            {
                CreateText(row, "Name", Shorten(layer.name, 14), 9, FontStyle.Bold, new Vector2(546, -4), new Vector2(102, 22), Color.white).alignment = TextAnchor.MiddleLeft;
            }
            // Falls back to a clip summary when no instrument is named. The result is cut to 10
            // characters below, so the earlier 20-character cut only matters for what ClipSummary
            // already returns.
            var source = string.IsNullOrWhiteSpace(layer.instrumentName) ? ClipSummary(layer) : Shorten(layer.instrumentName, 20);
            // The source label is dimmed to 45% alpha for disabled layers. Its width grows with
            // the row but never drops below 48 pixels.
            CreateText(row, "Source", Shorten(source, 10), 9, FontStyle.Normal, new Vector2(654, -4), new Vector2(Mathf.Max(48f, rowWidth - 662f), 20), new Color(0.83f, 0.92f, 0.94f, layer.enabled ? 1f : 0.45f)).alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// Scroll 1 gives offset 0 and scroll 0 gives the full overflow. For example, a 600-pixel
        /// list shown in a 200-pixel area overflows by 400, so scroll 0.25 moves the list by 300.
        /// Input outside 0..1 is clamped, and a list shorter than the area never moves.
        /// </summary>
        private void SetTrackAreaLayersScroll(float value)
        {
            trackAreaLayersScrollValue = Mathf.Clamp01(value);
            if (trackAreaLayersListRoot != null)
            {
                trackAreaLayersListRoot.anchoredPosition = new Vector2(0f, (1f - trackAreaLayersScrollValue) * Mathf.Max(0f, trackAreaLayersListRoot.sizeDelta.y - TrackAreaLayersListHeight));
            }
        }

        /// <summary>
        /// Records where the drag began: the pointer in contentRoot local space and the window's
        /// anchored position. DragTrackAreaLayersWindow adds later pointer movement to these
        /// values.
        /// </summary>
        private void BeginTrackAreaLayersWindowDrag(BaseEventData data)
        {
            if (trackAreaLayersWindowRoot == null)
            {
                return;
            }
            var pointer = data as PointerEventData;
            // The null camera matches a screen-space overlay canvas. With another canvas mode the
            // conversion would need that canvas's camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(contentRoot, pointer.position, null, out trackAreaLayersWindowDragStartPointer);
            trackAreaLayersWindowDragStartPosition = trackAreaLayersWindowRoot.anchoredPosition;
        }

        private void DragTrackAreaLayersWindow(BaseEventData data)
        {
            if (trackAreaLayersWindowRoot == null)
            {
                return;
            }
            var pointer = data as PointerEventData;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(contentRoot, pointer.position, null, out Vector2 local))
            {
                // Moves the window by the pointer's offset from the drag start, not by the
                // per-event delta, so small rounding errors do not add up over a long drag.
                trackAreaLayersWindowRoot.anchoredPosition = trackAreaLayersWindowDragStartPosition + (local - trackAreaLayersWindowDragStartPointer);
            }
        }

        /// <summary>
        /// Redraws the track area, the layers window and the mixer, but does not push anything to
        /// the native engine, since selection does not change sound.
        /// </summary>
        private void SelectTrackAreaLayer(string layerId)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            selectedTrackAreaLayerId = layer.layerId;
            // A disabled layer cannot stay selected. SelectFirstEnabledTrackAreaLayer replaces the
            // choice just made, so clicking a disabled row may select a different layer.
            if (!layer.enabled)
            {
                SelectFirstEnabledTrackAreaLayer();
            }
            DrawTrackArea();
            DrawTrackAreaLayersWindow();
            DrawMixer();
        }

        /// <summary>
        /// Keeps the selection on an enabled layer. Disabling the selected layer moves the
        /// selection elsewhere. Enabling a layer takes the selection only when the current
        /// selection is missing or disabled.
        /// </summary>
        private void ToggleTrackAreaLayerEnabled(string layerId, bool value)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            layer.enabled = value;
            if (!value && layer.layerId == selectedTrackAreaLayerId)
            {
                SelectFirstEnabledTrackAreaLayer();
            }
            else if (value)
            {
                var selected = FindTrackAreaLayer(selectedTrackAreaLayerId);
                if (selected == null || !selected.enabled)
                {
                    selectedTrackAreaLayerId = layer.layerId;
                }
            }
            // Enabled state reaches the engine because mixer strips treat a disabled layer as
            // muted (see BuildMixerChannelViews).
            ApplyMixerChannelsToNative();
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        /// <summary>
        /// Ghost display only changes drawing, so this logs and redraws without touching the native
        /// mixer.
        /// </summary>
        private void ToggleTrackAreaLayerGhost(string layerId, bool value)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            layer.ghostEnabled = value;
            AppendLog("[Track Area] Ghost " + (value ? "enabled: " : "disabled: ") + layer.name);
            DrawTrackArea();
            DrawTrackAreaLayersWindow();
        }

        /// <summary>
        /// Lock only gates editing: OnTrackAreaClipPointerDown and OnTrackAreaClipBeginDrag refuse
        /// clips on a locked layer. Playback is unchanged, so nothing is sent to the engine.
        /// </summary>
        private void ToggleTrackAreaLayerLock(string layerId)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            layer.locked = !layer.locked;
            AppendLog("[Audio Layers] " + (layer.locked ? "Locked: " : "Unlocked: ") + layer.name);
            DrawTrackArea();
            DrawTrackAreaLayersWindow();
        }

        /// <summary>
        /// Mute and solo change audible output, so the native mixer is updated before the views are
        /// refreshed.
        /// </summary>
        private void ToggleTrackAreaLayerMute(string layerId)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            layer.mute = !layer.mute;
            ApplyMixerChannelsToNative();
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        private void ToggleTrackAreaLayerSolo(string layerId)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            layer.solo = !layer.solo;
            ApplyMixerChannelsToNative();
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        /// <summary>
        /// Deep-copies a layer under a fresh GUID, written as 32 hex digits without hyphens, and a
        /// new number from nextTrackAreaLayerNumber. The copy always starts enabled and unlocked.
        /// It keeps the source's instrument path and name, but instrumentLoaded is false because no
        /// plugin is loaded for the copy here.
        /// </summary>
        private void DuplicateTrackAreaLayer(string layerId)
        {
            var source = FindTrackAreaLayer(layerId);
            if (source == null)
            {
                return;
            }
            int layerNumber = nextTrackAreaLayerNumber++;
            var copy = new TrackAreaLayerData
            {
                layerId = Guid.NewGuid().ToString("N"),
                layerNumber = layerNumber,
                name = "Audio Layer " + layerNumber.ToString(CultureInfo.InvariantCulture) + " Copy",
                enabled = true,
                ghostEnabled = source.ghostEnabled,
                locked = false,
                stereoEditMode = source.stereoEditMode,
                mute = source.mute,
                solo = source.solo,
                color = source.color,
                volume = source.volume,
                pan = source.pan,
                instrumentPath = source.instrumentPath,
                instrumentName = source.instrumentName,
                rootNote = source.rootNote,
                instrumentLoaded = false
            };
            // Maps each source audio track id to its new id, so copied clips can be moved onto the
            // matching copied track. For example, a clip on source track 5 whose copy became track
            // 12 is stored with audioTrackId 12.
            Dictionary<int, int> trackMap = new Dictionary<int, int>();
            foreach (var track in source.audioTracks)
            {
                if (track == null)
                {
                    continue;
                }
                var copyTrack = new TrackAreaAudioTrackData
                {
                    trackId = nextTrackAreaAudioTrackId++,
                    name = track.name,
                    muted = track.muted,
                    solo = track.solo,
                    volume = track.volume,
                    pan = track.pan
                };
                trackMap[track.trackId] = copyTrack.trackId;
                copy.audioTracks.Add(copyTrack);
            }
            // A layer with no usable tracks still gets one track from EnsureAudioTrack, so the
            // copy always has somewhere to place clips.
            if (copy.audioTracks.Count == 0)
            {
                EnsureAudioTrack(copy);
            }
            foreach (var clip in source.clips)
            {
                if (clip == null)
                {
                    continue;
                }
                // A clip whose track id was not copied, because it was null or unknown, is placed
                // on the track EnsureAudioTrack returns for the copy.
                int mappedTrackId = trackMap.TryGetValue(clip.audioTrackId, out int mapped) ? mapped : EnsureAudioTrack(copy).trackId;
                var clipCopy = new TrackAreaClipData
                {
                    clipId = nextTrackAreaClipId++,
                    name = clip.name,
                    kind = clip.kind,
                    audioTrackId = mappedTrackId,
                    startBeat = clip.startBeat,
                    durationBeats = clip.durationBeats,
                    sourceStartBeat = clip.sourceStartBeat,
                    sourceOffsetSeconds = clip.sourceOffsetSeconds,
                    sourceLayerId = clip.sourceLayerId,
                    sourceChannelId = clip.sourceChannelId,
                    audioFilePath = clip.audioFilePath,
                    audioRelativePath = clip.audioRelativePath,
                    audioLengthSamples = clip.audioLengthSamples,
                    audioSourceSampleRate = clip.audioSourceSampleRate,
                    audioChannels = clip.audioChannels,
                    muted = clip.muted
                };
                // The waveform preview is rebuilt for the new clip object rather than shared with
                // the source.
                BuildWaveformPreview(clipCopy);
                copy.clips.Add(clipCopy);
                AddClipToAudioTrack(copy, mappedTrackId, clipCopy.clipId);
            }
            trackAreaLayers.Add(copy);
            selectedTrackAreaLayerId = copy.layerId;
            // Scroll value 0 means the largest offset in SetTrackAreaLayersScroll's formula.
            trackAreaLayersScrollValue = 0f;
            AppendLog("[Audio Layers] Duplicated: " + copy.name);
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        private void DeleteTrackAreaLayer(string layerId)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            // ConfirmDeleteSelectedAudioLayer returns true, so deletion proceeds without a prompt.
            if (!ConfirmDeleteSelectedAudioLayer())
            {
                return;
            }
            trackAreaLayers.Remove(layer);
            // The window never ends up empty. Removing the last layer resets numbering to 1 and
            // adds a fresh layer.
            if (trackAreaLayers.Count == 0)
            {
                nextTrackAreaLayerNumber = 1;
                AddTrackAreaLayer(false);
            }
            SelectFirstEnabledTrackAreaLayer();
            // If SelectFirstEnabledTrackAreaLayer leaves no id, for example when every remaining
            // layer is disabled, the first layer in the list is selected.
            if (string.IsNullOrWhiteSpace(selectedTrackAreaLayerId) && trackAreaLayers.Count > 0)
            {
                selectedTrackAreaLayerId = trackAreaLayers[0].layerId;
            }
            // The removed layer object is still held locally, so its name can be logged after
            // removal.
            AppendLog("[Audio Layers] Deleted: " + layer.name);
            ApplyMixerChannelsToNative();
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        private static bool ConfirmDeleteSelectedAudioLayer()
        {
            return true;
        }

        private void RenameTrackAreaLayer(string layerId, string value)
        {
            var layer = FindTrackAreaLayer(layerId);
            if (layer == null)
            {
                return;
            }
            // A blank or whitespace name falls back to "Track " plus the layer number. Other names
            // are stored trimmed.
            layer.name = string.IsNullOrWhiteSpace(value) ? "Track " + layer.layerNumber : value.Trim();
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        /// <summary>
        /// Adds an audio file as a clip on the first track of an editable layer, creating the layer
        /// if needed. The track is ensured before the file dialog opens, so it exists even if the
        /// import is canceled.
        /// </summary>
        private void ImportAudioToSelectedTrackAreaLayer()
        {
            var layer = GetEditableTrackAreaLayerOrCreate();
            if (layer == null)
            {
                return;
            }
            var audioTrack = EnsureAudioTrack(layer);
            var path = OpenAudioPathDialog("Import Audio");
            if (string.IsNullOrWhiteSpace(path))
            {
                AppendLog("Import Audio canceled.");
                return;
            }
            if (!File.Exists(path))
            {
                AppendLog("[Track Area] Import Audio failed: file not found.");
                return;
            }
            var info = ReadAudioFileInfo(path);
            // Converts file length from seconds to beats as seconds × bpm / 60. For example, 3 s
            // at 120 bpm gives 6 beats, and any result is raised to at least 0.25. If the length
            // is unknown (0 or less), the clip defaults to 4 beats.
            float duration = info.durationSeconds > 0 ? Mathf.Max(0.25f, (float)(info.durationSeconds * bpm / 60.0)) : 4f;
            var clip = new TrackAreaClipData
            {
                clipId = nextTrackAreaClipId++,
                name = Path.GetFileNameWithoutExtension(path),
                kind = TrackAreaClipKind.Audio,
                audioTrackId = audioTrack.trackId,
                startBeat = Mathf.Max(0f, playheadBeat),
                durationBeats = duration,
                sourceStartBeat = 0f,
                sourceOffsetSeconds = 0f,
                audioFilePath = path,
                audioRelativePath = string.Empty,
                audioLengthSamples = info.sampleFrames,
                audioSourceSampleRate = info.sampleRate,
                audioChannels = info.channels
            };
            BuildWaveformPreview(clip);
            layer.clips.Add(clip);
            AddClipToAudioTrack(layer, audioTrack.trackId, clip.clipId);
            selectedTrackAreaLayerId = layer.layerId;
            selectedTrackAreaClipId = clip.clipId;
            AppendLog("[Audio Layers] Audio loaded to " + layer.name + " / " + audioTrack.name + ": " + Path.GetFileName(path));
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        /// <summary>
        /// Loads the VST3 chosen in the browser as this layer's instrument. With nothing chosen, it
        /// opens the browser and stops.
        /// </summary>
        private void LoadSelectedVstToTrackAreaLayer()
        {
            var layer = GetEditableTrackAreaLayerOrCreate();
            if (layer == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(selectedVst3Path))
            {
                OpenVst3Browser();
                AppendLog("[Track Area] Select a VST3 first.");
                return;
            }
            // Starts the engine on demand when it is missing or not initialized. Later calls still
            // check audioManager for null.
            if (audioManager == null || !audioManager.IsInitialized)
            {
                InitEngine();
            }
            // The layer's previous instrument is cleared before loading, so a failed load leaves
            // the track with no instrument rather than the old one.
            if (audioManager != null) audioManager.ClearTrackInstrument(TrackAreaTrackId(layer));
            bool loaded = audioManager != null && audioManager.LoadVST3(TrackAreaPluginId(layer), selectedVst3Path, TrackAreaTrackId(layer));
            // Path and name are stored even when loading fails. instrumentLoaded records the
            // outcome, and the log shows the native error.
            layer.instrumentPath = selectedVst3Path;
            layer.instrumentName = selectedVst3Name;
            layer.instrumentLoaded = loaded;
            ApplyMixerChannelsToNative();
            AppendLog(loaded ? "[Track Area] VST3 loaded: " + selectedVst3Name : "[Track Area] VST3 load failed: " + NativeBridge.GetLastError());
            RefreshAll();
            DrawTrackAreaLayersWindow();
        }

        /// <summary>
        /// Any mouse button selects the layer and clip. A right click also toggles the clip's mute.
        /// Clips on locked layers are neither selected nor changed.
        /// </summary>
        private void OnTrackAreaClipPointerDown(TrackAreaLayerData layer, TrackAreaClipData clip, RectTransform rect, BaseEventData data)
        {
            if (layer.locked)
            {
                AppendLog("[Audio Layers] Clip edit blocked; layer is locked: " + layer.name);
                return;
            }
            selectedTrackAreaLayerId = layer.layerId;
            selectedTrackAreaClipId = clip.clipId;
            if ((data as PointerEventData).button == PointerEventData.InputButton.Right)
            {
                clip.muted = !clip.muted;
                AppendLog("[Track Area] Clip " + (clip.muted ? "muted: " : "unmuted: ") + clip.name);
            }
            DrawTrackArea();
            DrawMixer();
        }

        private void OnTrackAreaClipBeginDrag(TrackAreaLayerData layer, TrackAreaClipData clip, RectTransform rect, BaseEventData data)
        {
            if (layer.locked)
            {
                AppendLog("[Audio Layers] Drag blocked; layer is locked: " + layer.name);
                return;
            }
            dragTrackAreaLayer = layer;
            dragTrackAreaClip = clip;
            dragTrackAreaRect = rect;
            selectedTrackAreaLayerId = layer.layerId;
            selectedTrackAreaClipId = clip.clipId;
            trackAreaDragStartBeat = clip.startBeat;
            trackAreaDragStartDuration = clip.durationBeats;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, (data as PointerEventData).position, null, out trackAreaDragStartLocal);
            // The drag becomes a resize when it starts within the rightmost 10 pixels of the clip
            // rectangle. Otherwise the clip is moved.
            trackAreaDragResize = trackAreaDragStartLocal.x > rect.sizeDelta.x - 10f;
        }

        /// <summary>
        /// Dragging updates only the clip's timing and redraws the track area. The engine and other
        /// views are refreshed once, in OnTrackAreaClipEndDrag.
        /// </summary>
        private void OnTrackAreaClipDrag(BaseEventData data)
        {
            if (dragTrackAreaClip == null || dragTrackAreaLayer == null || trackAreaClipRoot == null)
            {
                return;
            }
            if (dragTrackAreaLayer.locked)
            {
                return;
            }
            var pointerData = data as PointerEventData;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(trackAreaClipRoot, pointerData.position, null, out Vector2 local))
            {
                return;
            }
            if (trackAreaDragResize)
            {
                // Resize puts the clip's end at the snapped beat under the pointer. For example,
                // with viewStartBeat 8, PixelsPerBeat 40 and pointer x 200, the end is near beat
                // 13, so a clip starting at 10 lasts about 3 beats. Duration never drops below
                // 0.25.
                float localEndBeat = Snap(viewStartBeat + local.x / PixelsPerBeat);
                dragTrackAreaClip.durationBeats = Mathf.Max(0.25f, localEndBeat - dragTrackAreaClip.startBeat);
            }
            else
            {
                // The grab offset inside the clip is subtracted so the clip keeps the same point
                // under the pointer. For example, grabbing 30 pixels in with the pointer at 230
                // puts the left edge at 200, about beat 13 with the values above. Starts are
                // clamped at beat 0.
                float newStart = Snap(viewStartBeat + (local.x - trackAreaDragStartLocal.x) / PixelsPerBeat);
                dragTrackAreaClip.startBeat = Mathf.Max(0f, newStart);
            }
            DrawTrackArea();
        }

        private void OnTrackAreaClipEndDrag()
        {
            if (dragTrackAreaClip != null)
            {
                AppendLog(trackAreaDragResize ? "[Track Area] Clip resized." : "[Track Area] Clip moved.");
            }
            // Clearing the drag fields makes any late drag event return at OnTrackAreaClipDrag's
            // first check.
            dragTrackAreaClip = null;
            dragTrackAreaLayer = null;
            dragTrackAreaRect = null;
            trackAreaDragResize = false;
            RefreshAll();
        }

        private void DrawDawBlockPlayheads()
        {
            DrawChannelRackPlayhead();
            DrawTrackAreaPlayhead();
        }

        private void DrawChannelRackPlayhead()
        {
            if (channelRackPlayheadRoot == null)
            {
                return;
            }
            // Old children are cleared first, so at most one playhead marker exists. It is also
            // removed when the playhead scrolls out of view.
            ClearChildren(channelRackPlayheadRoot);
            const float laneWidth = 1388f;
            // Beat-to-pixel mapping: playhead 12 with viewStartBeat 8 and PixelsPerBeat 40 gives x
            // 160. Positions below 0 or past the 1388-pixel lane draw nothing.
            float x = (playheadBeat - viewStartBeat) * PixelsPerBeat;
            if (x < 0f || x > laneWidth)
            {
                return;
            }
            CreateLayer(channelRackPlayheadRoot, "Playhead", new Vector2(x, 0), new Vector2(3, 298), new Color(1f, 0.55f, 0.08f, 1f));
        }

        private void DrawTrackAreaPlayhead()
        {
            if (trackAreaPlayheadRoot == null)
            {
                return;
            }
            ClearChildren(trackAreaPlayheadRoot);
            const float laneWidth = 1388f;
            // Same mapping and visible range as the channel rack playhead. The marker here is 288
            // pixels tall instead of 298.
            float x = (playheadBeat - viewStartBeat) * PixelsPerBeat;
            if (x < 0f || x > laneWidth)
            {
                return;
            }
            CreateLayer(trackAreaPlayheadRoot, "Playhead", new Vector2(x, 0), new Vector2(3, 288), new Color(1f, 0.55f, 0.08f, 1f));
        }

        /// <summary>
        /// Strips come in a fixed order: rack channels, piano-roll layers, audio layers, then
        /// master last. target keeps the model object so the mixer handlers can write back to it by
        /// type.
        /// </summary>
        private List<MixerChannelViewData> BuildMixerChannelViews()
        {
            var views = new List<MixerChannelViewData>();
            foreach (var channel in channelRackChannels)
            {
                // A strip shows as muted when its source is either muted or disabled. Toggling
                // mute from the mixer flips only the mute flag, so a disabled source still shows
                // as muted.
                views.Add(new MixerChannelViewData { key = "cr_" + channel.channelId, type = "Rack", nativeTrackId = ChannelRackTrackId(channel), name = channel.name, color = channel.color, volume = channel.volume, pan = channel.pan, mute = channel.mute || !channel.enabled, solo = channel.solo, target = channel });
            }
            foreach (var layer in midiLayerManager.Layers)
            {
                // Piano and audio layer keys use the layer number, while rack keys use the channel
                // id. The prefixes keep these number spaces from colliding.
                views.Add(new MixerChannelViewData { key = "pr_" + layer.layerNumber, type = "Piano", nativeTrackId = TrackIdForLayer(layer), name = layer.layerName, color = layer.layerColor, volume = layer.volume, pan = layer.pan, mute = layer.mute || !layer.isEnabled, solo = layer.solo, target = layer });
            }
            foreach (var layer in trackAreaLayers)
            {
                views.Add(new MixerChannelViewData { key = "ta_" + layer.layerNumber, type = "Track", nativeTrackId = TrackAreaTrackId(layer), name = layer.name, color = layer.color, volume = layer.volume, pan = layer.pan, mute = layer.mute || !layer.enabled, solo = layer.solo, target = layer });
            }
            // Master uses native track id 0 and a null target. Its volume comes from the engine's
            // master gain, or 1 when there is no engine.
            views.Add(new MixerChannelViewData { key = "master", type = "Master", nativeTrackId = 0, name = "Master", color = new Color(1f, 0.78f, 0.45f, 1f), volume = audioManager != null ? audioManager.settings.masterGain : 1f, pan = 0f, mute = false, solo = false, target = null });
            return views;
        }

        /// <summary>
        /// A master strip's null target matches no branch, so nothing is toggled, but the native
        /// push and refresh still run.
        /// </summary>
        private void ToggleMixerMute(MixerChannelViewData view)
        {
            if (view.target is ChannelRackChannelData channel) channel.mute = !channel.mute;
            else if (view.target is MidiLayerData layer) layer.mute = !layer.mute;
            else if (view.target is TrackAreaLayerData trackLayer) trackLayer.mute = !trackLayer.mute;
            ApplyMixerChannelsToNative();
            RefreshAll();
        }

        private void ToggleMixerSolo(MixerChannelViewData view)
        {
            if (view.target is ChannelRackChannelData channel) channel.solo = !channel.solo;
            else if (view.target is MidiLayerData layer) layer.solo = !layer.solo;
            else if (view.target is TrackAreaLayerData trackLayer) trackLayer.solo = !trackLayer.solo;
            ApplyMixerChannelsToNative();
            RefreshAll();
        }

        /// <summary>
        /// Volume is clamped to 0..1. A strip with no matching target, meaning master, sets the
        /// engine's master gain instead. Only the native mixer is updated here, with no full
        /// redraw.
        /// </summary>
        private void SetMixerVolume(MixerChannelViewData view, float value)
        {
            value = Mathf.Clamp01(value);
            if (view.target is ChannelRackChannelData channel) channel.volume = value;
            else if (view.target is MidiLayerData layer) layer.volume = value;
            else if (view.target is TrackAreaLayerData trackLayer) trackLayer.volume = value;
            else if (audioManager != null) audioManager.SetMasterGain(value);
            ApplyMixerChannelsToNative();
        }

        /// <summary>
        /// Pan is clamped to -1..1. Master has no pan field, so a master pan change leaves the
        /// model unchanged before the native push.
        /// </summary>
        private void SetMixerPan(MixerChannelViewData view, float value)
        {
            value = Mathf.Clamp(value, -1f, 1f);
            if (view.target is ChannelRackChannelData channel) channel.pan = value;
            else if (view.target is MidiLayerData layer) layer.pan = value;
            else if (view.target is TrackAreaLayerData trackLayer) trackLayer.pan = value;
            ApplyMixerChannelsToNative();
        }
    }
}
