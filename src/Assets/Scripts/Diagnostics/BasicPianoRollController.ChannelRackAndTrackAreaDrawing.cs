/*
 * Builds the channel rack step grid and the track area timeline out of nested UI rectangles,
 * labels, buttons, toggles and input fields. Rulers, step cells and lanes all map a beat to x with
 * (beat - viewStartBeat) * PixelsPerBeat, so changing the view start or the zoom moves everything
 * together. Headers, lanes, step cells and stereo-mode boxes get PointerDown triggers that call
 * selection or toggle methods with IDs copied into locals. DrawTrackArea clears trackAreaRoot,
 * rebuilds it and reassigns trackAreaBackRoot, trackAreaClipRoot and trackAreaPlayheadRoot, which
 * the ruler, row and playhead drawing then fill, so those calls must come after the roots are
 * created.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /* ===== Channel Rack UI ===== */

        private void DrawChannelRackRuler(float timelineWidth, float bodyHeight)
        {
            // With no step root there is nothing to parent the ruler to, so the whole ruler is
            // skipped. This method does not clear channelRackStepRoot itself.
            if (channelRackStepRoot == null)
                return;

            float pixelsPerBeat = PixelsPerBeat;
            // Number of beats that fit across the lane. With a width of 1388 and 40 pixels per
            // beat, that is 34.7 beats.
            float visibleBeats = timelineWidth / pixelsPerBeat;

            // Floor and ceiling make beats that are only partly visible at either edge still get a
            // line. With viewStartBeat 2.5 and 34.7 visible beats, startBeat is 2 and endBeat is
            // 38, and beat 2 lands at x = -20, left of the lane.
            int startBeat = Mathf.FloorToInt(viewStartBeat);
            int endBeat = Mathf.CeilToInt(viewStartBeat + visibleBeats);

            CreateLayer(
                channelRackStepRoot,
                "Ruler",
                Vector2.zero,
                new Vector2(timelineWidth, RulerHeight),
                new Color(0.08f, 0.103f, 0.113f, 1f)
            );

            for (int beat = startBeat; beat <= endBeat; beat++)
            {
                float x = (beat - viewStartBeat) * pixelsPerBeat;
                // Every fourth beat (0, 4, 8, ...) is drawn as a thicker, brighter bar line, so a
                // bar is taken to be four beats.
                bool isBar = beat % 4 == 0;

                // The line starts just under the ruler strip and runs down the rest of the body
                // height.
                CreateLayer(
                    channelRackStepRoot,
                    "Beat_" + beat,
                    new Vector2(x, -RulerHeight),
                    new Vector2(isBar ? 2f : 1f, bodyHeight - RulerHeight),
                    isBar
                        ? new Color(0.24f, 0.31f, 0.35f, 1f)
                        : new Color(0.13f, 0.17f, 0.19f, 1f)
                );

                // The beat number sits inside the ruler strip, 4 px to the right of its line.
                Text beatLabel = CreateText(
                    channelRackStepRoot,
                    "BeatLabel_" + beat,
                    beat.ToString(CultureInfo.InvariantCulture),
                    9,
                    FontStyle.Bold,
                    new Vector2(x + 4f, -5f),
                    new Vector2(44f, 18f),
                    new Color(0.82f, 0.9f, 0.94f, 1f)
                );
                // Left alignment keeps the number next to its line instead of centred in the 44 px
                // label box.
                beatLabel.alignment = TextAnchor.MiddleLeft;
            }

            // Quarter-beat grid. DrawChannelRackRow uses the same 0.25 step length, so each
            // sub-step line falls on a step-cell boundary.
            float subStepLength = 0.25f;

            {
                // Indexes count in quarter beats. With viewStartBeat 2.5 and 34.7 visible beats,
                // the range runs from 10 to ceil(148.8) = 149.
                int subStepStart = Mathf.FloorToInt(viewStartBeat / subStepLength);
                int subStepEnd = Mathf.CeilToInt((viewStartBeat + visibleBeats) / subStepLength);

                for (int subStepIndex = subStepStart; subStepIndex <= subStepEnd; subStepIndex++)
                {
                    float beat = subStepIndex * subStepLength;

                    // Indexes that are multiples of 4 fall on whole beats, which already have a
                    // beat line. The 0.001 tolerance absorbs float error so those lines are not
                    // drawn twice.
                    if (Mathf.Abs(beat - Mathf.Round(beat)) < 0.001f)
                        continue;

                    float x = (beat - viewStartBeat) * pixelsPerBeat;

                    // Unlike beat lines, sub-step lines outside the range -1 to timelineWidth are
                    // dropped.
                    if (x < -1f || x > timelineWidth)
                        continue;

                    CreateLayer(
                        channelRackStepRoot,
                        "SubStep_" + subStepIndex,
                        new Vector2(x, -RulerHeight),
                        new Vector2(1f, bodyHeight - RulerHeight),
                        new Color(0.1f, 0.13f, 0.15f, 0.55f)
                    );
                }
            }
        }

        /// <summary>
        /// Draws one channel as a header in channelRackRoot and a lane of step cells in
        /// channelRackStepRoot, both tinted by selection. The header sits at -72 - index *
        /// rowHeight and the lane at -30 - index * rowHeight, so with rowHeight 48 and index 2 they
        /// are at -168 and -126 in their own parents.
        /// </summary>
        private void DrawChannelRackRow(ChannelRackChannelData channel, int index, float rowHeight, float timelineWidth)
        {
            // The selected row is matched by channel ID and gets the lighter background on both
            // header and lane.
            bool selected = channel.channelId == selectedChannelRackChannelId;

            float y = -72f - index * rowHeight;
            float stepY = -30f - index * rowHeight;

            Color rowColor = selected
                ? new Color(0.09f, 0.13f, 0.145f, 1f)
                : new Color(0.058f, 0.074f, 0.082f, 1f);

            RectTransform header = CreateLayer(
    channelRackRoot,
    "ChannelHeader_" + channel.channelId,
    new Vector2(4f, y),
    new Vector2(84f, rowHeight - 2f),
    rowColor
);

            // The layer's Image is used without a null check, so CreateLayer's result must carry
            // an Image. Turning on raycastTarget lets the header receive pointer events.
            Image headerClickImage = header.GetComponent<Image>();
            headerClickImage.raycastTarget = true;

            EventTrigger headerTrigger = header.gameObject.AddComponent<EventTrigger>();

            // The delegates capture this copied int, so each handler keeps the ID the channel had
            // when the row was drawn.
            int capturedChannelId = channel.channelId;

            AddTrigger(
                headerTrigger,
                EventTriggerType.PointerDown,
                delegate
                {
                    SelectChannelRackChannel(capturedChannelId);
                }
            );

            CreateLayer(
                header,
                "Color",
                new Vector2(5f, -5f),
                new Vector2(10f, 10f),
                channel.color
            );

            // The toggle starts from channel.enabled and passes the new state along with the
            // channel ID.
            CreateToggle(
                header,
                "Enable",
                channel.enabled,
                new Vector2(19f, -4f),
                delegate (bool value)
                {
                    ToggleChannelRackEnabled(capturedChannelId, value);
                }
            );

            // The name field starts with the channel's current name and hands every edited value
            // to RenameChannelRackChannel.
            CreateInputField(
                header,
                "Name",
                channel.name,
                new Vector2(39f, -3f),
                new Vector2(45f, 18f),
                delegate (string value)
                {
                    RenameChannelRackChannel(capturedChannelId, value);
                }
            );

            CreateButton(
                header,
                "Load",
                "W",
                new Vector2(5f, -25f),
                new Vector2(20f, 18f),
                delegate
                {
                    OpenInstrumentForChannelRack(capturedChannelId);
                },
                "Load WAV/SF2/SFZ/PAT into this channel."
            );

            CreateButton(
                header,
                "VST",
                "V",
                new Vector2(29f, -25f),
                new Vector2(20f, 18f),
                delegate
                {
                    LoadSelectedVstToChannelRack(capturedChannelId);
                },
                "Load selected VST3 into this channel."
            );

            // Mute and Solo labels get an asterisk while the flag is set. The text is fixed at
            // draw time, so it only changes when the row is drawn again.
            CreateButton(
                header,
                "Mute",
                channel.mute ? "M*" : "M",
                new Vector2(53f, -25f),
                new Vector2(15f, 18f),
                delegate
                {
                    ToggleChannelRackMute(capturedChannelId);
                },
                "Mute this channel."
            );

            CreateButton(
                header,
                "Solo",
                channel.solo ? "S*" : "S",
                new Vector2(70f, -25f),
                new Vector2(15f, 18f),
                delegate
                {
                    ToggleChannelRackSolo(capturedChannelId);
                },
                "Solo this channel."
            );

            // The lane spans the full timeline width and uses the same row color. A click on empty
            // lane space selects the channel just as the header does.
            RectTransform lane = CreateLayer(
                channelRackStepRoot,
                "Lane_" + channel.channelId,
                new Vector2(0f, stepY),
                new Vector2(timelineWidth, rowHeight - 2f),
                rowColor
            );

            Image laneClickImage = lane.GetComponent<Image>();
            laneClickImage.raycastTarget = true;

            EventTrigger laneTrigger = lane.gameObject.AddComponent<EventTrigger>();

            AddTrigger(
                laneTrigger,
                EventTriggerType.PointerDown,
                delegate
                {
                    SelectChannelRackChannel(capturedChannelId);
                }
            );

            float pixelsPerBeat = PixelsPerBeat;
            float subStepLength = 0.25f;

            // Step i starts at beat i * 0.25. Its width leaves a 2 px gap but never drops below 6
            // px. At 40 pixels per beat with viewStartBeat 0, step 5 starts at x = 50 with width
            // max(6, 10 - 2) = 8.
            for (int stepIndex = 0; stepIndex < channel.steps.Count; stepIndex++)
            {
                Color cellColor = channel.steps[stepIndex].active
                    ? new Color(1f, 0.55f, 0.15f, 1f)
                    : new Color(0.13f, 0.16f, 0.18f, 1f);

                float cellX = (stepIndex * subStepLength - viewStartBeat) * pixelsPerBeat;
                float cellWidth = Mathf.Max(6f, subStepLength * pixelsPerBeat - 2f);

                // Cells lying entirely left of 0 or right of the lane width are not created.
                if (cellX + cellWidth < 0f || cellX > timelineWidth)
                    continue;

                // Partly visible cells are clipped to the lane. For example, cellX -5 with width 8
                // becomes x 0 with width 3.
                float visibleStepX = Mathf.Max(0f, cellX);
                float visibleStepRight = Mathf.Min(timelineWidth, cellX + cellWidth);
                float visibleStepWidth = visibleStepRight - visibleStepX;

                // Slivers 1 px wide or less after clipping are skipped.
                if (visibleStepWidth <= 1f)
                    continue;

                // Cells are children of the lane, so their x is measured from the lane. The -8
                // offset and rowHeight - 16 height leave an 8 px margin above and below each cell.
                RectTransform step = CreateLayer(
                    lane,
                    "Step_" + stepIndex,
                    new Vector2(visibleStepX, -8f),
                    new Vector2(visibleStepWidth, rowHeight - 16f),
                    cellColor
                );

                Image stepImage = step.GetComponent<Image>();
                stepImage.raycastTarget = true;

                EventTrigger stepTrigger = step.gameObject.AddComponent<EventTrigger>();

                // A for-loop variable is shared across iterations in C#. Without this copy, every
                // cell's handler would see the final stepIndex.
                int stepIndexLocal = stepIndex;

                AddTrigger(
                    stepTrigger,
                    EventTriggerType.PointerDown,
                    delegate
                    {
                        ToggleChannelRackStep(capturedChannelId, stepIndexLocal);
                    }
                );
            }

            // A null, empty or whitespace instrument name shows as "None". The label is passed
            // through Shorten with a limit of 12.
            string instrumentLabel = string.IsNullOrWhiteSpace(channel.instrumentName)
                ? "None"
                : channel.instrumentName;

            Text instrumentText = CreateText(
                header,
                "Instrument",
                Shorten(instrumentLabel, 12),
                7,
                FontStyle.Normal,
                new Vector2(5f, -39f),
                new Vector2(78f, 9f),
                new Color(0.73f, 0.84f, 0.88f, 1f)
            );
            instrumentText.alignment = TextAnchor.MiddleLeft;
        }

        /* ===== Track Area UI ===== */

        private void DrawTrackArea()
        {
            // With no root nothing is cleared or drawn, and the cached back, clip and playhead
            // roots keep their old values.
            if (trackAreaRoot == null)
                return;

            // Every call rebuilds the area from nothing. This drops all earlier children and their
            // triggers, including the old back, clip and playhead roots that are reassigned below.
            ClearChildren(trackAreaRoot);

            // The toolbar row sits at y -8, and each control's x is the previous x plus its width
            // plus 8. For example, 196 + 58 + 8 = 262 and 262 + 58 + 8 = 328, and the chain
            // continues to 1134, where DrawStereoEditModeControls places its label.
            CreateText(
                trackAreaRoot,
                "Title",
                "TRACK AREA",
                14,
                FontStyle.Bold,
                new Vector2(12, -8),
                new Vector2(170, 24),
                new Color(0.94f, 0.98f, 1f, 1f)
            ).alignment = TextAnchor.MiddleLeft;

            CreateButton(
                trackAreaRoot,
                "PlayTrackArea",
                "Play",
                new Vector2(196, -8),
                new Vector2(58, 24),
                PlayTrackAreaBlock,
                "Play only Track Area."
            );

            // The Stop button calls the general Stop method directly rather than a
            // track-area-specific one.
            CreateButton(
                trackAreaRoot,
                "StopTrackArea",
                "Stop",
                new Vector2(262, -8),
                new Vector2(58, 24),
                Stop,
                "Stop Track Area playback."
            );

            CreateButton(
                trackAreaRoot,
                "PlaySong",
                "Play Song",
                new Vector2(328, -8),
                new Vector2(86, 24),
                PlaySong,
                "Play all DAW blocks together."
            );

            CreateButton(
                trackAreaRoot,
                "PlaySelectedTrackAreaLayer",
                "Play Only Selected Layer",
                new Vector2(422, -8),
                new Vector2(166, 24),
                PlayOnlySelectedTrackAreaLayer,
                "Play only the active audio layer."
            );

            CreateButton(
                trackAreaRoot,
                "OpenAudioLayers",
                "Open Audio Layers",
                new Vector2(596, -8),
                new Vector2(140, 24),
                OpenTrackAreaLayersWindow,
                "Open Audio Layers."
            );

            CreateButton(
                trackAreaRoot,
                "LoadAudio",
                "Load Audio",
                new Vector2(744, -8),
                new Vector2(88, 24),
                ImportAudioToSelectedTrackAreaLayer,
                "Load WAV or MP3 into selected audio layer."
            );

            // The clip buttons wrap their calls in delegates because those methods take a bool
            // argument, which is passed as true here.
            CreateButton(
                trackAreaRoot,
                "AddClip",
                "+ Clip",
                new Vector2(840, -8),
                new Vector2(62, 24),
                delegate {
                    AddTrackAreaClipFromSelectedPianoLayer(true);
                },
                "Add clip from selected Piano Roll layer."
            );

            CreateButton(
                trackAreaRoot,
                "AddRackClip",
                "+ Rack",
                new Vector2(910, -8),
                new Vector2(66, 24),
                delegate {
                    AddTrackAreaClipFromSelectedChannelRack(true);
                },
                "Add clip from selected Channel Rack channel."
            );

            CreateButton(
                trackAreaRoot,
                "OpenVST3",
                "VST3",
                new Vector2(984, -8),
                new Vector2(52, 24),
                OpenVst3Browser,
                "Open VST3 browser."
            );

            CreateButton(
                trackAreaRoot,
                "LoadVST3",
                "Load VST3",
                new Vector2(1044, -8),
                new Vector2(82, 24),
                LoadSelectedVstToTrackAreaLayer,
                "Load selected VST3 into selected Track Area layer."
            );

            // This one layer drives both the stereo controls and the single row drawn below. When
            // it is null the controls are dimmed and a message replaces the row.
            TrackAreaLayerData editableLayer = GetVisibleTrackAreaLayer();
            DrawStereoEditModeControls(editableLayer);

            // The width of 1388 is written again in DrawTrackAreaRuler, in the lane width in
            // DrawTrackAreaLayerRow and in DrawTrackAreaStereoTrackBackground. All of these must
            // change together.
            float timelineWidth = 1388f;

            // The 92 px header column sits left of the timeline, and the back, clip and playhead
            // layers all start at x 92.
            CreateLayer(
                trackAreaRoot,
                "TrackHeader",
                new Vector2(0f, TrackAreaTimelineStartY),
                new Vector2(92f, 288f),
                new Color(0.055f, 0.068f, 0.076f, 1f)
            );

            // The back root holds the ruler, lanes and stereo backgrounds. Its reference is kept
            // because the ruler, row and message methods draw into it.
            trackAreaBackRoot = CreateLayer(
                trackAreaRoot,
                "TrackBack",
                new Vector2(92f, TrackAreaTimelineStartY),
                new Vector2(timelineWidth, 288f),
                new Color(0.052f, 0.066f, 0.074f, 1f)
            );

            // The clip root is transparent, uses a fixed y of -72 rather than
            // TrackAreaTimelineStartY, and is 30 px shorter than the back root.
            trackAreaClipRoot = CreateLayer(
                trackAreaRoot,
                "TrackClips",
                new Vector2(92f, -72f),
                new Vector2(timelineWidth, 258f),
                new Color(0f, 0f, 0f, 0f)
            );

            // Created last among the three, the transparent playhead root is a later sibling, so
            // Unity UI renders it above the clips and the background.
            trackAreaPlayheadRoot = CreateLayer(
                trackAreaRoot,
                "TrackPlayhead",
                new Vector2(92f, TrackAreaTimelineStartY),
                new Vector2(timelineWidth, 288f),
                new Color(0f, 0f, 0f, 0f)
            );

            // This call must follow the creation of trackAreaBackRoot, which it draws into.
            DrawTrackAreaRuler();

            // At most one layer row is drawn, always at index 0.
            if (editableLayer == null)
                DrawNoActiveAudioLayerMessage();
            else
                DrawTrackAreaLayerRow(editableLayer, 0);

            DrawTrackAreaPlayhead();
        }

        /// <summary>
        /// A layer is editable only if it exists, is enabled and is not locked. A disabled but
        /// unlocked layer still shows its mode text, only dimmed. With no layer, the mode falls
        /// back to Linked, so the L+R box shows as current but dimmed.
        /// </summary>
        private void DrawStereoEditModeControls(TrackAreaLayerData layer)
        {
            bool editable = layer != null && layer.enabled && !layer.locked;
            string status = "No editable audio layer";
            TrackAreaStereoEditMode mode = TrackAreaStereoEditMode.Linked;

            if (layer != null)
            {
                mode = layer.stereoEditMode;
                status = layer.locked
                    ? "Layer locked"
                    : StereoEditModeStatusText(mode);
            }

            Color labelColor = editable
                ? new Color(0.94f, 0.98f, 1f, 1f)
                : new Color(0.72f, 0.78f, 0.8f, 0.62f);

            Text labelText = CreateText(
                trackAreaRoot,
                "StereoEditModeLabel",
                "Stereo Edit Mode:",
                10,
                FontStyle.Bold,
                new Vector2(1134f, -8f),
                new Vector2(96f, 22f),
                labelColor
            );
            labelText.alignment = TextAnchor.MiddleLeft;

            // The three boxes continue the toolbar spacing at 4 px gaps: 1234 + 28 + 4 = 1266,
            // 1266 + 28 + 4 = 1298, and 1298 + 44 + 8 = 1350 for the status text.
            CreateStereoEditModeBox(layer, "StereoEditL", "L", TrackAreaStereoEditMode.Left, mode, new Vector2(1234f, -8f), new Vector2(28f, 22f), editable);
            CreateStereoEditModeBox(layer, "StereoEditR", "R", TrackAreaStereoEditMode.Right, mode, new Vector2(1266f, -8f), new Vector2(28f, 22f), editable);
            CreateStereoEditModeBox(layer, "StereoEditLR", "L+R", TrackAreaStereoEditMode.Linked, mode, new Vector2(1298f, -8f), new Vector2(44f, 22f), editable);

            Text statusText = CreateText(
                trackAreaRoot,
                "StereoEditStatus",
                status,
                10,
                FontStyle.Bold,
                new Vector2(1350f, -8f),
                new Vector2(124f, 22f),
                editable ? new Color(1f, 0.7f, 0.28f, 1f) : new Color(0.8f, 0.84f, 0.86f, 0.72f)
            );
            statusText.alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// Draws one mode box, highlighted orange when its target mode is the current mode. When
        /// the layer is not editable, alpha drops to about a third and raycasts are switched off,
        /// so clicks pass through.
        /// </summary>
        private void CreateStereoEditModeBox(
            TrackAreaLayerData layer,
            string name,
            string label,
            TrackAreaStereoEditMode targetMode,
            TrackAreaStereoEditMode currentMode,
            Vector2 position,
            Vector2 size,
            bool editable
        )
        {
            Color color = targetMode == currentMode
                ? new Color(1f, 0.52f, 0.12f, editable ? 1f : 0.38f)
                : new Color(0.15f, 0.18f, 0.19f, editable ? 1f : 0.35f);

            RectTransform box = CreateLayer(
                trackAreaRoot,
                name,
                position,
                size,
                color
            );

            Image image = box.GetComponent<Image>();
            image.raycastTarget = editable;

            CreateText(
                box,
                "Text",
                label,
                10,
                FontStyle.Bold,
                new Vector2(0f, -1f),
                size,
                editable ? Color.white : new Color(0.82f, 0.86f, 0.88f, 0.48f)
            ).alignment = TextAnchor.MiddleCenter;

            // A click trigger is attached only to boxes that are editable and have a layer, so
            // dimmed boxes have no handler at all.
            if (!editable || layer == null)
                return;

            // Only the layer ID is captured, so at click time the handler looks the layer up again
            // and checks its current state.
            string layerId = layer.layerId;

            EventTrigger trigger = box.gameObject.AddComponent<EventTrigger>();

            AddTrigger(
                trigger,
                EventTriggerType.PointerDown,
                delegate
                {
                    SetTrackAreaStereoEditMode(layerId, targetMode);
                }
            );
        }

        /// <summary>
        /// Looks the layer up by ID, then re-checks the enabled and locked flags, because they may
        /// have changed since the box was drawn. An ID that no longer matches a layer returns with
        /// no log and no redraw. Every other path logs a message and redraws the whole track area,
        /// so the boxes reflect the outcome.
        /// </summary>
        private void SetTrackAreaStereoEditMode(string layerId, TrackAreaStereoEditMode mode)
        {
            TrackAreaLayerData layer = FindTrackAreaLayer(layerId);

            if (layer == null)
                return;

            if (!layer.enabled)
            {
                AppendLog("[Stereo Edit Mode] No editable audio layer.");
                DrawTrackArea();
                return;
            }

            if (layer.locked)
            {
                AppendLog("[Stereo Edit Mode] Layer locked.");
                DrawTrackArea();
                return;
            }

            layer.stereoEditMode = mode;
            AppendLog("[Stereo Edit Mode] " + layer.name + ": " + StereoEditModeStatusText(mode));
            DrawTrackArea();
        }

        /// <summary>
        /// Uses the same beat-to-x mapping as the channel rack ruler, but with a fixed width of
        /// 1388 and line height of 258. Sub-beat lines follow snapBeats instead of a fixed quarter
        /// beat.
        /// </summary>
        private void DrawTrackAreaRuler()
        {
            float pixelsPerBeat = PixelsPerBeat;

            float timelineWidth = 1388f;
            float visibleBeats = timelineWidth / pixelsPerBeat;

            int startBeat = Mathf.FloorToInt(viewStartBeat);
            int endBeat = Mathf.CeilToInt(viewStartBeat + visibleBeats);

            CreateLayer(
                trackAreaBackRoot,
                "Ruler",
                Vector2.zero,
                new Vector2(1388f, RulerHeight),
                new Color(0.08f, 0.103f, 0.113f, 1f)
            );

            for (int beat = startBeat; beat <= endBeat; beat++)
            {
                float x = (beat - viewStartBeat) * pixelsPerBeat;
                bool isBar = beat % 4 == 0;

                CreateLayer(
                    trackAreaBackRoot,
                    "Beat_" + beat,
                    new Vector2(x, -RulerHeight),
                    new Vector2(isBar ? 2 : 1, 258),
                    isBar
                        ? new Color(0.24f, 0.31f, 0.35f, 1f)
                        : new Color(0.13f, 0.17f, 0.19f, 1f)
                );

                Text beatLabel = CreateText(
                    trackAreaBackRoot,
                    "BeatLabel_" + beat,
                    beat.ToString(CultureInfo.InvariantCulture),
                    9,
                    FontStyle.Bold,
                    new Vector2(x + 4f, -5f),
                    new Vector2(44f, 18f),
                    new Color(0.82f, 0.9f, 0.94f, 1f)
                );
                beatLabel.alignment = TextAnchor.MiddleLeft;

                // The snap length is clamped to the range 1/32 to 1. With snapBeats 0.25, lines go
                // at +0.25, +0.5 and +0.75. Any snap of 1 or more gives no sub-lines, and 0.01 is
                // raised to 0.03125, giving 31 lines per beat.
                float subLength = Mathf.Clamp(snapBeats, 0.03125f, 1f);

                if (subLength < 0.999f)
                {
                    // The 0.999 bound stops the loop before the next whole beat, which gets its
                    // own beat line. It also absorbs float error from the repeated addition.
                    for (float sub = subLength; sub < 0.999f; sub += subLength)
                    {
                        float subX = (beat + sub - viewStartBeat) * pixelsPerBeat;

                        // Sub-lines outside the range 0 to timelineWidth are skipped, while beat
                        // lines above are drawn even when off-screen.
                        if (subX < 0f || subX > timelineWidth)
                            continue;

                        // Names combine the beat and the offset formatted to three decimals with
                        // the invariant culture, so a separator from another locale cannot alter
                        // them.
                        CreateLayer(
                            trackAreaBackRoot,
                            "Sub_" + beat.ToString(CultureInfo.InvariantCulture) + "_" + sub.ToString("0.###", CultureInfo.InvariantCulture),
                            new Vector2(subX, -RulerHeight),
                            new Vector2(1f, 258f),
                            new Color(0.1f, 0.13f, 0.15f, 0.45f)
                        );
                    }
                }
            }
        }

        private void DrawNoActiveAudioLayerMessage()
        {
            // The message is placed in the back root, roughly in the middle of the empty lane
            // area.
            Text text = CreateText(
                trackAreaBackRoot,
                "NoActiveAudioLayer",
                "No active audio layer",
                13,
                FontStyle.Bold,
                new Vector2(24f, -118f),
                new Vector2(360f, 28f),
                new Color(0.72f, 0.84f, 0.88f, 1f)
            );
            text.alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// EnsureAudioTrack runs before the count is read, and the count is at least 1. Each audio
        /// track gets a header in trackAreaRoot and a lane in trackAreaBackRoot, one
        /// TrackAreaRowHeight apart. After all rows are drawn, clips are drawn once for the whole
        /// layer, each on the row index returned for its audioTrackId.
        /// </summary>
        private void DrawTrackAreaLayerRow(TrackAreaLayerData layer, int index)
        {
            EnsureAudioTrack(layer);

            bool selected = layer.layerId == selectedTrackAreaLayerId;
                int layerNumber = layer.layerNumber;
int trackCount = Mathf.Max(1, layer.audioTracks.Count);
            string layerId = layer.layerId;

            for (int localTrackIndex = 0; localTrackIndex < trackCount; localTrackIndex++)
            {
                // The list is shorter than trackCount only when it is empty. In that case the
                // track returned by EnsureAudioTrack is used for the single row.
                TrackAreaAudioTrackData audioTrack = localTrackIndex < layer.audioTracks.Count ? layer.audioTracks[localTrackIndex] : EnsureAudioTrack(layer);
                float y = -72f - localTrackIndex * TrackAreaRowHeight;

                // A selected but disabled layer is drawn at 0.45 alpha. Unselected rows ignore the
                // enabled flag.
                Color rowColor = selected
                    ? new Color(0.09f, 0.13f, 0.145f, layer.enabled ? 1f : 0.45f)
                    : new Color(0.058f, 0.074f, 0.082f, 1f);

                RectTransform header = CreateLayer(
                    trackAreaRoot,
                    "TrackHeader_" + layerNumber + "_" + audioTrack.trackId,
                    new Vector2(6f, y),
                    new Vector2(82f, TrackAreaRowHeight - 2f),
                    rowColor
                );

                Image headerImage = header.GetComponent<Image>();
                headerImage.raycastTarget = true;

                EventTrigger headerTrigger = header.gameObject.AddComponent<EventTrigger>();

                AddTrigger(
                    headerTrigger,
                    EventTriggerType.PointerDown,
                    delegate
                    {
                        SelectTrackAreaLayer(layerId);
                    }
                );

                CreateLayer(
                    header,
                    "Color",
                    new Vector2(5f, -5f),
                    new Vector2(12f, 12f),
                    layer.color
                );

                // Only the first row carries the layer controls: enable toggle, layer name and
                // LOCKED tag. Later rows show just the audio track's name, slightly lower.
                if (localTrackIndex == 0)
                {
                    CreateToggle(
                        header,
                        "Enable",
                        layer.enabled,
                        new Vector2(22f, -4f),
                        delegate (bool value)
                        {
                            ToggleTrackAreaLayerEnabled(layerId, value);
                        }
                    );

                    CreateText(
                        header,
                        "Name",
                        Shorten(layer.name, 10),
                        8,
                        FontStyle.Bold,
                        new Vector2(4f, -20f),
                        new Vector2(74f, 14f),
                        Color.white
                    ).alignment = TextAnchor.MiddleLeft;

                    if (layer.locked)
                    {
                        Text lockedText = CreateText(
                            header,
                            "Locked",
                            "LOCKED",
                            7,
                            FontStyle.Bold,
                            new Vector2(38f, -4f),
                            new Vector2(42f, 12f),
                            new Color(1f, 0.74f, 0.34f, 1f)
                        );
                        lockedText.alignment = TextAnchor.MiddleLeft;
                    }
                }
                else
                {
                    CreateText(
                        header,
                        "TrackName",
                        Shorten(audioTrack.name, 10),
                        8,
                        FontStyle.Bold,
                        new Vector2(4f, -12f),
                        new Vector2(74f, 16f),
                        Color.white
                    ).alignment = TextAnchor.MiddleLeft;
                }

                // The lane offset is -30 - index * TrackAreaRowHeight in the back root, matching
                // rowTop in DrawTrackAreaStereoTrackBackground.
                RectTransform lane = CreateLayer(
                    trackAreaBackRoot,
                    "Lane_" + layerNumber + "_" + audioTrack.trackId,
                    new Vector2(0f, -30f - localTrackIndex * TrackAreaRowHeight),
                    new Vector2(1388f, TrackAreaRowHeight - 2f),
                    selected
                        ? new Color(0.063f, 0.086f, 0.096f, layer.enabled ? 1f : 0.45f)
                        : new Color(0.052f, 0.068f, 0.076f, 1f)
                );

                // A track is shown active only when its layer is enabled and the track is not
                // muted. This flag only affects the alpha of the stereo background.
                DrawTrackAreaStereoTrackBackground(audioTrack, localTrackIndex, layer.enabled && !audioTrack.muted);
            }

            // Clips are drawn after every lane and background exists, so each row they are placed
            // on has already been laid out.
            foreach (TrackAreaClipData clip in layer.clips)
            {
                DrawTrackAreaClip(layer, clip, GetAudioTrackRowIndex(layer, clip.audioTrackId), false);
            }
        }

        /// <summary>
        /// Splits the row into a Left half on top and a Right half below, each with a zero line at
        /// its centre. With TrackAreaRowHeight 60 and track 0: rowHeight is 58 and half is 29, so
        /// the left zero is at -44.5, the split at -59 and the right zero at -73.5.
        /// </summary>
        private void DrawTrackAreaStereoTrackBackground(TrackAreaAudioTrackData audioTrack, int trackIndex, bool active)
        {
            if (trackAreaBackRoot == null)
                return;

            float timelineWidth = 1388f;
            float rowTop = -30f - trackIndex * TrackAreaRowHeight;
            float rowHeight = TrackAreaRowHeight - 2f;
            float halfHeight = rowHeight * 0.5f;
            float leftZeroY = rowTop - halfHeight * 0.5f;
            float rightZeroY = rowTop - halfHeight - halfHeight * 0.5f;
            float splitY = rowTop - halfHeight;

            // Inactive tracks use half the alpha for the backgrounds, and about half for the zero
            // lines and labels.
            Color leftBack = new Color(0.080f, 0.110f, 0.120f, active ? 0.48f : 0.24f);
            Color rightBack = new Color(0.055f, 0.085f, 0.095f, active ? 0.48f : 0.24f);
            Color zeroLine = new Color(0.42f, 0.55f, 0.62f, active ? 0.55f : 0.25f);

            // Each half background is one pixel shorter than the half height, leaving room around
            // the split line.
            CreateLayer(
                trackAreaBackRoot,
                "StereoLeftBack_" + audioTrack.trackId,
                new Vector2(0f, rowTop),
                new Vector2(timelineWidth, halfHeight - 1f),
                leftBack
            );

            CreateLayer(
                trackAreaBackRoot,
                "StereoRightBack_" + audioTrack.trackId,
                new Vector2(0f, splitY),
                new Vector2(timelineWidth, halfHeight - 1f),
                rightBack
            );

            // A 2 px dark line is drawn at splitY after both backgrounds, so it lies over the
            // boundary between the channels.
            CreateLayer(
                trackAreaBackRoot,
                "StereoSplit_" + audioTrack.trackId,
                new Vector2(0f, splitY),
                new Vector2(timelineWidth, 2f),
                new Color(0.015f, 0.020f, 0.024f, 0.95f)
            );

            CreateLayer(
                trackAreaBackRoot,
                "StereoLeftZero_" + audioTrack.trackId,
                new Vector2(0f, leftZeroY),
                new Vector2(timelineWidth, 1f),
                zeroLine
            );

            CreateLayer(
                trackAreaBackRoot,
                "StereoRightZero_" + audioTrack.trackId,
                new Vector2(0f, rightZeroY),
                new Vector2(timelineWidth, 1f),
                zeroLine
            );

            // The labels sit 8 px inside each half's top-left corner, at rowTop and splitY.
            CreateText(
                trackAreaBackRoot,
                "StereoLeftLabel_" + audioTrack.trackId,
                "Left",
                9,
                FontStyle.Bold,
                new Vector2(8f, rowTop - 8f),
                new Vector2(42f, 18f),
                new Color(0.72f, 0.90f, 1f, active ? 0.75f : 0.35f)
            ).alignment = TextAnchor.MiddleLeft;

            CreateText(
                trackAreaBackRoot,
                "StereoRightLabel_" + audioTrack.trackId,
                "Right",
                9,
                FontStyle.Bold,
                new Vector2(8f, splitY - 8f),
                new Vector2(42f, 18f),
                new Color(0.72f, 0.90f, 1f, active ? 0.75f : 0.35f)
            ).alignment = TextAnchor.MiddleLeft;
        }
    }
}
