/*
 * Keeps an in-memory list of timeline clips and runs fixed editing steps on it: move, split, trim,
 * fade, snap, loop, zoom and seek. Every step changes the clip list or the shared transport, zoom
 * and loop fields, sets its checklist flag, and writes a log line. Each log line rebuilds the
 * whole UI through RefreshAllPanels, which redraws the timeline from the clip list. Seek and
 * playback turn the playhead beat into a sample position and pass it to DawcitoAudioManager, but
 * only when that manager exists and is initialized. Start must build the UI before any drawing;
 * until then, drawing and text updates are skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using DAWCito.Audio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DAWCito.Diagnostics
{
    /// <summary>
    /// Timeline/arranger.
    /// </summary>
    public sealed class TimelineEditingFase3TestController : MonoBehaviour
    {
        /// <summary>
        /// Size of the visible log; AppendLog drops the oldest lines once the queue grows past this
        /// count.
        /// </summary>
        private const int MaxLogLines = 32;
        /// <summary>
        /// Pixel size of the timeline panel in canvas units. DrawTimeline widens its background
        /// past this when the zoomed content needs more room, and the panel's RectMask2D crops
        /// whatever overflows.
        /// </summary>
        private const float TimelineWidth = 1040f;
        private const float TimelineHeight = 400f;
        /// <summary>
        /// The beat grid begins this many pixels from the left edge, leaving room for track names.
        /// Every beat-to-x conversion adds this offset.
        /// </summary>
        private const float TrackLabelWidth = 126f;
        private const float RulerHeight = 34f;
        /// <summary>
        /// Number of track rows drawn. Clip trackIndex values from 0 to 3 fall inside a row, and
        /// TrackName has a name for each of them.
        /// </summary>
        private const int TrackCount = 4;

        [Header("Fase 3 Timeline")]
        public double bpm = 120.0;
        public int sampleRate = 48000;
        public float horizontalZoom = 1f;
        public float verticalZoom = 1f;
        /// <summary>
        /// Grid step in beats for SnapBeat. A value of zero or below turns snapping off inside
        /// SnapBeat, whatever snapEnabled says.
        /// </summary>
        public float snapDivisionBeats = 0.25f;
        public bool snapEnabled = true;
        public bool loopEnabled = true;
        /// <summary>
        /// The loop region spans loopStartBeat to loopEndBeat. BuildDemoArrangement resets it to 2
        /// to 8, and SetLoopRegion sets it to 2 to 10.
        /// </summary>
        public float loopStartBeat = 2f;
        public float loopEndBeat = 8f;
        /// <summary>
        /// Position of the yellow playhead line. SeekToSelection changes it, and playback requests
        /// read it to get the sample position.
        /// </summary>
        public float playheadBeat = 0f;

        /// <summary>
        /// Timestamped log lines, oldest first, capped at MaxLogLines.
        /// </summary>
        private readonly Queue<string> logLines = new Queue<string>();
        /// <summary>
        /// The arrangement model that DrawTimeline renders. List order matters, because FindClip
        /// returns the first clip of a given kind.
        /// </summary>
        private readonly List<TimelineClipModel> clips = new List<TimelineClipModel>();
        /// <summary>
        /// Counter for clip ids, which also make the clip GameObject names unique.
        /// BuildDemoArrangement resets it to 1000, so the demo clips get ids 1000 to 1003 and the
        /// first split part gets 1004.
        /// </summary>
        private int nextClipId = 1000;

        /// <summary>
        /// A single region on a track, measured in beats. Fade lengths are stored in beats and only
        /// drawn, never applied to audio.
        /// </summary>
        [Serializable]
        private sealed class TimelineClipModel
        {
            public int clipId;
            public string name = "Clip";
            public TimelineClipKind kind;
            public int trackIndex;
            public float startBeat;
            public float durationBeats = 1f;
            public float fadeInBeats;
            public float fadeOutBeats;
            public Color color = Color.white;

            /// <summary>
            /// The end beat is derived, so it is never stored. Changing startBeat moves the whole
            /// clip, and changing durationBeats moves only its end.
            /// </summary>
            public float EndBeat => startBeat + durationBeats;
        }

        private enum TimelineClipKind
        {
            Midi,
            Audio,
            PluginMidi,
            Automation
        }

        /// <summary>
        /// UI references created by EnsureUI. They stay null until then, so RefreshAllPanels checks
        /// each one before writing.
        /// </summary>
        private RectTransform timelineRoot;
        private Text workflowText;
        private Text checklistText;
        private Text statusText;
        private Text logText;
        private Text rulerText;

        /// <summary>
        /// Checklist flags shown by RefreshAllPanels. Each edit method sets its own flag, and
        /// BuildDemoArrangement resets most of them.
        /// </summary>
        private bool arrangerOk;
        private bool clipsOk;
        private bool moveOk;
        private bool cutOk;
        private bool trimOk;
        private bool fadeOk;
        private bool snapOk;
        private bool loopOk;
        private bool zoomOk;
        private bool seekOk;
        private bool playbackOk;

        /// <summary>
        /// The camera, event system and UI must exist before BuildDemoArrangement runs, because
        /// building the arrangement logs and redraws into timelineRoot.
        /// </summary>
        private void Start()
        {
            EnsureCamera();
            EnsureEventSystem();
            EnsureUI();
            BuildDemoArrangement();

            AppendLog("testfase3 ready.");
            AppendLog("Fase 3 target: arranger visual, editable clips, snap/grid, loop, zoom and play from any position.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Each function key F1 to F10 calls the same method as the matching on-screen button.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1)) RunFullTimelineTest();
            if (Input.GetKeyDown(KeyCode.F2)) MoveFirstClip();
            if (Input.GetKeyDown(KeyCode.F3)) CutFirstClip();
            if (Input.GetKeyDown(KeyCode.F4)) TrimAudioClip();
            if (Input.GetKeyDown(KeyCode.F5)) ApplyFadeToAudioClip();
            if (Input.GetKeyDown(KeyCode.F6)) ToggleSnapGrid();
            if (Input.GetKeyDown(KeyCode.F7)) SetLoopRegion();
            if (Input.GetKeyDown(KeyCode.F8)) ZoomTimeline();
            if (Input.GetKeyDown(KeyCode.F9)) SeekToSelection();
            if (Input.GetKeyDown(KeyCode.F10)) SimulatePlaybackFromPlayhead();
        }

        /// <summary>
        /// Replaces every clip with four demo clips, one per track, and restores the playhead and
        /// loop. This makes repeated test runs start from the same state.
        /// </summary>
        public void BuildDemoArrangement()
        {
            clips.Clear();
            nextClipId = 1000;

            AddClip("MIDI Chords", TimelineClipKind.Midi, 0, 0f, 4f, new Color(0.34f, 0.68f, 1f, 1f));
            AddClip("Audio Loop", TimelineClipKind.Audio, 1, 1f, 6f, new Color(0.38f, 0.92f, 0.62f, 1f));
            AddClip("VST3 Lead", TimelineClipKind.PluginMidi, 2, 4f, 4f, new Color(1f, 0.67f, 0.28f, 1f));
            AddClip("Automation", TimelineClipKind.Automation, 3, 2f, 8f, new Color(0.96f, 0.45f, 0.86f, 1f));

            playheadBeat = 0f;
            loopStartBeat = 2f;
            loopEndBeat = 8f;
            loopEnabled = true;

            // Creating the arranger counts as the first two checks. The snap and loop flags copy
            // their current settings, and all edit flags start unchecked.
            arrangerOk = true;
            clipsOk = true;
            moveOk = false;
            cutOk = false;
            trimOk = false;
            fadeOk = false;
            snapOk = snapEnabled;
            loopOk = loopEnabled;
            zoomOk = false;
            seekOk = false;
            playbackOk = false;

            AppendLog("Demo arranger created with MIDI, audio, VST3 MIDI and automation lanes.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Moves the first MIDI clip later by 1.37 beats, snapping the result when snap is on. The
        /// odd offset means the snap has a visible effect: from beat 0 the request is 1.37, and
        /// with a 0.25 grid 1.37 / 0.25 = 5.48, which rounds to 5, giving beat 1.25.
        /// </summary>
        public void MoveFirstClip()
        {
            TimelineClipModel clip = FindClip(TimelineClipKind.Midi);
            if (clip == null)
            {
                AppendLog("Move failed: no MIDI clip.");
                return;
            }

            float requested = clip.startBeat + 1.37f;
            clip.startBeat = snapEnabled ? SnapBeat(requested) : requested;
            moveOk = true;
            AppendLog("Move clip: MIDI Chords requested beat " + requested.ToString("0.###", CultureInfo.InvariantCulture) + ", final beat " + clip.startBeat.ToString("0.###", CultureInfo.InvariantCulture) + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Splits the first MIDI clip at its midpoint. The original clip keeps the left part, and a
        /// new clip holding the right part is appended. Clips of 0.75 beats or less are refused, so
        /// both halves can keep the 0.25-beat minimum.
        /// </summary>
        public void CutFirstClip()
        {
            TimelineClipModel source = FindClip(TimelineClipKind.Midi);
            if (source == null || source.durationBeats <= 0.75f)
            {
                AppendLog("Cut failed: clip is too short.");
                return;
            }

            // Worked example after the move: start 1.25 plus half of 4 gives cut 3.25. This is
            // already on the 0.25 grid, so the left part lasts 2 beats and the right part runs
            // from 3.25 to 5.25, also 2 beats.
            float cutBeat = source.startBeat + (source.durationBeats * 0.5f);
            cutBeat = snapEnabled ? SnapBeat(cutBeat) : cutBeat;
            // If snapping pushes the cut onto or past an edge, the 0.25 minimum keeps both parts
            // from reaching zero length. In that case the two parts can overlap or extend past the
            // original end.
            float leftDuration = Mathf.Max(0.25f, cutBeat - source.startBeat);
            float rightDuration = Mathf.Max(0.25f, source.EndBeat - cutBeat);

            // The right part copies the source's kind, track and fades, and gets a darker color so
            // the two parts look different.
            source.durationBeats = leftDuration;
            TimelineClipModel right = new TimelineClipModel
            {
                clipId = nextClipId++,
                name = source.name + " B",
                kind = source.kind,
                trackIndex = source.trackIndex,
                startBeat = cutBeat,
                durationBeats = rightDuration,
                fadeInBeats = source.fadeInBeats,
                fadeOutBeats = source.fadeOutBeats,
                color = Darken(source.color, 0.88f)
            };
            // The right part goes at the end of the list, so FindClip still returns the left part
            // as the first MIDI clip.
            clips.Add(right);

            cutOk = true;
            AppendLog("Cut clip at beat " + cutBeat.ToString("0.###", CultureInfo.InvariantCulture) + ": left/right regions created.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Cuts 0.5 beats from the start and 0.75 from the end of the first audio clip. For the
        /// demo clip at beat 1 lasting 6 beats, the start becomes 1.5 and the length 6 − 1.25 =
        /// 4.75, so the clip ends at 6.25 instead of 7.
        /// </summary>
        public void TrimAudioClip()
        {
            TimelineClipModel clip = FindClip(TimelineClipKind.Audio);
            if (clip == null)
            {
                AppendLog("Trim failed: no audio clip.");
                return;
            }

            float trimFromStart = 0.5f;
            float trimFromEnd = 0.75f;
            // Only the start is snapped. The length comes from the unsnapped trim amounts, so the
            // end beat can fall off the grid.
            clip.startBeat = snapEnabled ? SnapBeat(clip.startBeat + trimFromStart) : clip.startBeat + trimFromStart;
            // The length never drops below 0.5 beats, however many times the trim runs.
            clip.durationBeats = Mathf.Max(0.5f, clip.durationBeats - trimFromStart - trimFromEnd);
            trimOk = true;
            AppendLog("Trim audio clip: start moved by " + trimFromStart + " beat, end shortened by " + trimFromEnd + " beat.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Sets fixed fade lengths on the first audio clip. Repeating it gives the same result, and
        /// DrawClip draws the fades as shaded overlays.
        /// </summary>
        public void ApplyFadeToAudioClip()
        {
            TimelineClipModel clip = FindClip(TimelineClipKind.Audio);
            if (clip == null)
            {
                AppendLog("Fade failed: no audio clip.");
                return;
            }

            clip.fadeInBeats = 0.5f;
            clip.fadeOutBeats = 0.75f;
            fadeOk = true;
            AppendLog("Fade applied: audio clip fade-in 0.5 beat, fade-out 0.75 beat.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Flips the snap setting. Turning it on snaps every clip's start and length to the grid at
        /// once. Turning it off leaves the clips where they are.
        /// </summary>
        public void ToggleSnapGrid()
        {
            snapEnabled = !snapEnabled;
            if (snapEnabled)
            {
                foreach (TimelineClipModel clip in clips)
                {
                    clip.startBeat = SnapBeat(clip.startBeat);
                    // The length is snapped separately and kept at least one grid step. With a
                    // 0.25 grid, a length of 0.1 rounds to 0 and is raised to 0.25.
                    clip.durationBeats = Mathf.Max(snapDivisionBeats, SnapBeat(clip.durationBeats));
                }
            }

            snapOk = true;
            AppendLog("Snap/grid " + (snapEnabled ? "enabled" : "disabled") + ". Grid division: " + snapDivisionBeats.ToString("0.###", CultureInfo.InvariantCulture) + " beat.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Turns the loop on over beats 2 to 10. When snap is on, both ends are snapped, which with
        /// the default 0.25 grid leaves them unchanged.
        /// </summary>
        public void SetLoopRegion()
        {
            loopEnabled = true;
            loopStartBeat = snapEnabled ? SnapBeat(2f) : 2f;
            loopEndBeat = snapEnabled ? SnapBeat(10f) : 10f;
            loopOk = true;
            AppendLog("Loop region set from beat " + loopStartBeat.ToString("0.###", CultureInfo.InvariantCulture) + " to " + loopEndBeat.ToString("0.###", CultureInfo.InvariantCulture) + ".");
            RefreshAllPanels();
        }

        /// <summary>
        /// Each call raises both zoom levels one step and wraps them around. Horizontal goes 1 →
        /// 1.25 → 1.5 → 1.75, then 2.0 is past 1.75 and wraps to 0.85. Vertical goes 1 → 1.12 →
        /// 1.24, then 1.36 wraps to 0.9.
        /// </summary>
        public void ZoomTimeline()
        {
            horizontalZoom += 0.25f;
            if (horizontalZoom > 1.75f) horizontalZoom = 0.85f;
            verticalZoom += 0.12f;
            if (verticalZoom > 1.35f) verticalZoom = 0.9f;

            zoomOk = true;
            AppendLog("Zoom changed: horizontal " + horizontalZoom.ToString("0.##", CultureInfo.InvariantCulture) + "x, vertical " + verticalZoom.ToString("0.##", CultureInfo.InvariantCulture) + "x.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Moves the playhead to the start of the first plugin-MIDI clip, or to the first clip in
        /// the list when there is none, then asks the native transport to seek there without
        /// playing.
        /// </summary>
        public void SeekToSelection()
        {
            TimelineClipModel selected = FindClip(TimelineClipKind.PluginMidi) ?? FindFirstClip();
            if (selected == null)
            {
                AppendLog("Seek failed: no clip.");
                return;
            }

            // With the demo arrangement the plugin clip starts at beat 4. At 120 bpm and 48000 Hz
            // that is 4 × 0.5 s × 48000 = 96000 samples.
            playheadBeat = selected.startBeat;
            seekOk = true;
            long sample = BeatToSample(playheadBeat);
            TrySendTransportPosition(sample, false);
            AppendLog("Seek to beat " + playheadBeat.ToString("0.###", CultureInfo.InvariantCulture) + " -> sample " + sample + ". This becomes TransportEngine position.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Sends the current playhead as a seek followed by play. It does not check the playhead
        /// against the loop region or clip bounds.
        /// </summary>
        public void SimulatePlaybackFromPlayhead()
        {
            playbackOk = true;
            long sample = BeatToSample(playheadBeat);
            TrySendTransportPosition(sample, true);
            AppendLog("Playback request from beat " + playheadBeat.ToString("0.###", CultureInfo.InvariantCulture) + " / sample " + sample + ".");
            AppendLog("Expected engine path: Timeline edit data -> Transport seek -> Scheduler -> Sampler/VST3/AudioTrack -> Mixer.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Stopping the coroutine by name first means a second F1 press restarts the run instead of
        /// running two sequences side by side. Stopping by name works here because the coroutine is
        /// also started by name.
        /// </summary>
        public void RunFullTimelineTest()
        {
            StopCoroutine(nameof(RunFullTimelineTestRoutine));
            StartCoroutine(nameof(RunFullTimelineTestRoutine));
        }

        /// <summary>
        /// Runs every edit step in order on a fresh arrangement, waiting one frame between steps so
        /// each redraw shows before the next edit. Cut depends on move having run, because it cuts
        /// the clip at its moved position.
        /// </summary>
        private IEnumerator RunFullTimelineTestRoutine()
        {
            AppendLog("FULL FASE 3 TEST started.");
            BuildDemoArrangement();
            yield return null;
            MoveFirstClip();
            yield return null;
            CutFirstClip();
            yield return null;
            TrimAudioClip();
            yield return null;
            ApplyFadeToAudioClip();
            yield return null;
            // Snap is only toggled when it is off, because toggling when it is on would disable
            // it. Either way the snap check ends up marked.
            if (!snapEnabled)
            {
                ToggleSnapGrid();
                yield return null;
            }
            else
            {
                snapOk = true;
                AppendLog("Snap/grid already enabled.");
            }
            SetLoopRegion();
            yield return null;
            ZoomTimeline();
            yield return null;
            SeekToSelection();
            yield return null;
            SimulatePlaybackFromPlayhead();
            AppendLog("FULL FASE 3 TEST finished.");
            RefreshAllPanels();
        }

        /// <summary>
        /// Appends a clip with the next id. Fades start at zero.
        /// </summary>
        private void AddClip(string name, TimelineClipKind kind, int trackIndex, float startBeat, float durationBeats, Color color)
        {
            clips.Add(new TimelineClipModel
            {
                clipId = nextClipId++,
                name = name,
                kind = kind,
                trackIndex = trackIndex,
                startBeat = startBeat,
                durationBeats = durationBeats,
                color = color
            });
        }

        /// <summary>
        /// Rebuilds everything from the current state: the timeline graphics, the description, the
        /// checklist, the status block and the log text. AppendLog calls this after every entry, so
        /// one edit can trigger several full redraws.
        /// </summary>
        private void RefreshAllPanels()
        {
            DrawTimeline();

            if (workflowText != null)
            {
                workflowText.text =
                    "Que sucede en la Fase 3\n" +
                    "DAWCito empieza a sentirse como DAW porque aparece el arranger/timeline.\n" +
                    "Los clips se pueden mover, cortar, trim, aplicar fades y alinear al snap/grid.\n" +
                    "La region de loop define que rango repite el TransportEngine.\n" +
                    "Zoom horizontal/vertical cambia como se inspeccionan clips y tracks.\n" +
                    "Seek/Reproducir desde cualquier posicion convierte beat a samplePosition.\n" +
                    "Unity edita la vista y los datos; el audio real sigue en la DLL nativa.";
            }

            if (checklistText != null)
            {
                checklistText.text =
                    "Checklist\n" +
                    Check(arrangerOk, "Arranger/timeline visual") + "\n" +
                    Check(clipsOk, "Clips visibles") + "\n" +
                    Check(moveOk, "Clip moved") + "\n" +
                    Check(cutOk, "Cut/split") + "\n" +
                    Check(trimOk, "Trim") + "\n" +
                    Check(fadeOk, "Fade") + "\n" +
                    Check(snapOk, "Snap/grid") + "\n" +
                    Check(loopOk, "Loop region") + "\n" +
                    Check(zoomOk, "Zoom H/V") + "\n" +
                    Check(seekOk, "Seek position") + "\n" +
                    Check(playbackOk, "Playback request");
            }

            if (statusText != null)
            {
                statusText.text =
                    "TIMELINE STATUS\n" +
                    "bpm: " + bpm.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "sampleRate: " + sampleRate + "\n" +
                    "playhead beat: " + playheadBeat.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "playhead sample: " + BeatToSample(playheadBeat) + "\n" +
                    "snap: " + (snapEnabled ? "on" : "off") + " / " + snapDivisionBeats.ToString("0.###", CultureInfo.InvariantCulture) + " beat\n" +
                    "loop: " + (loopEnabled ? "on" : "off") + " " + loopStartBeat.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + loopEndBeat.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "zoom: H " + horizontalZoom.ToString("0.##", CultureInfo.InvariantCulture) + "x / V " + verticalZoom.ToString("0.##", CultureInfo.InvariantCulture) + "x\n" +
                    "clips: " + clips.Count;
            }

            // The log panel is rebuilt from the queue each time, oldest line first. Text that does
            // not fit is cut off at the bottom because verticalOverflow is set to Truncate.
            if (logText != null)
            {
                var b = new System.Text.StringBuilder();
                b.AppendLine("Visible detailed log");
                foreach (string line in logLines) b.AppendLine(line);
                logText.text = b.ToString();
            }
        }

        /// <summary>
        /// Destroys and recreates every timeline graphic from the model each time, in back-to-front
        /// order: background, grid, track rows, loop overlay, clips, then the playhead on top.
        /// </summary>
        private void DrawTimeline()
        {
            if (timelineRoot == null) return;

            ClearChildren(timelineRoot);
            // Zoom is turned into pixel sizes and kept within readable limits. At zoom 1 a track
            // is 72 px tall and a beat is 48 px wide. At horizontal zoom 1.75 a beat is 84 px, and
            // any zoom above about 1.79 stops at 86 px.
            float trackHeight = Mathf.Clamp(72f * verticalZoom, 58f, 96f);
            float pixelsPerBeat = Mathf.Clamp(48f * horizontalZoom, 38f, 86f);
            // Width needed for a 16-beat grid. At 48 px per beat that is 126 + 768 + 32 = 926, so
            // the panel's 1040 is used. At 84 px per beat it is 1502, and the mask crops the
            // overflow.
            float contentWidth = TrackLabelWidth + (16f * pixelsPerBeat) + 32f;

            RectTransform background = CreateTimelineLayer(timelineRoot, "TimelineBackground", Vector2.zero, new Vector2(Mathf.Max(TimelineWidth, contentWidth), TimelineHeight), new Color(0.055f, 0.059f, 0.068f, 1f));
            // The ruler label stays after clearing, so the new background would be drawn on top of
            // it. Moving the background to the first sibling draws it behind everything.
            background.SetAsFirstSibling();

            // Draws 17 grid lines for beats 0 to 16. Every fourth beat gets a thicker, brighter 2
            // px line.
            for (int beat = 0; beat <= 16; beat++)
            {
                float x = TrackLabelWidth + (beat * pixelsPerBeat);
                Color lineColor = beat % 4 == 0 ? new Color(0.36f, 0.44f, 0.52f, 0.90f) : new Color(0.18f, 0.22f, 0.27f, 0.80f);
                CreateTimelineLayer(timelineRoot, "GridBeat_" + beat, new Vector2(x, -RulerHeight), new Vector2(beat % 4 == 0 ? 2f : 1f, TimelineHeight - RulerHeight), lineColor);
                CreateTimelineText(timelineRoot, "BeatLabel_" + beat, beat.ToString(CultureInfo.InvariantCulture), 11, FontStyle.Normal, new Vector2(x + 4f, -7f), new Vector2(48f, 22f), new Color(0.75f, 0.82f, 0.88f, 1f)).alignment = TextAnchor.UpperLeft;
            }

            for (int track = 0; track < TrackCount; track++)
            {
                // Rows stack downward from just below the ruler. With 72 px tracks, row 2 begins
                // 34 + 144 = 178 px from the top.
                float y = RulerHeight + (track * trackHeight);
                CreateTimelineLayer(timelineRoot, "TrackRow_" + track, new Vector2(0f, -y), new Vector2(Mathf.Max(TimelineWidth, contentWidth), trackHeight - 2f), track % 2 == 0 ? new Color(0.070f, 0.078f, 0.089f, 1f) : new Color(0.052f, 0.058f, 0.068f, 1f));
                CreateTimelineLayer(timelineRoot, "TrackSeparator_" + track, new Vector2(0f, -(y + trackHeight - 1f)), new Vector2(Mathf.Max(TimelineWidth, contentWidth), 1f), new Color(0.18f, 0.21f, 0.25f, 1f));
                CreateTimelineText(timelineRoot, "TrackLabel_" + track, TrackName(track), 12, FontStyle.Bold, new Vector2(10f, -(y + 16f)), new Vector2(108f, 26f), new Color(0.9f, 0.94f, 0.98f, 1f)).alignment = TextAnchor.MiddleLeft;
            }

            if (loopEnabled)
            {
                float loopX = TrackLabelWidth + (loopStartBeat * pixelsPerBeat);
                // The loop overlay is at least 8 px wide, so an empty or reversed loop still shows
                // up. A loop from beat 2 to 10 at 48 px per beat starts at x = 222 and is 384 px
                // wide.
                float loopWidth = Mathf.Max(8f, (loopEndBeat - loopStartBeat) * pixelsPerBeat);
                CreateTimelineLayer(timelineRoot, "LoopRegion", new Vector2(loopX, -RulerHeight), new Vector2(loopWidth, TimelineHeight - RulerHeight), new Color(0.22f, 0.52f, 0.33f, 0.35f));
                CreateTimelineLayer(timelineRoot, "LoopStart", new Vector2(loopX, -RulerHeight), new Vector2(3f, TimelineHeight - RulerHeight), new Color(0.48f, 1f, 0.61f, 0.95f));
                CreateTimelineLayer(timelineRoot, "LoopEnd", new Vector2(loopX + loopWidth, -RulerHeight), new Vector2(3f, TimelineHeight - RulerHeight), new Color(0.48f, 1f, 0.61f, 0.95f));
            }

            // Clips are drawn after the loop overlay and before the playhead, so they cover the
            // tint and the playhead stays visible above them.
            foreach (TimelineClipModel clip in clips) DrawClip(clip, trackHeight, pixelsPerBeat);

            // The playhead uses the same beat-to-x formula as the grid, so at beat 4 and 48 px per
            // beat it sits at x = 318.
            float playheadX = TrackLabelWidth + (playheadBeat * pixelsPerBeat);
            CreateTimelineLayer(timelineRoot, "Playhead", new Vector2(playheadX, -2f), new Vector2(3f, TimelineHeight - 8f), new Color(1f, 0.92f, 0.32f, 1f));

            if (rulerText != null)
            {
                rulerText.text = "BEATS / GRID";
            }
        }

        /// <summary>
        /// Places a clip rectangle on its track row, with its name, its beat range and any fade
        /// overlays as children.
        /// </summary>
        private void DrawClip(TimelineClipModel clip, float trackHeight, float pixelsPerBeat)
        {
            float x = TrackLabelWidth + (clip.startBeat * pixelsPerBeat);
            // The 12 px offset puts the clip a little below the top of its row. A trackIndex
            // outside 0 to 3 is drawn outside the four rows and can be cropped by the mask.
            float y = RulerHeight + (clip.trackIndex * trackHeight) + 12f;
            // A 38 px minimum keeps very short clips visible and clickable, so the drawn width can
            // be larger than the clip's real length.
            float width = Mathf.Max(38f, clip.durationBeats * pixelsPerBeat);
            // Clip height grows with vertical zoom: 42 px at zoom 1, limited to between 36 and 58
            // px.
            float height = Mathf.Clamp(42f * verticalZoom, 36f, 58f);

            RectTransform clipRect = CreateTimelineLayer(timelineRoot, "Clip_" + clip.clipId, new Vector2(x, -y), new Vector2(width, height), clip.color);
            // The label is 16 px narrower than the clip for padding, so on a minimum-width clip it
            // is only 22 px wide.
            CreateTimelineText(clipRect, "Label", clip.name + "  " + clip.startBeat.ToString("0.##", CultureInfo.InvariantCulture) + "-" + clip.EndBeat.ToString("0.##", CultureInfo.InvariantCulture), 11, FontStyle.Bold, new Vector2(8f, -5f), new Vector2(width - 16f, 20f), Color.black).alignment = TextAnchor.UpperLeft;

            if (clip.fadeInBeats > 0f)
            {
                // Each fade overlay is limited to between 4 px and 45% of the clip width, so
                // fade-in and fade-out never overlap. The trimmed audio clip (4.75 beats, 228 px
                // at zoom 1) shows a 24 px fade-in and a 36 px fade-out.
                float fadeWidth = Mathf.Clamp(clip.fadeInBeats * pixelsPerBeat, 4f, width * 0.45f);
                CreateTimelineLayer(clipRect, "FadeIn", new Vector2(0f, 0f), new Vector2(fadeWidth, height), new Color(1f, 1f, 1f, 0.22f));
            }

            if (clip.fadeOutBeats > 0f)
            {
                float fadeWidth = Mathf.Clamp(clip.fadeOutBeats * pixelsPerBeat, 4f, width * 0.45f);
                // The fade-out is placed against the clip's right edge by offsetting it by its own
                // width.
                CreateTimelineLayer(clipRect, "FadeOut", new Vector2(width - fadeWidth, 0f), new Vector2(fadeWidth, height), new Color(0f, 0f, 0f, 0.22f));
            }
        }

        /// <summary>
        /// Creates a plain solid-color camera only when the scene has no camera tagged MainCamera.
        /// </summary>
        private void EnsureCamera()
        {
            if (Camera.main != null) return;
            var cameraObject = new GameObject("Main Camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.027f, 0.030f, 0.035f, 1f);
            cameraObject.tag = "MainCamera";
        }

        /// <summary>
        /// Without an EventSystem and input module the buttons would never get clicks, so one is
        /// created if the scene lacks it.
        /// </summary>
        private void EnsureEventSystem()
        {
            if (FindObjectOfType<EventSystem>() != null) return;
            var es = new GameObject("EventSystem");
            es.AddComponent<EventSystem>();
            es.AddComponent<StandaloneInputModule>();
        }

        /// <summary>
        /// Builds the whole screen-space canvas in code, scaled from a 1600×900 reference
        /// resolution. Every element is positioned from the top-left, which is why the y positions
        /// are negative.
        /// </summary>
        private void EnsureUI()
        {
            var canvasObject = new GameObject("testfase3 Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);

            RectTransform root = CreatePanel(canvasObject.transform, "Root", Vector2.zero, new Vector2(1600, 900), new Color(0.033f, 0.036f, 0.042f, 1f));
            // CreatePanel anchors to the top-left. Here the root is re-anchored to stretch over
            // the whole canvas, and the zero sizeDelta makes it match the canvas size exactly.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.sizeDelta = Vector2.zero;

            CreateText(root, "Title", "DAWCito testfase3 - Timeline y Edicion", 28, FontStyle.Bold, new Vector2(28f, -18f), new Vector2(820f, 42f), new Color(1f, 0.78f, 0.32f, 1f)).alignment = TextAnchor.MiddleLeft;
            CreateText(root, "Flow", "Fase 3: arranger visual -> editable clips -> snap/grid -> loop/zoom/seek -> Transport samplePosition -> Scheduler nativo", 15, FontStyle.Normal, new Vector2(30f, -62f), new Vector2(1460f, 28f), new Color(0.88f, 0.92f, 0.94f, 1f)).alignment = TextAnchor.MiddleLeft;

            CreateButton(root, "FullTestButton", "RUN FASE 3 TEST F1", new Vector2(30f, -108f), new Vector2(184f, 38f), RunFullTimelineTest);
            CreateButton(root, "ResetButton", "ARRANGER", new Vector2(224f, -108f), new Vector2(104f, 38f), BuildDemoArrangement);
            CreateButton(root, "MoveButton", "MOVE F2", new Vector2(338f, -108f), new Vector2(94f, 38f), MoveFirstClip);
            CreateButton(root, "CutButton", "CUT F3", new Vector2(442f, -108f), new Vector2(82f, 38f), CutFirstClip);
            CreateButton(root, "TrimButton", "TRIM F4", new Vector2(534f, -108f), new Vector2(86f, 38f), TrimAudioClip);
            CreateButton(root, "FadeButton", "FADE F5", new Vector2(630f, -108f), new Vector2(86f, 38f), ApplyFadeToAudioClip);
            CreateButton(root, "SnapButton", "SNAP F6", new Vector2(726f, -108f), new Vector2(86f, 38f), ToggleSnapGrid);
            CreateButton(root, "LoopButton", "LOOP F7", new Vector2(822f, -108f), new Vector2(86f, 38f), SetLoopRegion);
            CreateButton(root, "ZoomButton", "ZOOM F8", new Vector2(918f, -108f), new Vector2(90f, 38f), ZoomTimeline);
            CreateButton(root, "SeekButton", "SEEK F9", new Vector2(1018f, -108f), new Vector2(90f, 38f), SeekToSelection);
            CreateButton(root, "PlayPosButton", "PLAY POS F10", new Vector2(1118f, -108f), new Vector2(126f, 38f), SimulatePlaybackFromPlayhead);

            workflowText = CreateText(root, "WorkflowText", string.Empty, 13, FontStyle.Normal, new Vector2(30f, -166f), new Vector2(500f, 210f), new Color(0.90f, 0.95f, 0.97f, 1f));
            workflowText.alignment = TextAnchor.UpperLeft;
            workflowText.horizontalOverflow = HorizontalWrapMode.Wrap;
            workflowText.verticalOverflow = VerticalWrapMode.Truncate;

            checklistText = CreateText(root, "ChecklistText", string.Empty, 14, FontStyle.Bold, new Vector2(560f, -166f), new Vector2(330f, 210f), new Color(0.91f, 1f, 0.91f, 1f));
            checklistText.alignment = TextAnchor.UpperLeft;

            statusText = CreateText(root, "StatusText", string.Empty, 13, FontStyle.Normal, new Vector2(920f, -166f), new Vector2(620f, 210f), new Color(0.86f, 0.93f, 1f, 1f));
            statusText.alignment = TextAnchor.UpperLeft;
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Container that DrawTimeline clears and redraws. RectMask2D crops clips, grid lines
            // and rows that go past the 1040×400 area.
            timelineRoot = CreatePanel(root, "TimelineRoot", new Vector2(30f, -410f), new Vector2(TimelineWidth, TimelineHeight), new Color(0.045f, 0.049f, 0.056f, 1f));
            timelineRoot.gameObject.AddComponent<RectMask2D>();
            // A child of timelineRoot that ClearChildren skips, so it survives every redraw.
            rulerText = CreateText(timelineRoot, "RulerText", string.Empty, 12, FontStyle.Bold, new Vector2(10f, -6f), new Vector2(108f, 22f), new Color(0.82f, 0.88f, 0.94f, 1f));
            rulerText.alignment = TextAnchor.UpperLeft;

            logText = CreateText(root, "LogText", string.Empty, 13, FontStyle.Normal, new Vector2(1100f, -410f), new Vector2(440f, TimelineHeight), new Color(0.94f, 0.94f, 0.89f, 1f));
            logText.alignment = TextAnchor.UpperLeft;
            logText.horizontalOverflow = HorizontalWrapMode.Wrap;
            logText.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Creates an Image with its anchors and pivot at the top-left, so position means the
        /// offset of its top-left corner from the parent's top-left corner.
        /// </summary>
        private RectTransform CreatePanel(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            var panel = new GameObject(name, typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            panel.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Same construction as CreatePanel. Used for timeline graphics, which are all destroyed on
        /// the next redraw.
        /// </summary>
        private RectTransform CreateTimelineLayer(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            var panel = new GameObject(name, typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(parent, false);
            RectTransform rect = panel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            panel.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Creates a Text anchored at the top-left like the panels, using Unity's built-in legacy
        /// font, so no font asset is needed.
        /// </summary>
        private Text CreateText(Transform parent, string name, string text, int size, FontStyle style, Vector2 position, Vector2 dimensions, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Text));
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            Text t = obj.GetComponent<Text>();
            t.text = text;
            t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            t.fontSize = size;
            t.fontStyle = style;
            t.color = color;
            // Labels do not receive raycasts, so text placed over a button or clip does not block
            // clicks.
            t.raycastTarget = false;
            return t;
        }

        private Text CreateTimelineText(Transform parent, string name, string text, int size, FontStyle style, Vector2 position, Vector2 dimensions, Color color)
        {
            return CreateText(parent, name, text, size, style, position, dimensions, color);
        }

        /// <summary>
        /// Builds an orange button and wires the action to onClick. Its label is re-anchored so it
        /// fills the button and is centered in it.
        /// </summary>
        private Button CreateButton(Transform parent, string name, string label, Vector2 position, Vector2 dimensions, UnityEngine.Events.UnityAction action)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            obj.transform.SetParent(parent, false);
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
            obj.GetComponent<Image>().color = new Color(1f, 0.65f, 0.18f, 1f);
            Button button = obj.GetComponent<Button>();
            button.onClick.AddListener(action);
            Text text = CreateText(obj.transform, "Text", label, 11, FontStyle.Bold, Vector2.zero, dimensions, Color.black);
            RectTransform textRect = text.GetComponent<RectTransform>();
            // Stretching the anchors to the full button with a zero sizeDelta makes the label
            // follow the button's size, overriding the dimensions passed to CreateText.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.anchoredPosition = Vector2.zero;
            textRect.sizeDelta = Vector2.zero;
            text.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        /// <summary>
        /// Adds a timestamped line to the queue, drops the oldest lines past MaxLogLines, also
        /// writes the message to the Unity console, and redraws.
        /// </summary>
        private void AppendLog(string message)
        {
            // The timestamp uses local time with milliseconds, formatted with the invariant
            // culture, so it looks the same under every system locale.
            string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message;
            logLines.Enqueue(line);
            while (logLines.Count > MaxLogLines) logLines.Dequeue();
            Debug.Log("[DAWCITO FASE3] " + message);
            RefreshAllPanels();
        }

        /// <summary>
        /// Destroys every child of the parent except the ruler label. It walks backwards so
        /// removing children does not shift the indexes still to be visited.
        /// </summary>
        private void ClearChildren(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform child = parent.GetChild(i);
                if (rulerText != null && child == rulerText.transform)
                {
                    continue;
                }

                // Destroy only takes effect at the end of the frame, so the child is detached
                // first. This keeps childCount and sibling order correct for the new graphics
                // created in the same frame.
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }

            // Puts the ruler label last so it is drawn above the background created next.
            // DrawTimeline then sends the background to the back.
            if (rulerText != null)
            {
                rulerText.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of the grid step. With 0.25 a value of 1.37 becomes 1.25
        /// and 1.38 becomes 1.5. With a step of zero or below the value passes through unchanged.
        /// </summary>
        private float SnapBeat(float beat)
        {
            if (snapDivisionBeats <= 0f) return beat;
            return Mathf.Round(beat / snapDivisionBeats) * snapDivisionBeats;
        }

        /// <summary>
        /// Converts a beat to a sample position: beats × (60 / bpm) × sampleRate, rounded. A bpm
        /// below 1 is treated as 1 to avoid dividing by zero or a negative number. Example: beat 2
        /// at 120 bpm and 48000 Hz is 2 × 0.5 × 48000 = 48000.
        /// </summary>
        private long BeatToSample(float beat)
        {
            double secondsPerBeat = 60.0 / Math.Max(1.0, bpm);
            return (long)Math.Round(beat * secondsPerBeat * sampleRate);
        }

        /// <summary>
        /// Sends positions to the shared audio manager only when it exists and reports itself
        /// initialized. Otherwise the request is just logged and the editor state stays as it is.
        /// </summary>
        private void TrySendTransportPosition(long samplePosition, bool play)
        {
            DawcitoAudioManager manager = DawcitoAudioManager.Instance;
            if (manager == null || !manager.IsInitialized)
            {
                AppendLog("Native transport not initialized; keeping Fase 3 as visual edit request.");
                return;
            }

            // The seek always comes before play, so playback starts from the requested sample.
            manager.SeekSamples(samplePosition);
            if (play)
            {
                manager.PlayTransport();
                AppendLog("Sent seek/play to DawcitoAudioManager at sample " + samplePosition + ".");
            }
            else
            {
                AppendLog("Sent seek to DawcitoAudioManager at sample " + samplePosition + ".");
            }
        }

        /// <summary>
        /// Returns the first clip of the given kind in list order, or null if there is none.
        /// Callers treat null as a failed operation.
        /// </summary>
        private TimelineClipModel FindClip(TimelineClipKind kind)
        {
            foreach (TimelineClipModel clip in clips) if (clip.kind == kind) return clip;
            return null;
        }

        /// <summary>
        /// Fallback used by SeekToSelection. Returns null when the list is empty.
        /// </summary>
        private TimelineClipModel FindFirstClip()
        {
            return clips.Count > 0 ? clips[0] : null;
        }

        /// <summary>
        /// Turns a flag into a checklist line with an [OK] or [--] marker.
        /// </summary>
        private static string Check(bool ok, string label)
        {
            return (ok ? "[OK] " : "[--] ") + label;
        }

        /// <summary>
        /// Names the four rows. Any other index gets a generic numbered name.
        /// </summary>
        private static string TrackName(int trackIndex)
        {
            switch (trackIndex)
            {
                case 0: return "Piano Roll";
                case 1: return "Audio Track";
                case 2: return "VST3 Track";
                case 3: return "Automation";
                default: return "Track " + trackIndex;
            }
        }

        /// <summary>
        /// Scales the RGB channels by the factor and keeps alpha, so a split part has the same
        /// opacity as its source but is darker.
        /// </summary>
        private static Color Darken(Color color, float factor)
        {
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }
    }
}
