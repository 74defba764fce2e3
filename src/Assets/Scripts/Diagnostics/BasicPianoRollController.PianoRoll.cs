/*
 * Builds and redraws the piano-roll part of the controller: the legend with its note-edit and
 * sampler-envelope sliders, the keyboard and beat grid, note blocks for the selected layer and
 * faint ghost layers, the velocity lane and the playhead. Slider callbacks go through
 * EditSelectedNotes or EditSelectedLayerSamplerEnvelope, which change data and then refresh the
 * view. The piano roll is redrawn by clearing its roots and rebuilding them from current state,
 * and RefreshAll runs that redraw along with the other sections after an edit. Velocity dragging
 * resizes only the dragged bar while the pointer moves and leaves the full redraw until the drag
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DAWCito.PianoRoll;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Lays out the panel under the piano roll at fixed coordinates from LegendTopY downward
        /// and keeps references to its text fields and sliders so other methods can update them.
        /// Each slider is wired to a lambda that converts its 0..1 value into the range of the
        /// field it edits.
        /// </summary>
        void BuildLegend(Transform parent)
        {
            CreateText(parent, "LegendTitle", "KEYS / MIDI NOTES / ACTIVE EDIT PANEL", 14, FontStyle.Bold, new Vector2(34f, LegendTopY), new Vector2(420f, 24f), new Color(0.94f, 0.98f, 1f, 1f));
            CreateLayer(parent, "LegendNormal", new Vector2(34f, -1510f), new Vector2(120f, 28f), new Color(0.95f, 0.43f, 0.12f, 1f));
            CreateText(parent, "LegendNormalText", "normal note", 11, FontStyle.Normal, new Vector2(164f, -1510f), new Vector2(120f, 28f), new Color(0.9f, 0.92f, 0.93f, 1f));
            // The selected swatch uses the same orange that DrawLayerNote gives selected notes, so
            // the legend matches the grid.
            CreateLayer(parent, "LegendSelected", new Vector2(306f, -1510f), new Vector2(120f, 28f), new Color(1f, 0.62f, 0.19f, 1f));
            CreateText(parent, "LegendSelectedText", "selected", 11, FontStyle.Normal, new Vector2(436f, -1510f), new Vector2(120f, 28f), new Color(0.9f, 0.92f, 0.93f, 1f));

            // The selection, edit and MIDI texts share the LegendTopY row, are 94 units tall and
            // wrap within their width; upper-left alignment makes multi-line content grow
            // downward.
            selectionText = CreateText(parent, "Selection", string.Empty, 12, FontStyle.Normal, new Vector2(620f, LegendTopY), new Vector2(420f, 94f), new Color(1f, 0.9f, 0.7f, 1f));
            selectionText.alignment = TextAnchor.UpperLeft;
            selectionText.horizontalOverflow = HorizontalWrapMode.Wrap;

            editPanelText = CreateText(parent, "EditPanel", string.Empty, 12, FontStyle.Normal, new Vector2(1062f, LegendTopY), new Vector2(456f, 94f), new Color(0.86f, 1f, 0.86f, 1f));
            editPanelText.alignment = TextAnchor.UpperLeft;
            editPanelText.horizontalOverflow = HorizontalWrapMode.Wrap;

            midiText = CreateText(parent, "MidiText", string.Empty, 12, FontStyle.Normal, new Vector2(1538f, LegendTopY), new Vector2(480f, 94f), new Color(0.82f, 0.93f, 1f, 1f));
            midiText.alignment = TextAnchor.UpperLeft;
            midiText.horizontalOverflow = HorizontalWrapMode.Wrap;

            CreateText(parent, "SamplerEnvelopeTitle", "SAMPLER ADSR / ACTIVE LAYER", 12, FontStyle.Bold, new Vector2(34f, -1554f), new Vector2(300f, 20f), new Color(0.94f, 0.98f, 1f, 1f)).alignment = TextAnchor.MiddleLeft;
            // Attack, decay and release go through SamplerSliderToSeconds. Sustain is a level
            // rather than a time, so it is only clamped to 0..1.
            samplerAttackSlider = CreateSamplerEnvelopeSlider(parent, "Attack", new Vector2(34f, -1584f), delegate(float value)
            {
                EditSelectedLayerSamplerEnvelope("Attack", layer => layer.samplerAttack = SamplerSliderToSeconds(value));
            });
            samplerDecaySlider = CreateSamplerEnvelopeSlider(parent, "Decay", new Vector2(314f, -1584f), delegate(float value)
            {
                EditSelectedLayerSamplerEnvelope("Decay", layer => layer.samplerDecay = SamplerSliderToSeconds(value));
            });
            samplerSustainSlider = CreateSamplerEnvelopeSlider(parent, "Sustain", new Vector2(34f, -1624f), delegate(float value)
            {
                EditSelectedLayerSamplerEnvelope("Sustain", layer => layer.samplerSustain = Mathf.Clamp01(value));
            });
            samplerReleaseSlider = CreateSamplerEnvelopeSlider(parent, "Release", new Vector2(314f, -1624f), delegate(float value)
            {
                EditSelectedLayerSamplerEnvelope("Release", layer => layer.samplerRelease = SamplerSliderToSeconds(value));
            });
            samplerEnvelopeText = CreateText(parent, "SamplerEnvelopeText", string.Empty, 11, FontStyle.Normal, new Vector2(34f, -1660f), new Vector2(540f, 36f), new Color(0.82f, 0.93f, 1f, 1f));
            samplerEnvelopeText.alignment = TextAnchor.UpperLeft;
            samplerEnvelopeText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Slider 0..1 maps linearly to MIDI velocity 1..127 and is rounded: 0 gives 1, 0.5
            // gives 64, 1 gives 127. The clamp keeps the result a legal non-zero velocity.
            velocityEditSlider = CreateNoteEditSlider(parent, "Velocity", new Vector2(620f, -1584f), delegate(float value)
            {
                EditSelectedNotes("Velocity", note => note.velocity = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, 127f, value)), 1, 127));
            });

            probabilityEditSlider = CreateNoteEditSlider(parent, "Probability", new Vector2(900f, -1584f), delegate(float value)
            {
                EditSelectedNotes("Probability", note => note.probability = Mathf.Clamp01(value));
            });

            // The bipolar fields (pan, pitch bend, fine tune) map 0..1 onto -1..1, so 0.5 is the
            // centre and 0.25 gives -0.5.
            panEditSlider = CreateNoteEditSlider(parent, "Pan", new Vector2(1180f, -1584f), delegate(float value)
            {
                EditSelectedNotes("Pan", note => note.pan = Mathf.Lerp(-1f, 1f, value));
            });

            volumeEditSlider = CreateNoteEditSlider(parent, "Volume", new Vector2(1460f, -1584f), delegate(float value)
            {
                EditSelectedNotes("Volume", note => note.volume = Mathf.Clamp01(value));
            });

            pitchBendEditSlider = CreateNoteEditSlider(parent, "Pitch Bend", new Vector2(620f, -1624f), delegate(float value)
            {
                EditSelectedNotes("Pitch Bend", note => note.pitchBend = Mathf.Lerp(-1f, 1f, value));
            });

            fineTuneEditSlider = CreateNoteEditSlider(parent, "Fine Tune", new Vector2(900f, -1624f), delegate(float value)
            {
                EditSelectedNotes("Fine Tune", note => note.fineTune = Mathf.Lerp(-1f, 1f, value));
            });

            modulationEditSlider = CreateNoteEditSlider(parent, "Modulation", new Vector2(1180f, -1624f), delegate(float value)
            {
                EditSelectedNotes("Modulation", note => note.modulation = Mathf.Clamp01(value));
            });

            expressionEditSlider = CreateNoteEditSlider(parent, "Expression", new Vector2(1460f, -1624f), delegate(float value)
            {
                EditSelectedNotes("Expression", note => note.expression = Mathf.Clamp01(value));
            });

            releaseEditSlider = CreateNoteEditSlider(parent, "Release", new Vector2(1740f, -1624f), delegate(float value)
            {
                EditSelectedNotes("Release", note => note.release = Mathf.Clamp01(value));
            });
        }

        /// <summary>
        /// Places a bold label at position and the slider 86 units to its right, just past the
        /// 82-wide label. Spaces are stripped from object names, so "Pitch Bend" yields
        /// PitchBendLabel and PitchBendSlider.
        /// </summary>
        Slider CreateNoteEditSlider(Transform parent, string label, Vector2 position, UnityAction<float> action)
        {
            CreateText(parent, label.Replace(" ", string.Empty) + "Label", label, 10, FontStyle.Bold, position, new Vector2(82f, 18f), new Color(0.88f, 0.93f, 0.94f, 1f)).alignment = TextAnchor.MiddleLeft;
            Slider slider = CreateSlider(parent, label.Replace(" ", string.Empty) + "Slider", new Vector2(position.x + 86f, position.y), new Vector2(178f, 18f), action);
            AddTooltip(slider.gameObject, "Edit selected note " + label + ".");
            return slider;
        }

        /// <summary>
        /// Uses the same layout as CreateNoteEditSlider but with a 72-wide label and a 76 offset.
        /// Names get a Sampler prefix, so SamplerReleaseSlider does not collide with the note
        /// slider named ReleaseSlider.
        /// </summary>
        Slider CreateSamplerEnvelopeSlider(Transform parent, string label, Vector2 position, UnityAction<float> action)
        {
            string safeLabel = label.Replace(" ", string.Empty);
            CreateText(parent, "Sampler" + safeLabel + "Label", label, 10, FontStyle.Bold, position, new Vector2(72f, 18f), new Color(0.88f, 0.93f, 0.94f, 1f)).alignment = TextAnchor.MiddleLeft;
            Slider slider = CreateSlider(parent, "Sampler" + safeLabel + "Slider", new Vector2(position.x + 76f, position.y), new Vector2(180f, 18f), action);
            AddTooltip(slider.gameObject, "Edit active layer sampler " + label + ".");
            return slider;
        }

        /// <summary>
        /// Applies one edit to every note in the editable selection as a single undoable step. One
        /// snapshot is saved before the loop, so a single undo restores all the notes together. An
        /// empty selection only logs a hint and saves no snapshot. Afterwards the last note in the
        /// selection becomes selectedNote and the whole view is redrawn.
        /// </summary>
        void EditSelectedNotes(string label, Action<LayerMidiNoteData> apply)
        {
            // While this flag is set, slider changes are ignored. Setting Slider.value from code
            // fires its callback, and without this guard that would write back into the notes and
            // push undo snapshots.
            if (suppressEditSliderEvents)
            {
                return;
            }

            List<LayerMidiNoteData> selection = GetEditableSelection();
            if (selection.Count == 0)
            {
                AppendLog(label + ": select a note first.");
                return;
            }

            SaveUndoSnapshot();
            foreach (LayerMidiNoteData note in selection)
            {
                apply(note);
            }
            // The last selected item becomes the focused note; for example, with three notes
            // selected it is the third.
            selectedNote = selection[selection.Count - 1];
            AppendLog(label + " edited for " + selection.Count + " note(s).");
            RefreshAll();
        }

        /// <summary>
        /// Edits the selected layer's sampler envelope and pushes it to the engine without saving
        /// an undo snapshot. NormalizeSamplerEnvelope runs after the lambda, so
        /// ApplySamplerEnvelopeToLayer sends the normalized values rather than the raw slider
        /// values. Only the status is refreshed, and a null layer is ignored silently.
        /// </summary>
        void EditSelectedLayerSamplerEnvelope(string label, Action<MidiLayerData> apply)
        {
            if (suppressEditSliderEvents)
            {
                return;
            }

            MidiLayerData layer = midiLayerManager.GetSelectedLayer();
            if (layer == null)
            {
                return;
            }

            apply(layer);
            NormalizeSamplerEnvelope(layer);
            ApplySamplerEnvelopeToLayer(layer, false);
            RefreshStatus();
        }

        /// <summary>
        /// The view start is clamped first so the scrollbar sync and every draw below use the same
        /// valid viewStartBeat. Status and log come last so they describe the redrawn state.
        /// </summary>
        void RefreshAll()
        {
            ClampPianoRollViewStart();
            SyncGridHorizontalScrollbar();
            DrawPianoRoll();
            DrawChannelRack();
            DrawTrackArea();
            DrawMixer();
            RefreshStatus();
            RefreshLog();
        }

        /// <summary>
        /// Clears all five piano-roll roots before redrawing. Without the clear, each refresh would
        /// stack a new copy of every key, note and bar on top of the old ones.
        /// </summary>
        void DrawPianoRoll()
        {
            ClearChildren(keyboardRoot);
            ClearChildren(gridBackRoot);
            ClearChildren(noteLayer);
            ClearChildren(playheadRoot);
            ClearChildren(velocityRoot);
            DrawKeyboardAndGrid();
            DrawNotes();
            DrawVelocity();
            DrawPlayheadOnly();
        }

        /// <summary>
        /// Rows run from topPitch down to bottomPitch. visibleRows fits whole rows under the ruler,
        /// with a minimum of 12: at zoom 1 RowHeight is 13, and (520 - 28) / 13 = 37.8 gives 37
        /// rows. With highestMidiNote 108 and pitchScrollSemitones 20, topPitch is 88 and
        /// bottomPitch is 52, limited below by lowestMidiNote. DrawNotes repeats this calculation
        /// and must stay in step with it.
        /// </summary>
        void DrawKeyboardAndGrid()
        {
            int visibleRows = Mathf.Max(12, Mathf.FloorToInt((GridHeight - RulerHeight) / RowHeight));
            int topPitch = Mathf.Clamp(highestMidiNote - pitchScrollSemitones, lowestMidiNote, highestMidiNote);
            int bottomPitch = Mathf.Max(lowestMidiNote, topPitch - visibleRows + 1);
            float pixelsPerBeat = PixelsPerBeat;
            float visibleBeats = PianoRollVisibleBeats;
            // The beat range includes the partly visible first and last beats; for example, a view
            // start of 2.5 with 16.14 visible beats gives beats 2 to 19.
            int startBeat = Mathf.FloorToInt(viewStartBeat);
            int endBeat = Mathf.CeilToInt(viewStartBeat + visibleBeats);

            for (int pitch = topPitch; pitch >= bottomPitch; pitch--)
            {
                // Row 0 is the top pitch and sits just below the ruler; y grows downward and is
                // negated for the anchored position.
                int row = topPitch - pitch;
                float y = RulerHeight + row * RowHeight;
                bool black = IsBlackKey(pitch);
                Color keyColor = black ? new Color(0.08f, 0.085f, 0.088f, 1f) : new Color(0.78f, 0.8f, 0.78f, 1f);
                Color rowColor = black ? new Color(0.046f, 0.062f, 0.069f, 1f) : new Color(0.058f, 0.075f, 0.083f, 1f);
                CreateLayer(keyboardRoot, "Key_" + pitch, new Vector2(0f, -y), new Vector2(KeyboardWidth, RowHeight - 1f), keyColor);
                CreateText(keyboardRoot, "KeyLabel_" + pitch, PitchName(pitch), 10, FontStyle.Bold, new Vector2(48f, -y), new Vector2(38f, RowHeight), black ? Color.white : Color.black).alignment = TextAnchor.MiddleRight;
                // 1388 is GridWidth minus KeyboardWidth, the drawable grid width that is also used
                // to cull notes and the playhead.
                CreateLayer(gridBackRoot, "PitchRow_" + pitch, new Vector2(0f, -y), new Vector2(1388f, RowHeight - 1f), rowColor);
            }

            CreateLayer(gridBackRoot, "Ruler", Vector2.zero, new Vector2(1388f, RulerHeight), new Color(0.08f, 0.103f, 0.113f, 1f));
            for (int beat = startBeat; beat <= endBeat; beat++)
            {
                float x = (beat - viewStartBeat) * pixelsPerBeat;
                // Every fourth beat is a bar line, drawn 2 wide and brighter. x is measured from
                // viewStartBeat, so beat 4 with a view start of 2.5 at 86 pixels per beat lands at
                // 129.
                bool measure = beat % 4 == 0;
                CreateLayer(gridBackRoot, "Beat_" + beat, new Vector2(x, -RulerHeight), new Vector2(measure ? 2f : 1f, GridHeight - RulerHeight), measure ? new Color(0.24f, 0.31f, 0.35f, 1f) : new Color(0.14f, 0.18f, 0.2f, 1f));
                CreateText(gridBackRoot, "BeatLabel_" + beat, beat.ToString(CultureInfo.InvariantCulture), 10, FontStyle.Bold, new Vector2(x + 4f, -4f), new Vector2(50f, 20f), new Color(0.85f, 0.9f, 0.93f, 1f)).alignment = TextAnchor.MiddleLeft;
            }

            // Draws faint lines at each snap step. Names use up to three decimals, so a 0.25 step
            // gives Sub_2.25 and Sub_2.5.
            for (float beat = startBeat; beat <= endBeat; beat += snapBeats)
            {
                float x = (beat - viewStartBeat) * pixelsPerBeat;
                CreateLayer(gridBackRoot, "Sub_" + beat.ToString("0.###", CultureInfo.InvariantCulture), new Vector2(x, -RulerHeight), new Vector2(1f, GridHeight - RulerHeight), new Color(0.1f, 0.13f, 0.15f, 0.55f));
            }
        }

        void DrawNotes()
        {
            int visibleRows = Mathf.Max(12, Mathf.FloorToInt((GridHeight - RulerHeight) / RowHeight));
            int topPitch = Mathf.Clamp(highestMidiNote - pitchScrollSemitones, lowestMidiNote, highestMidiNote);
            int bottomPitch = Mathf.Max(lowestMidiNote, topPitch - visibleRows + 1);
            float pixelsPerBeat = PixelsPerBeat;

            // Ghost layers are drawn first, so the editable layer's notes are created later and
            // render on top of them.
            if (ghostNotesVisible)
            {
                foreach (MidiLayerData ghostLayer in midiLayerManager.GetGhostLayers())
                {
                    foreach (LayerMidiNoteData note in ghostLayer.notes)
                    {
                        DrawLayerNote(note, ghostLayer, topPitch, bottomPitch, pixelsPerBeat, false);
                    }
                }
            }

            // A disabled selected layer shows no editable notes, but the ghost notes above are
            // still drawn.
            MidiLayerData editableLayer = midiLayerManager.GetSelectedLayer();
            if (!editableLayer.isEnabled)
            {
                return;
            }

            foreach (LayerMidiNoteData note in editableLayer.notes)
            {
                DrawLayerNote(note, editableLayer, topPitch, bottomPitch, pixelsPerBeat, true);
            }
        }

        /// <summary>
        /// Culls notes outside the visible pitch rows and beat range, then draws a block. Width has
        /// a 10-unit minimum so very short notes stay visible: 0.05 beats at 86 pixels per beat
        /// would otherwise be 4.3. For example, start 3, view start 2 and duration 0.5 give x 86
        /// and width 43.
        /// </summary>
        void DrawLayerNote(LayerMidiNoteData note, MidiLayerData layer, int topPitch, int bottomPitch, float pixelsPerBeat, bool editable)
        {
            if (note.pitch < bottomPitch || note.pitch > topPitch)
            {
                return;
            }

            float x = (note.startBeat - viewStartBeat) * pixelsPerBeat;
            float width = Mathf.Max(10f, note.durationBeats * pixelsPerBeat);
            // A note is skipped only when it lies entirely left of 0 or starts beyond 1388, so
            // notes crossing either edge are still drawn.
            if (x + width < 0f || x > 1388f)
            {
                return;
            }
            int row = topPitch - note.pitch;
            float y = RulerHeight + row * RowHeight + 1f;
            bool selected = editable && IsSelected(note);
            Color color = editable
                ? (selected ? new Color(1f, 0.62f, 0.19f, 1f) : layer.layerColor)
                : layer.layerColor;
            // The muted grey replaces both the layer colour and the selection colour. Alpha is set
            // afterwards, so a muted ghost note is still faint.
            if (note.muted)
            {
                color = new Color(0.32f, 0.35f, 0.37f, 1f);
            }
            color.a = editable ? 1f : 0.32f;

            RectTransform rect = CreateLayer(noteLayer, (editable ? "Note_" : "GhostNote_") + layer.layerNumber + "_" + note.noteId, new Vector2(x, -y), new Vector2(width, Mathf.Max(5f, RowHeight - 2f)), color);
            // Ghost notes do not receive raycasts, so clicks pass through them to the editable
            // notes or the grid beneath.
            rect.GetComponent<Image>().raycastTarget = editable;
            // Ghost labels are prefixed with their layer number and a colon to tell layers apart.
            CreateText(rect, "Label", editable ? PitchName(note.pitch) : (layer.layerNumber + ":" + PitchName(note.pitch)), 9, FontStyle.Bold, new Vector2(4f, 0f), new Vector2(Mathf.Max(1f, width - 8f), RowHeight), Color.white).alignment = TextAnchor.MiddleLeft;
            if (!editable)
            {
                return;
            }
            // The handles are 5-unit strips at each end of the block.
            CreateLayer(rect, "LeftHandle", new Vector2(0f, 0f), new Vector2(5f, Mathf.Max(5f, RowHeight - 2f)), new Color(1f, 0.9f, 0.54f, 0.9f));
            CreateLayer(rect, "RightHandle", new Vector2(width - 5f, 0f), new Vector2(5f, Mathf.Max(5f, RowHeight - 2f)), new Color(1f, 0.9f, 0.54f, 1f));

            // Only editable notes get pointer and drag callbacks. Each closure holds its own note,
            // so the handler knows which note was hit.
            EventTrigger trigger = rect.gameObject.AddComponent<EventTrigger>();
            LayerMidiNoteData captured = note;
            AddTrigger(trigger, EventTriggerType.PointerDown, delegate(BaseEventData data) { OnNotePointerDown(captured, data); });
            AddTrigger(trigger, EventTriggerType.PointerClick, delegate(BaseEventData data) { OnNotePointerClick(captured, data); });
            AddTrigger(trigger, EventTriggerType.BeginDrag, delegate(BaseEventData data) { OnNoteBeginDrag(captured, rect, data); });
            AddTrigger(trigger, EventTriggerType.Drag, delegate(BaseEventData data) { OnNoteDrag(data); });
            AddTrigger(trigger, EventTriggerType.EndDrag, delegate(BaseEventData _) { OnNoteEndDrag(); });
        }

        /// <summary>
        /// Draws one bar per note of the selected layer and skips notes whose start lies outside
        /// 0..1388. Unlike DrawLayerNote it ignores pitch, so notes scrolled off vertically still
        /// get bars. When the velocity editor is off, only a hint is shown.
        /// </summary>
        void DrawVelocity()
        {
            CreateText(velocityRoot, "VelocityTitle", "Velocity", 12, FontStyle.Bold, new Vector2(8f, -4f), new Vector2(120f, 20f), new Color(0.88f, 0.92f, 0.94f, 1f));
            if (!velocityEditorActive)
            {
                CreateText(velocityRoot, "VelocityDisabled", "Velocity editor hidden. Press Velocity to enable.", 11, FontStyle.Normal, new Vector2(128f, -4f), new Vector2(360f, 20f), new Color(0.7f, 0.78f, 0.8f, 1f)).alignment = TextAnchor.MiddleLeft;
                return;
            }

            if (!midiLayerManager.GetSelectedLayer().isEnabled)
            {
                return;
            }

            float pixelsPerBeat = PixelsPerBeat;
            foreach (LayerMidiNoteData note in notes)
            {
                float x = (note.startBeat - viewStartBeat) * pixelsPerBeat;
                if (x < 0f || x > 1388f)
                {
                    continue;
                }

                float height = VelocityBarHeight(note.velocity);
                // Bar width follows note length minus a 2-unit gap and is kept between 8 and 28; a
                // 1-beat note at 86 pixels per beat gives 28.
                float width = Mathf.Clamp(note.durationBeats * pixelsPerBeat - 2f, 8f, 28f);
                RectTransform rect = CreateLayer(velocityRoot, "Velocity_" + note.noteId, new Vector2(x, VelocityBarTop(height)), new Vector2(width, height), new Color(1f, 0.55f, 0.15f, IsSelected(note) ? 1f : 0.72f));
                rect.GetComponent<Image>().raycastTarget = true;
                EventTrigger trigger = rect.gameObject.AddComponent<EventTrigger>();
                LayerMidiNoteData captured = note;
                // Begin-drag and drag share one handler, and both end-drag and pointer-up finish
                // the drag. FinishVelocityDrag returns early once velocityDragNote is cleared, so
                // the second call does nothing.
                AddTrigger(trigger, EventTriggerType.PointerDown, delegate(BaseEventData data) { OnVelocityPointerDown(captured, rect, data); });
                AddTrigger(trigger, EventTriggerType.BeginDrag, delegate(BaseEventData data) { OnVelocityDrag(data); });
                AddTrigger(trigger, EventTriggerType.Drag, delegate(BaseEventData data) { OnVelocityDrag(data); });
                AddTrigger(trigger, EventTriggerType.EndDrag, delegate(BaseEventData _) { FinishVelocityDrag(); });
                AddTrigger(trigger, EventTriggerType.PointerUp, delegate(BaseEventData _) { FinishVelocityDrag(); });
            }
        }

        /// <summary>
        /// Starts a velocity edit; only the left button on an enabled layer counts. The undo
        /// snapshot is taken before the first value change, so the whole drag undoes as one step.
        /// The note becomes the only selection, and the press point sets its velocity at once, so a
        /// click without a drag still edits.
        /// </summary>
        void OnVelocityPointerDown(LayerMidiNoteData note, RectTransform velocityRect, BaseEventData data)
        {
            PointerEventData pointer = data as PointerEventData;
            if (note == null || pointer == null || pointer.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (!midiLayerManager.GetSelectedLayer().isEnabled)
            {
                AppendLog("[MIDI Layers] Layer disabled: " + midiLayerManager.GetSelectedLayer().layerName);
                return;
            }

            SaveUndoSnapshot();
            SelectOnly(note);
            velocityDragNote = note;
            velocityDragRect = velocityRect;
            ApplyVelocityFromPointer(pointer);
            RefreshStatus();
        }

        /// <summary>
        /// Runs while dragging and updates only the dragged bar and the status. The full redraw
        /// waits for FinishVelocityDrag, because it would clear velocityRoot and with it the bar
        /// being dragged.
        /// </summary>
        void OnVelocityDrag(BaseEventData data)
        {
            if (velocityDragNote == null)
            {
                return;
            }

            PointerEventData pointer = data as PointerEventData;
            if (pointer == null)
            {
                return;
            }

            ApplyVelocityFromPointer(pointer);
            RefreshStatus();
        }

        /// <summary>
        /// Logs the final value, clears the drag state and redraws everything once.
        /// </summary>
        void FinishVelocityDrag()
        {
            if (velocityDragNote == null)
            {
                return;
            }

            AppendLog("Velocity resized: " + velocityDragNote.velocity + ".");
            velocityDragNote = null;
            velocityDragRect = null;
            RefreshAll();
        }

        /// <summary>
        /// Maps the pointer's height inside velocityRoot to a velocity. baseY -112 is the same base
        /// line VelocityBarTop uses, and 6..86 is the bar height range (86 is VelocityHeight minus
        /// 34). For example, local y -70 gives height 42, amount (42 - 6) / 80 = 0.45, and velocity
        /// round(1 + 126 * 0.45) = 58. Points below or above the lane clamp to 1 or 127.
        /// </summary>
        void ApplyVelocityFromPointer(PointerEventData pointer)
        {
            if (velocityDragNote == null || velocityRoot == null)
            {
                return;
            }

            Vector2 localPoint;
            // A null camera maps the screen point without a camera projection, as for an overlay
            // canvas. If the point cannot be mapped, the velocity is left unchanged.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(velocityRoot, pointer.position, null, out localPoint))
            {
                return;
            }

            float minHeight = 6f;
            float maxHeight = VelocityHeight - 34f;
            float baseY = -112f;
            float height = Mathf.Clamp(localPoint.y - baseY, minHeight, maxHeight);
            float amount = Mathf.InverseLerp(minHeight, maxHeight, height);
            velocityDragNote.velocity = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(1f, 127f, amount)), 1, 127);
            UpdateVelocityDragVisual();
        }

        /// <summary>
        /// Resizes the existing bar in place with the same height and position formulas as
        /// DrawVelocity, so it matches what a full redraw would produce.
        /// </summary>
        void UpdateVelocityDragVisual()
        {
            if (velocityDragRect == null || velocityDragNote == null)
            {
                return;
            }

            float height = VelocityBarHeight(velocityDragNote.velocity);
            velocityDragRect.anchoredPosition = new Vector2(velocityDragRect.anchoredPosition.x, VelocityBarTop(height));
            velocityDragRect.sizeDelta = new Vector2(velocityDragRect.sizeDelta.x, height);
        }

        /// <summary>
        /// The inverse of the pointer mapping: velocity 64 gives 6 + 80 * 64 / 127 ≈ 46.3.
        /// Out-of-range values are clamped to 1..127 first.
        /// </summary>
        static float VelocityBarHeight(int velocity)
        {
            return Mathf.Lerp(6f, VelocityHeight - 34f, Mathf.Clamp(velocity, 1, 127) / 127f);
        }

        /// <summary>
        /// Offsets a bar by its height so that position minus height is always -112, giving every
        /// bar the same base line; a height of 46.3 puts it at -65.7.
        /// </summary>
        static float VelocityBarTop(float height)
        {
            return -(112f - height);
        }

        /// <summary>
        /// Redraws only the playhead, so Update can move it often without rebuilding the grid. It
        /// clears its own root because it is also called outside DrawPianoRoll. A playhead outside
        /// the visible range draws nothing.
        /// </summary>
        void DrawPlayheadOnly()
        {
            if (playheadRoot == null)
            {
                return;
            }

            ClearChildren(playheadRoot);
            float x = (playheadBeat - viewStartBeat) * PixelsPerBeat;
            if (x >= 0f && x <= 1388f)
            {
                CreateLayer(playheadRoot, "Playhead", new Vector2(x, 0f), new Vector2(3f, GridHeight), new Color(1f, 0.55f, 0.08f, 1f));
            }
        }
    }
}
