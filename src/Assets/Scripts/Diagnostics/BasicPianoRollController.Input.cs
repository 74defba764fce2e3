/*
 * Turns pointer, drag, scroll and keyboard input into edits on the shared note list and selection,
 * and pushes the resulting state into the status, selection, per-note edit, MIDI and log texts and
 * the edit sliders. Grid clicks and note pointer handlers branch on the current tool, and each
 * editing branch calls SaveUndoSnapshot before it changes a note, then refreshes. Dragging is a
 * three-step sequence: begin-drag stores the note's start beat, duration, pitch and pointer
 * position in shared drag fields, each drag event recomputes the note from those anchors, and
 * end-drag clears them. The rest resolves or creates the audio manager, picks a VST3 path, opens
 * file dialogs, and reads WAV chunks and samples to build per-bar peak arrays for clip waveform
 * previews.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DAWCito.Audio;
using DAWCito.PianoRoll;

namespace DAWCito.Diagnostics
{
    public sealed partial class BasicPianoRollController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds every text readout from the current state, then syncs the sliders and the log.
        /// Engine figures come from the audio manager only when it is initialized; otherwise the
        /// configured sampleRate, bufferSize and preferredDriver are shown, latency is 0 and the
        /// device reads "(not started)".
        /// </summary>
        private void RefreshStatus()
        {
            // Uses the assigned manager first and falls back to the singleton, so this works
            // whether or not the field was wired.
            DawcitoAudioManager manager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            double latency = manager != null && manager.IsInitialized ? manager.GetLatencyMs() : 0.0;
            double actualSampleRate = manager != null && manager.IsInitialized ? manager.GetSampleRate() : sampleRate;
            int actualBuffer = manager != null && manager.IsInitialized ? manager.GetBufferSize() : bufferSize;
            // The check on sample rate keeps this from dividing by zero. For example, a 512-frame
            // buffer at 48000 Hz gives 512 / 48000 * 1000 = 10.667 ms.
            double bufferMs = actualSampleRate > 0 ? actualBuffer / actualSampleRate * 1000.0 : 0.0;
            string driverType = manager != null && manager.IsInitialized ? manager.GetDriverType() : preferredDriver;
            string outputDevice = manager != null && manager.IsInitialized ? manager.GetOutputDeviceName() : "(not started)";

            // Skipped while the field has focus, because each refresh would otherwise overwrite
            // what the user is typing.
            if (bpmInputField != null && !bpmInputField.isFocused)
            {
                bpmInputField.text = BpmText();
            }

            if (statusText != null)
            {
                // Every number uses the invariant culture, so the decimal separator is a period
                // whatever the machine locale is.
                statusText.text =
                    "Driver: " + driverType + " | Device: " + outputDevice + "\n" +
                    "BPM: " + BpmText() + " | Latency: " + latency.ToString("0.###", CultureInfo.InvariantCulture) +
                    " ms | Buffer: " + actualBuffer + " (" + bufferMs.ToString("0.###", CultureInfo.InvariantCulture) +
                    " ms) | SR: " + actualSampleRate.ToString("0", CultureInfo.InvariantCulture) + "\n" +
                    "Tool: " + currentTool + " | Instrument: " + activeInstrumentFormat + " " + Path.GetFileName(activeInstrument) +
                    " | Installed: " + installedInstrumentCount + " | Snap: " + (snapEnabled ? "On" : "Off") +
                    " " + snapBeats.ToString("0.####", CultureInfo.InvariantCulture);
            }

            if (selectionText != null)
            {
                // The returned layer is dereferenced without a check, so this assumes
                // GetSelectedLayer returns a layer.
                MidiLayerData selectedLayer = midiLayerManager.GetSelectedLayer();
                // selectedNote is the single active note, while selectedNoteIds can hold several
                // IDs. The text shows the count of IDs but the details of the active note only.
                selectionText.text = selectedNote == null
                    ? "Layer: " + selectedLayer.layerName + " (#" + selectedLayer.layerNumber + ")\nSelection: none\nPencil creates notes. Drag selected notes to move. Resize handles edit duration."
                    : "Layer: " + selectedLayer.layerName + " (#" + selectedLayer.layerNumber + ")\nSelection: " + selectedNoteIds.Count +
                      " note(s), active " + PitchName(selectedNote.pitch) + "\nbeat " +
                      selectedNote.startBeat.ToString("0.###", CultureInfo.InvariantCulture) + " len " +
                      selectedNote.durationBeats.ToString("0.###", CultureInfo.InvariantCulture) + " vel " +
                      selectedNote.velocity + " muted " + selectedNote.muted;
            }

            if (editPanelText != null)
            {
                if (selectedNote == null)
                {
                    editPanelText.text = "Per-note edit panel\nVelocity | Probability | Pan | Volume\nPitch Bend | Fine Tune | Modulation | Expression | Release\nSelect a note to inspect values.";
                }
                else
                {
                    // Probability is stored as 0–1 and shown as a whole percent. For example, 0.8
                    // becomes 80%.
                    editPanelText.text =
                        "Per-note edit panel\n" +
                        "Velocity " + selectedNote.velocity + " | Probability " + Mathf.RoundToInt(selectedNote.probability * 100f) + "% | Pan " + selectedNote.pan.ToString("0.##", CultureInfo.InvariantCulture) + " | Volume " + selectedNote.volume.ToString("0.##", CultureInfo.InvariantCulture) + "\n" +
                        "Pitch Bend " + selectedNote.pitchBend.ToString("0.##", CultureInfo.InvariantCulture) + " | Fine Tune " + selectedNote.fineTune.ToString("0.##", CultureInfo.InvariantCulture) + " | Mod " + selectedNote.modulation.ToString("0.##", CultureInfo.InvariantCulture) + " | Expr " + selectedNote.expression.ToString("0.##", CultureInfo.InvariantCulture) + " | Release " + selectedNote.release.ToString("0.##", CultureInfo.InvariantCulture);
                }
            }

            if (midiText != null)
            {
                // The last scan result is passed through Shorten with a limit of 80 characters so
                // the panel stays readable.
                midiText.text =
                    "MIDI default: " + Path.GetFileName(defaultMidiPath) + "\n" +
                    "Imported notes: " + importedNoteCount + " | Scheduled: " + scheduledNoteCount + "\n" +
                    "Layers MIDI: " + midiLayerManager.Layers.Count + " | selected: " + midiLayerManager.GetSelectedLayer().layerName + " | VST: " + (string.IsNullOrWhiteSpace(midiLayerManager.GetSelectedLayer().vstName) ? "None" : midiLayerManager.GetSelectedLayer().vstName) + "\n" +
                    "Selected VST: " + (string.IsNullOrWhiteSpace(selectedVst3Name) ? "(none)" : selectedVst3Name) + " | Loaded VST: " + (string.IsNullOrWhiteSpace(loadedVst3Name) ? "(none)" : loadedVst3Name) + "\n" +
                    "VST scan: " + Shorten(lastVstScanJson, 80);
            }

            if (samplerEnvelopeText != null)
            {
                MidiLayerData selectedLayer = midiLayerManager.GetSelectedLayer();
                // The layer's envelope is normalized before it is formatted, so the text shows the
                // same values the sliders receive below.
                NormalizeSamplerEnvelope(selectedLayer);
                samplerEnvelopeText.text = FormatSamplerEnvelope(selectedLayer) + "\nInstrument: " + (string.IsNullOrWhiteSpace(selectedLayer.vstName) ? "None" : selectedLayer.vstName);
            }

            UpdateNoteEditSliders();
            RefreshLog();
        }

        /// <summary>
        /// Maps the active note's fields and the layer's sampler envelope into 0–1 slider
        /// positions. When no note is selected, each slider gets a neutral default.
        /// suppressEditSliderEvents is raised around the writes so that handlers checking it can
        /// tell these programmatic changes from user input. The finally block lowers the flag even
        /// if a step throws.
        /// </summary>
        private void UpdateNoteEditSliders()
        {
            suppressEditSliderEvents = true;
            try
            {
                // Velocity 1–127 maps linearly to 0–1. For example, 64 gives (64 − 1) / 126 = 0.5.
                SetSliderValue(velocityEditSlider, selectedNote == null ? 0.5f : Mathf.InverseLerp(1f, 127f, selectedNote.velocity));
                SetSliderValue(probabilityEditSlider, selectedNote == null ? 1f : Mathf.Clamp01(selectedNote.probability));
                // Bipolar values from −1 to 1 map so that 0 sits at the slider's centre. For
                // example, pan −0.5 gives 0.25.
                SetSliderValue(panEditSlider, selectedNote == null ? 0.5f : Mathf.InverseLerp(-1f, 1f, selectedNote.pan));
                SetSliderValue(volumeEditSlider, selectedNote == null ? 1f : Mathf.Clamp01(selectedNote.volume));
                SetSliderValue(pitchBendEditSlider, selectedNote == null ? 0.5f : Mathf.InverseLerp(-1f, 1f, selectedNote.pitchBend));
                SetSliderValue(fineTuneEditSlider, selectedNote == null ? 0.5f : Mathf.InverseLerp(-1f, 1f, selectedNote.fineTune));
                SetSliderValue(modulationEditSlider, selectedNote == null ? 0f : Mathf.Clamp01(selectedNote.modulation));
                SetSliderValue(expressionEditSlider, selectedNote == null ? 1f : Mathf.Clamp01(selectedNote.expression));
                SetSliderValue(releaseEditSlider, selectedNote == null ? 0.5f : Mathf.Clamp01(selectedNote.release));

                MidiLayerData selectedLayer = midiLayerManager.GetSelectedLayer();
                NormalizeSamplerEnvelope(selectedLayer);
                // Attack, decay and release are times converted by SamplerSecondsToSlider. Sustain
                // is passed as-is and relies on SetSliderValue's clamp to stay in 0–1.
                SetSliderValue(samplerAttackSlider, SamplerSecondsToSlider(selectedLayer.samplerAttack));
                SetSliderValue(samplerDecaySlider, SamplerSecondsToSlider(selectedLayer.samplerDecay));
                SetSliderValue(samplerSustainSlider, selectedLayer.samplerSustain);
                SetSliderValue(samplerReleaseSlider, SamplerSecondsToSlider(selectedLayer.samplerRelease));
            }
            finally
            {
                suppressEditSliderEvents = false;
            }
        }

        /// <summary>
        /// Tolerates unassigned sliders and clamps every value into the slider's 0–1 range.
        /// </summary>
        private static void SetSliderValue(Slider slider, float value)
        {
            if (slider != null)
            {
                slider.value = Mathf.Clamp01(value);
            }
        }

        /// <summary>
        /// Rebuilds the whole log text on each call: a fixed header line followed by every stored
        /// log line in order.
        /// </summary>
        private void RefreshLog()
        {
            if (logText == null)
            {
                return;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("LOG / Engine: DawcitoEngineCore -> Transport -> TimelineClock -> Scheduler -> Sampler/VST3/AudioTrack -> Mixer -> WASAPI/ASIO");
            foreach (string line in logLines)
            {
                builder.AppendLine(line);
            }
            logText.text = builder.ToString();
        }

        /// <summary>
        /// A null message is shown as an empty string instead of failing.
        /// </summary>
        private void ShowNativeGuiMessage(string message)
        {
            if (nativeGuiMessageText != null)
            {
                nativeGuiMessageText.text = message ?? string.Empty;
            }
        }

        /// <summary>
        /// Converts the click to gridRoot-local pixels, using a null camera (the screen-space
        /// overlay form), then to a beat and a pitch. The beat is viewStartBeat + x /
        /// PixelsPerBeat. For example, with a view start of 8, x = 120 and 60 px per beat, the beat
        /// is 10.
        /// </summary>
        private void OnGridClick(BaseEventData data)
        {
            PointerEventData pointer = (PointerEventData)data;
            Vector2 local;
            // Clicks that cannot be mapped into the grid rectangle are ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(gridRoot, pointer.position, null, out local))
            {
                return;
            }

            float beat = viewStartBeat + local.x / PixelsPerBeat;
            // With microtiming on, the raw beat is kept and only clamped at 0. Otherwise it goes
            // through Snap.
            float snappedBeat = microtimingEnabled ? Mathf.Max(0f, beat) : Snap(beat);
            int pitch = PitchFromLocalY(local.y);
            if (scaleSnapEnabled)
            {
                pitch = SnapPitchToCMajor(pitch);
            }

            // The disabled-layer check comes before SaveUndoSnapshot, so a refused click leaves no
            // empty undo entry.
            if (currentTool == BasicTool.Pencil || currentTool == BasicTool.Paint)
            {
                if (!midiLayerManager.GetSelectedLayer().isEnabled)
                {
                    AppendLog("[MIDI Layers] Layer disabled: " + midiLayerManager.GetSelectedLayer().layerName);
                    return;
                }

                // The snapshot is taken before the note is added, so undo returns to the state
                // without it.
                SaveUndoSnapshot();
                // A new note is one snap step long with velocity 100. IDs come from the
                // incrementing nextNoteId counter, so each note gets its own ID.
                LayerMidiNoteData note = new LayerMidiNoteData
                {
                    noteId = nextNoteId++,
                    startBeat = Mathf.Max(0f, snappedBeat),
                    durationBeats = snapBeats,
                    pitch = pitch,
                    velocity = 100
                };
                notes.Add(note);
                SelectOnly(note);
                AppendLog("Note created: " + PitchName(pitch) + " beat " + snappedBeat.ToString("0.###", CultureInfo.InvariantCulture));

                // Paint adds a clone one snap step later. The clone is added to the selection and
                // becomes the active note. For example, with a 0.25 snap at beat 4, notes land at
                // 4 and 4.25, and both are selected.
                if (currentTool == BasicTool.Paint)
                {
                    LayerMidiNoteData next = note.Clone();
                    next.noteId = nextNoteId++;
                    next.startBeat += snapBeats;
                    notes.Add(next);
                    selectedNoteIds.Add(next.noteId);
                    selectedNote = next;
                    AppendLog("Paint created a repeated note.");
                }
            }
            else if (currentTool == BasicTool.Select || currentTool == BasicTool.Move || currentTool == BasicTool.Resize)
            {
                // For these tools, a click on empty grid clears the selection and moves the
                // playhead instead of editing.
                ClearSelection();
                playheadBeat = Mathf.Max(0f, snappedBeat);
                AppendLog("Playhead beat " + playheadBeat.ToString("0.###", CultureInfo.InvariantCulture));
            }
            else if (currentTool == BasicTool.Zoom)
            {
                // The right button zooms out and any other button zooms in. Both paths return
                // before the RefreshAll at the end.
                if (pointer.button == PointerEventData.InputButton.Right)
                {
                    ZoomOut();
                    return;
                }

                ZoomIn();
                return;
            }

            RefreshAll();
        }

        /// <summary>
        /// Updates the selection first, then applies the tool. Erase, Slice, Mute and Velocity each
        /// take a snapshot, edit, refresh fully and return. Any other tool only refreshes the
        /// status text, leaving drags to the drag handlers.
        /// </summary>
        private void OnNotePointerDown(LayerMidiNoteData note, BaseEventData data)
        {
            // The cast uses as, so pointer can be null. Only the Velocity branch needs it, and
            // that branch checks for null.
            PointerEventData pointer = data as PointerEventData;
            // Shift toggles the note's membership in the selection but still makes it the active
            // note, even when it was just removed.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                selectedNote = note;
                if (selectedNoteIds.Contains(note.noteId))
                {
                    selectedNoteIds.Remove(note.noteId);
                }
                else
                {
                    selectedNoteIds.Add(note.noteId);
                }
            }
            else if (!IsSelected(note))
            {
                SelectOnly(note);
            }
            else
            {
                selectedNote = note;
            }

            if (currentTool == BasicTool.Erase)
            {
                // Erase removes only the clicked note, not the rest of the selection, and clears
                // the active note.
                SaveUndoSnapshot();
                notes.Remove(note);
                selectedNote = null;
                selectedNoteIds.Remove(note.noteId);
                AppendLog("Note erased.");
                RefreshAll();
                return;
            }

            if (currentTool == BasicTool.Slice)
            {
                SaveUndoSnapshot();
                CutNote(note);
                RefreshAll();
                return;
            }

            if (currentTool == BasicTool.Mute)
            {
                SaveUndoSnapshot();
                // Each selected note's mute is flipped on its own, so a mixed selection swaps
                // states rather than all ending up the same.
                foreach (LayerMidiNoteData selected in GetEditableSelection())
                {
                    selected.muted = !selected.muted;
                }
                AppendLog("Mute toggled for selected note(s).");
                RefreshAll();
                return;
            }

            if (currentTool == BasicTool.Velocity && pointer != null)
            {
                SaveUndoSnapshot();
                // Unity screen y grows upward, so the bottom of the screen gives 1 and the top
                // gives 0. Max(1, height) guards against dividing by zero. For example, a height
                // of 1000 and y = 250 give 0.75, then Lerp(20, 127, 0.75) = 100.25, which rounds
                // to velocity 100.
                float normalized = Mathf.Clamp01(1f - pointer.position.y / Mathf.Max(1f, Screen.height));
                note.velocity = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(20f, 127f, normalized)), 1, 127);
                AppendLog("Velocity edited: " + note.velocity + ".");
                RefreshAll();
                return;
            }

            RefreshStatus();
        }

        private void OnNotePointerClick(LayerMidiNoteData note, BaseEventData data)
        {
            // A drag in progress has its own end-drag handling, so the click that ends it does
            // nothing here.
            if (dragNote != null)
            {
                return;
            }

            if (currentTool == BasicTool.Select || currentTool == BasicTool.Move || currentTool == BasicTool.Resize)
            {
                RefreshAll();
            }
        }

        /// <summary>
        /// Prepares a drag. It selects the note if needed, and with Alt it duplicates the note and
        /// drags the copy while the original stays in place. It records the start values that
        /// OnNoteDrag measures from, and it decides between moving, resizing the right edge and
        /// resizing the left edge from the tool and where the press landed.
        /// </summary>
        private void OnNoteBeginDrag(LayerMidiNoteData note, RectTransform noteRect, BaseEventData data)
        {
            if (!IsSelected(note))
            {
                SelectOnly(note);
            }

            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                SaveUndoSnapshot();
                LayerMidiNoteData copy = note.Clone();
                copy.noteId = nextNoteId++;
                notes.Add(copy);
                SelectOnly(copy);
                note = copy;
                AppendLog("Alt+Drag duplicate.");
            }
            else
            {
                SaveUndoSnapshot();
            }

            // This is a direct cast, so the event data must be a PointerEventData.
            PointerEventData pointerEvent = (PointerEventData)data;
            selectedNote = note;
            dragNote = note;
            dragVisualRect = noteRect;
            // The original height is stored because UpdateDraggedNoteVisual changes only the width
            // and keeps this height.
            dragVisualStartSize = noteRect != null ? noteRect.sizeDelta : Vector2.zero;
            dragStartBeat = note.startBeat;
            dragStartDuration = note.durationBeats;
            dragStartPitch = note.pitch;
            // dragStartLocal is the anchor for the whole drag. Each drag event measures its delta
            // from here, not from the previous event.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(gridRoot, pointerEvent.position, null, out dragStartLocal);
            // This uses the same x and width formula as the drawn note, including the 10 px
            // minimum, with a 12 px handle zone at each edge. For example, a note at beat 2 with
            // duration 1, view start 0 and 40 px per beat has x = 80 and width 40. Left handle
            // hits are at x ≤ 92 and right handle hits at x ≥ 108.
            float x = (note.startBeat - viewStartBeat) * PixelsPerBeat;
            float width = Mathf.Max(10f, note.durationBeats * PixelsPerBeat);
            bool nearLeftEdge = dragStartLocal.x <= x + 12f;
            bool nearRightEdge = dragStartLocal.x >= x + width - 12f;
            // The Resize tool resizes from the left edge near the left handle and from the right
            // edge elsewhere. The Select tool resizes only near the right edge. Move always moves,
            // and other tools fall through to moving.
            dragResizeLeft = currentTool == BasicTool.Resize && nearLeftEdge;
            dragResize = currentTool == BasicTool.Resize || (currentTool == BasicTool.Select && nearRightEdge);
            if (currentTool == BasicTool.Move)
            {
                dragResize = false;
                dragResizeLeft = false;
            }
        }

        /// <summary>
        /// Recomputes the dragged note from the stored start values plus the total pointer delta.
        /// Because snapping is applied to the absolute result each time, small moves cannot
        /// accumulate rounding errors.
        /// </summary>
        private void OnNoteDrag(BaseEventData data)
        {
            if (dragNote == null)
            {
                return;
            }

            PointerEventData pointerEvent = (PointerEventData)data;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(gridRoot, pointerEvent.position, null, out local);
            Vector2 delta = local - dragStartLocal;
            float beatDelta = delta.x / PixelsPerBeat;
            // Local y grows upward, so dragging up raises the pitch. For example, with a row
            // height of 20, moving 45 px up gives RoundToInt(2.25) = 2 semitones.
            int pitchDelta = Mathf.RoundToInt(delta.y / RowHeight);

            if (dragResizeLeft)
            {
                // Left-edge resize keeps the original end fixed and caps the start 1/32 beat
                // before it. For example, with start 1 and duration 2 (end 3), dragging to 3.5
                // gives start 2.96875 and duration 0.03125.
                float snappedStart = microtimingEnabled ? Mathf.Max(0f, dragStartBeat + beatDelta) : Mathf.Max(0f, Snap(dragStartBeat + beatDelta));
                float dragStartEnd = dragStartBeat + dragStartDuration;
                dragNote.startBeat = Mathf.Min(snappedStart, dragStartEnd - 0.03125f);
                dragNote.durationBeats = Mathf.Max(0.03125f, dragStartEnd - dragNote.startBeat);
            }
            else if (dragResize)
            {
                float rawDuration = dragStartDuration + beatDelta;
                // Right-edge resize changes only the duration, with a floor of 1/32 beat.
                dragNote.durationBeats = Mathf.Max(0.03125f, microtimingEnabled ? rawDuration : Snap(rawDuration));
            }
            else
            {
                dragNote.startBeat = Mathf.Max(0f, microtimingEnabled ? dragStartBeat + beatDelta : Snap(dragStartBeat + beatDelta));
                // The pitch is clamped to the playable range before scale snapping is applied.
                dragNote.pitch = Mathf.Clamp(dragStartPitch + pitchDelta, lowestMidiNote, highestMidiNote);
                if (scaleSnapEnabled)
                {
                    dragNote.pitch = SnapPitchToCMajor(dragNote.pitch);
                }
            }

            // During a drag only the dragged note's rectangle and the status text are updated. The
            // full RefreshAll waits until the drag ends.
            UpdateDraggedNoteVisual();
            RefreshStatus();
        }

        /// <summary>
        /// Left-edge resizes also have dragResize set, so they log "Duration edited." too. Clearing
        /// dragNote lets OnNotePointerClick respond again.
        /// </summary>
        private void OnNoteEndDrag()
        {
            if (dragNote != null)
            {
                AppendLog(dragResize ? "Duration edited." : "Note dragged.");
            }
            dragNote = null;
            dragVisualRect = null;
            dragResize = false;
            dragResizeLeft = false;
            RefreshAll();
        }


        /// <summary>
        /// Repositions the dragged note's rectangle using the grid's row layout. At least 12 rows
        /// are visible, and the top row is highestMidiNote minus the scroll. The pitch is clamped
        /// into the visible rows, so dragging past the view pins the note to the edge row. For
        /// example, with highest 127 and scroll 60, the top pitch is 67, and pitch 64 lands on row
        /// 3.
        /// </summary>
        private void UpdateDraggedNoteVisual()
        {
            if (dragVisualRect == null || dragNote == null)
            {
                return;
            }

            int rows = Mathf.Max(12, Mathf.FloorToInt((GridHeight - RulerHeight) / RowHeight));
            int startPitch = Mathf.Clamp(highestMidiNote - pitchScrollSemitones, lowestMidiNote, highestMidiNote);
            int endPitch = Mathf.Max(lowestMidiNote, startPitch - rows + 1);
            float x = (dragNote.startBeat - viewStartBeat) * PixelsPerBeat;
            float width = Mathf.Max(10f, dragNote.durationBeats * PixelsPerBeat);
            int row = startPitch - Mathf.Clamp(dragNote.pitch, endPitch, startPitch);
            float y = RulerHeight + RowHeight * row + 1f;
            // y is measured downward from the top, hence the negative anchored y.
            dragVisualRect.anchoredPosition = new Vector2(x, -y);
            dragVisualRect.sizeDelta = new Vector2(width, dragVisualStartSize.y);
        }

        /// <summary>
        /// Splits a note at its snapped midpoint, and only when it is longer than 1.5 snap steps.
        /// The tail is a clone, so it keeps pitch, velocity and the other per-note values, gets a
        /// new ID, and becomes the only selected note.
        /// </summary>
        private void CutNote(LayerMidiNoteData note)
        {
            if (note.durationBeats <= snapBeats * 1.5f)
            {
                AppendLog("Slice: note is too short.");
                return;
            }

            // The original duration is saved before the head is shortened, because the tail's
            // length is computed from it.
            float originalDuration = note.durationBeats;
            float first = Snap(note.durationBeats * 0.5f);
            note.durationBeats = first;
            LayerMidiNoteData tail = note.Clone();
            tail.noteId = nextNoteId++;
            tail.startBeat = note.startBeat + first;
            tail.durationBeats = Mathf.Max(0.03125f, originalDuration - first);
            notes.Add(tail);
            SelectOnly(tail);
            AppendLog("Note sliced in two.");
        }

        private void OnScreenHorizontalScroll(float value)
        {
            // The slider value 0–1 moves the content left by that fraction of its width beyond
            // 1600 px. Content that is narrower gets an offset of 0.
            float maxWidthPixels = Mathf.Max(0f, ContentWidth - 1600f);
            contentRoot.anchoredPosition = new Vector2(-value * maxWidthPixels, contentRoot.anchoredPosition.y);
        }

        private void OnScreenVerticalScroll(float value)
        {
            float maxHeightPixels = Mathf.Max(0f, ContentHeight - 900f);
            // Positive values move the content up by that fraction of its height beyond 900 px.
            contentRoot.anchoredPosition = new Vector2(contentRoot.anchoredPosition.x, value * maxHeightPixels);
        }

        private void OnGridHorizontalScroll(float value)
        {
            // The value is clamped to 0–1 and scaled by the furthest start beat the piano roll
            // allows.
            viewStartBeat = Mathf.Clamp01(value) * PianoRollMaxViewStartBeat();
            RefreshAll();
        }

        private void OnGridVerticalScroll(float value)
        {
            // The maximum scroll is the number of pitches minus the visible rows. For example,
            // pitches 0–127 (128 notes) with 24 visible rows give 104.
            int maxScroll = Mathf.Max(0, highestMidiNote - lowestMidiNote + 1 - Mathf.Max(12, Mathf.FloorToInt((GridHeight - RulerHeight) / RowHeight)));
            pitchScrollSemitones = Mathf.RoundToInt(value * maxScroll);
            RefreshAll();
        }

        /// <summary>
        /// Handles at most one shortcut per frame: the first matching key runs and the method
        /// returns. GetKeyDown fires once per press, so held keys do not repeat. Command counts as
        /// Ctrl, so the same shortcuts work with either key.
        /// </summary>
        private void HandleKeyboard()
        {
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);

            if (ctrl && Input.GetKeyDown(KeyCode.Z))
            {
                Undo();
                return;
            }

            if (ctrl && Input.GetKeyDown(KeyCode.Y))
            {
                Redo();
                return;
            }

            if (ctrl && Input.GetKeyDown(KeyCode.X))
            {
                CutSelection();
                return;
            }

            if (ctrl && Input.GetKeyDown(KeyCode.C))
            {
                CopySelection();
                return;
            }

            if (ctrl && Input.GetKeyDown(KeyCode.V))
            {
                PasteClipboard();
                return;
            }

            if (ctrl && Input.GetKeyDown(KeyCode.D))
            {
                DuplicateSelected();
                return;
            }

            if (ctrl && Input.GetKeyDown(KeyCode.A))
            {
                SelectAll();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Space))
            {
                Play();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Delete))
            {
                DeleteSelected();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Alpha1))
            {
                ToolSelect();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Alpha2))
            {
                ToolPencil();
            }
        }

        /// <summary>
        /// Returns true only when the engine is initialized and reports a non-negative position
        /// that differs from the cached one. In that case it converts the position to a beat for
        /// the playhead. An unchanged position returns false, so callers can skip redrawing.
        /// </summary>
        private bool SyncPlayheadFromEngine()
        {
            DawcitoAudioManager manager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (manager == null || !manager.IsInitialized)
            {
                return false;
            }

            long positionSamples = manager.GetTimelinePositionSamples();
            if (positionSamples < 0 || positionSamples == lastEnginePosition)
            {
                return false;
            }

            lastEnginePosition = positionSamples;
            playheadBeat = SampleToBeat(positionSamples);
            return true;
        }

        /// <summary>
        /// Reuses the assigned manager, then the singleton, and only otherwise creates one. The new
        /// GameObject is kept inactive while the component is added, so Unity defers Awake until
        /// activation. The two auto-start flags are therefore already false when Awake runs.
        /// </summary>
        private DawcitoAudioManager EnsureAudioManager()
        {
            if (audioManager != null)
            {
                return audioManager;
            }

            audioManager = DawcitoAudioManager.Instance;
            if (audioManager != null)
            {
                return audioManager;
            }

            GameObject managerObject = new GameObject("DawcitoAudioManager");
            managerObject.SetActive(false);
            audioManager = managerObject.AddComponent<DawcitoAudioManager>();
            audioManager.initializeOnAwake = false;
            audioManager.startAudioOnAwake = false;
            managerObject.SetActive(true);
            return audioManager;
        }

        /// <summary>
        /// Prefers defaultVst3Path when it exists as either a file or a folder. Otherwise it
        /// returns the first *.vst3 entry at the top level of vst3ScanPath, in whatever order the
        /// file system enumerates. It returns an empty string when nothing is found.
        /// </summary>
        private string ResolveVst3Path()
        {
            if (!string.IsNullOrWhiteSpace(defaultVst3Path))
            {
                if (File.Exists(defaultVst3Path) || Directory.Exists(defaultVst3Path))
                {
                    return defaultVst3Path;
                }
            }

            if (string.IsNullOrWhiteSpace(vst3ScanPath) || !Directory.Exists(vst3ScanPath))
            {
                return string.Empty;
            }

            foreach (string path in Directory.EnumerateFileSystemEntries(vst3ScanPath, "*.vst3", SearchOption.TopDirectoryOnly))
            {
                return path;
            }

            return string.Empty;
        }

        private int SelectedOrDefaultRootNote()
        {
            return selectedNote != null ? selectedNote.pitch : defaultInstrumentRootNote;
        }

        private string OpenInstrumentPathDialog(string title)
        {
            // An empty result with an error is logged. An empty result without an error is
            // returned silently.
            string path = RuntimeFileDialog.OpenInstrumentFile(title, instrumentsRootPath);
            if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError))
            {
                AppendLog(title + " dialog FAIL: " + RuntimeFileDialog.LastError);
            }
            return path;
        }

        private string OpenAudioPathDialog(string title)
        {
            // The dialog starts in the folder of the default instrument when one is set, and in
            // Application.dataPath otherwise.
            string initialDir = !string.IsNullOrWhiteSpace(defaultInstrumentPath)
                ? Path.GetDirectoryName(defaultInstrumentPath)
                : Application.dataPath;
            string path = RuntimeFileDialog.OpenAudioFile(title, initialDir);
            if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(RuntimeFileDialog.LastError))
            {
                AppendLog(title + " dialog FAIL: " + RuntimeFileDialog.LastError);
            }
            return path;
        }

        /// <summary>
        /// Only .wav files are parsed, and the extension is lowercased so ".WAV" matches too. Any
        /// other extension gets placeholder info: 44100 Hz, 2 channels and zero length.
        /// </summary>
        private static WavFileInfo ReadAudioFileInfo(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".wav")
            {
                return ReadWavInfo(path);
            }

            return new WavFileInfo
            {
                sampleRate = 44100,
                channels = 2,
                sampleFrames = 0,
                durationSeconds = 0.0
            };
        }

        /// <summary>
        /// Builds real peaks only for audio clips whose file exists and parses as a supported WAV.
        /// Every other case, including a failed parse, uses the fallback preview.
        /// </summary>
        private void BuildWaveformPreview(TrackAreaClipData clip)
        {
            if (clip == null)
            {
                return;
            }

            float[] leftPeaks;
            float[] rightPeaks;
            if (clip.kind == TrackAreaClipKind.Audio && !string.IsNullOrWhiteSpace(clip.audioFilePath) && File.Exists(clip.audioFilePath) && TryBuildWavPeaks(clip.audioFilePath, out leftPeaks, out rightPeaks))
            {
                clip.leftWaveformPeaks = leftPeaks;
                clip.rightWaveformPeaks = rightPeaks;
                return;
            }

            BuildFallbackWaveformPreview(clip);
        }

        /// <summary>
        /// Walks the RIFF chunks to find "fmt " and "data", then fills one left and one right peak
        /// per bar. Any exception, such as a truncated file, resets both arrays to null and returns
        /// false.
        /// </summary>
        private static bool TryBuildWavPeaks(string path, out float[] leftPeaks, out float[] rightPeaks)
        {
            leftPeaks = null;
            rightPeaks = null;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (ReadAscii(reader, 4) != "RIFF")
                    {
                        return false;
                    }

                    // Skips the RIFF size field; the chunk walk relies on the stream length
                    // instead.
                    reader.ReadUInt32();
                    if (ReadAscii(reader, 4) != "WAVE")
                    {
                        return false;
                    }

                    ushort audioFormat = 0;
                    ushort channels = 0;
                    ushort bitsPerSample = 0;
                    ushort blockAlign = 0;
                    long dataStart = 0;
                    long dataSize = 0;
                    // Each chunk has an 8-byte header. next is taken before the body is read, so
                    // the jump does not depend on how much was read. Odd-sized chunks carry a pad
                    // byte, so a size of 17 skips 18 bytes.
                    while (stream.Position + 8 <= stream.Length)
                    {
                        string id = ReadAscii(reader, 4);
                        uint size = reader.ReadUInt32();
                        long next = stream.Position;
                        if (id == "fmt ")
                        {
                            audioFormat = reader.ReadUInt16();
                            channels = reader.ReadUInt16();
                            // The two skipped fields are the sample rate and the byte rate, which
                            // are not needed for peaks.
                            reader.ReadUInt32();
                            reader.ReadUInt32();
                            blockAlign = reader.ReadUInt16();
                            bitsPerSample = reader.ReadUInt16();
                        }
                        else if (id == "data")
                        {
                            dataStart = stream.Position;
                            dataSize = size;
                        }
                        stream.Position = next + size + (size % 2u);
                    }

                    // Formats 1 and 3 are integer PCM and IEEE float. Both a format chunk and a
                    // non-empty data chunk must have been found.
                    bool supportedFormat = (audioFormat == 1 || audioFormat == 3) && channels > 0 && IsSupportedWaveBitDepth(audioFormat, bitsPerSample) && blockAlign > 0 && dataStart > 0 && dataSize > 0;
                    if (!supportedFormat)
                    {
                        return false;
                    }

                    // For example, 176400 data bytes with a block align of 4 give 44100 frames.
                    long frameCount = dataSize / blockAlign;
                    if (frameCount <= 0)
                    {
                        return false;
                    }

                    leftPeaks = new float[TrackAreaWaveformBars];
                    rightPeaks = new float[TrackAreaWaveformBars];
                    for (int bar = 0; bar < TrackAreaWaveformBars; bar++)
                    {
                        // Multiplying before dividing spreads the frames evenly over the bars.
                        // Each bar reads about 48 evenly spaced frames instead of every frame. For
                        // example, a 441-frame bar gives step 9, which reads 49 frames.
                        long start = frameCount * bar / TrackAreaWaveformBars;
                        long end = frameCount * (bar + 1) / TrackAreaWaveformBars;
                        long span = Math.Max(1L, end - start);
                        long step = Math.Max(1L, span / 48L);
                        float leftMax = 0f;
                        float rightMax = 0f;
                        for (long frame = start; frame < end; frame += step)
                        {
                            // Each sampled frame is read by seeking directly to it. Only the first
                            // two channels are read, and mono uses the same sample for both sides.
                            stream.Position = dataStart + frame * blockAlign;
                            float leftSample = ReadWaveSample(reader, audioFormat, bitsPerSample);
                            float rightSample = channels > 1 ? ReadWaveSample(reader, audioFormat, bitsPerSample) : leftSample;
                            leftMax = Mathf.Max(leftMax, Mathf.Abs(leftSample));
                            rightMax = Mathf.Max(rightMax, Mathf.Abs(rightSample));
                        }
                        leftPeaks[bar] = Mathf.Clamp01(leftMax);
                        rightPeaks[bar] = Mathf.Clamp01(rightMax);
                    }
                    return true;
                }
            }
            catch
            {
                leftPeaks = null;
                rightPeaks = null;
                return false;
            }
        }

        /// <summary>
        /// Float data is accepted only as 32-bit. PCM is accepted at 8, 16, 24 or 32 bits.
        /// </summary>
        private static bool IsSupportedWaveBitDepth(ushort audioFormat, ushort bitsPerSample)
        {
            if (audioFormat == 3)
            {
                return bitsPerSample == 32;
            }

            return bitsPerSample == 8 || bitsPerSample == 16 || bitsPerSample == 24 || bitsPerSample == 32;
        }

        /// <summary>
        /// Converts one sample to roughly −1 to 1. 8-bit data is unsigned and centred on 128, so 0
        /// gives −1 and 255 gives 0.992. 16-bit and 32-bit values are signed and divided by 2^15
        /// and 2^31.
        /// </summary>
        private static float ReadWaveSample(BinaryReader reader, ushort audioFormat, ushort bitsPerSample)
        {
            if (audioFormat == 3 && bitsPerSample == 32)
            {
                return Mathf.Clamp(reader.ReadSingle(), -1f, 1f);
            }

            if (bitsPerSample == 8)
            {
                return (reader.ReadByte() - 128) / 128f;
            }

            if (bitsPerSample == 16)
            {
                return reader.ReadInt16() / 32768f;
            }

            if (bitsPerSample == 24)
            {
                int b0 = reader.ReadByte();
                int b1 = reader.ReadByte();
                int b2 = reader.ReadByte();
                // The three bytes are little-endian. Bit 23 is the sign, so the top byte is filled
                // to extend the sign. For example, bytes 00 00 80 give −8388608, which maps to −1.
                int value = b0 | (b1 << 8) | (b2 << 16);
                if ((value & 0x00800000) != 0)
                {
                    value |= unchecked((int)0xFF000000);
                }
                return Mathf.Clamp(value / 8388608f, -1f, 1f);
            }

            if (bitsPerSample == 32)
            {
                return Mathf.Clamp(reader.ReadInt32() / 2147483648f, -1f, 1f);
            }

            // Reached only for depths that IsSupportedWaveBitDepth already rejects before peak
            // reading.
            return 0f;
        }
    }
}
