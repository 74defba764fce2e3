/*
 * Scans folders for VST3 plugins on a background task, runs the MIDI Layers window and its
 * per-layer actions, loads the browser's selected VST3 into the selected layer, and imports
 * Standard MIDI Files into note lists. The scan task never touches UI objects. It writes log
 * lines, status text and results into fields guarded by vst3BrowserScanLock, and
 * DrainVst3BrowserScan later copies them out under that lock and applies them, so nothing from a
 * scan appears until a drain runs. The MIDI Layers window is rebuilt from scratch after every
 * change, and its row callbacks find layers by id through midiLayerManager. Choosing a plugin and
 * loading it are separate steps: SelectVst3 only records selectedVst3Path and selectedVst3Name,
 * and LoadVstToSelectedLayerInternal turns that choice into a plugin on the selected layer.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;
using System.Text;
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
        /// Moves the browser window by the pointer's travel since the drag began, using
        /// vst3BrowserWindowDragStartPosition and vst3BrowserWindowDragStartPointer recorded at
        /// drag start. For example, a start position of (100, -50) with the pointer moving from
        /// (10, 10) to (30, 5) gives (120, -55).
        /// </summary>
        private void DragVst3BrowserWindow(BaseEventData data)
        {
            if (vst3BrowserRoot == null) return;
            Vector2 local;
            // A null camera makes Unity treat the point as screen space for an overlay canvas. The
            // result is in contentRoot's local space, the same space used for the drag start
            // pointer.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(contentRoot, ((PointerEventData)data).position, null, out local);
            vst3BrowserRoot.anchoredPosition = vst3BrowserWindowDragStartPosition + (local - vst3BrowserWindowDragStartPointer);
        }

        /// <summary>
        /// Marks a scan as running under the lock, then runs the directory walk on a thread-pool
        /// task. The task publishes results back through the same lock, where DrainVst3BrowserScan
        /// picks them up.
        /// </summary>
        private void StartVst3BrowserScan()
        {
            lock (vst3BrowserScanLock)
            {
                // Only one scan can run at a time. The flag is cleared only by the task itself, on
                // success or failure.
                if (vst3BrowserScanRunning)
                {
                    QueueVst3BrowserLogLocked("[VST3 Browser] Scan already running.");
                    return;
                }

                vst3BrowserScanRunning = true;
                // Dropping any unconsumed results from an earlier scan stops a later drain from
                // applying stale data while this scan runs.
                vst3BrowserResultsPending = false;
                pendingVst3BrowserResults.Clear();
                vst3BrowserStatus = "Scanning standard Windows VST3 folders...";
                QueueVst3BrowserLogLocked("[VST3 Browser] Scan started.");
            }
            // Set outside the lock so the next drain redraws the window with the "Scanning"
            // status.
            vst3BrowserRedrawPending = true;

            System.Threading.Tasks.Task.Run(() =>
            {
                // results and seen are local to the task. Shared fields are touched only under the
                // lock or through QueueVst3BrowserLog.
                var results = new List<Vst3Entry>();
                // The set is case-insensitive and shared by both roots, so a plugin path that
                // differs only in letter case, or is reached twice, is listed once.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string[] roots =
                {
                    @"C:\Program Files\Common Files\VST3",
                    @"C:\Program Files (x86)\Common Files\VST3"
                };

                try
                {
                    foreach (string root in roots)
                    {
                        QueueVst3BrowserLog("[VST3 Browser] Scanning: " + root);
                        // A missing root is logged and skipped rather than treated as a failure.
                        if (!Directory.Exists(root))
                        {
                            QueueVst3BrowserLog("[VST3 Browser] Folder not found: " + root);
                            continue;
                        }

                        ScanVst3BrowserDirectory(root, results, seen);
                    }

                    // The finished list is copied into the pending field in one locked step, so a
                    // drain sees either none of it or all of it.
                    lock (vst3BrowserScanLock)
                    {
                        pendingVst3BrowserResults.Clear();
                        pendingVst3BrowserResults.AddRange(results);
                        vst3BrowserStatus = "Scan complete: " + results.Count + " VST3 plugin(s).";
                        vst3BrowserResultsPending = true;
                        vst3BrowserScanRunning = false;
                        QueueVst3BrowserLogLocked("[VST3 Browser] Scan complete: " + results.Count + " plugin(s).");
                    }
                }
                catch (Exception ex)
                {
                    // Results gathered before the exception are discarded.
                    // vst3BrowserResultsPending stays false, so scannedVst3 keeps its previous
                    // contents, and the redraw flag makes the failure status show.
                    lock (vst3BrowserScanLock)
                    {
                        vst3BrowserStatus = "Scan failed: " + ex.Message;
                        vst3BrowserScanRunning = false;
                        vst3BrowserRedrawPending = true;
                        QueueVst3BrowserLogLocked("[VST3 Browser] Scan failed: " + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Moves queued log lines and any finished results out while holding the lock, then appends
        /// logs, replaces scannedVst3 and redraws after releasing it. This keeps the lock held only
        /// briefly, so the scan thread is not blocked during UI work.
        /// </summary>
        private void DrainVst3BrowserScan()
        {
            List<string> logs = null;
            List<Vst3Entry> results = null;
            lock (vst3BrowserScanLock)
            {
                if (pendingVst3BrowserLogs.Count > 0)
                {
                    logs = new List<string>();
                    while (pendingVst3BrowserLogs.Count > 0)
                        logs.Add(pendingVst3BrowserLogs.Dequeue());
                }

                if (vst3BrowserResultsPending)
                {
                    // The results are copied so the shared list can be cleared at once and reused
                    // by the next scan.
                    results = new List<Vst3Entry>(pendingVst3BrowserResults);
                    pendingVst3BrowserResults.Clear();
                    vst3BrowserResultsPending = false;
                }
            }

            if (logs != null)
            {
                foreach (string line in logs)
                    AppendLog(line);
            }

            if (results != null)
            {
                scannedVst3.Clear();
                scannedVst3.AddRange(results);
                // After each new scan, every category returned by GetVst3BrowserCategories starts
                // expanded.
                expandedVst3BrowserCategories.Clear();
                foreach (string category in GetVst3BrowserCategories())
                    expandedVst3BrowserCategories.Add(category);
                // The cached JSON is rebuilt from the new list, so it always matches what the
                // browser shows.
                lastVstScanJson = BuildVst3BrowserCacheJson(scannedVst3);
                vst3BrowserScrollValue = 1f;
                vst3BrowserRedrawPending = true;
            }

            // This one flag covers scan start, scan failure and new results, so a drain redraws
            // the window at most once.
            if (vst3BrowserRedrawPending)
            {
                vst3BrowserRedrawPending = false;
                DrawVst3BrowserWindow();
                RefreshStatus();
            }
        }

        /// <summary>
        /// Walks the tree depth first with an explicit stack instead of recursion. A directory that
        /// cannot be listed is logged and skipped, and the walk continues with the rest.
        /// </summary>
        private void ScanVst3BrowserDirectory(string root, List<Vst3Entry> results, HashSet<string> seen)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                IEnumerable<string> entries;
                try
                {
                    entries = Directory.EnumerateFileSystemEntries(dir);
                }
                catch (Exception ex)
                {
                    QueueVst3BrowserLog("[VST3 Browser] Skipped: " + dir + " (" + ex.Message + ")");
                    continue;
                }

                foreach (string entry in entries)
                {
                    bool isDirectory = Directory.Exists(entry);
                    // Anything ending in .vst3, whether a file or a bundle folder, becomes a
                    // candidate and is not descended into. Other directories are pushed for
                    // scanning.
                    if (Path.GetExtension(entry).Equals(".vst3", StringComparison.OrdinalIgnoreCase))
                        AddVst3BrowserCandidate(entry, results, seen);
                    else if (isDirectory)
                        pending.Push(entry);
                }
            }
        }

        /// <summary>
        /// Normalises the path with Path.GetFullPath and falls back to the raw path if that throws.
        /// The normalised path is the dedup key, and the entry's name is the file name without its
        /// extension.
        /// </summary>
        private void AddVst3BrowserCandidate(string path, List<Vst3Entry> results, HashSet<string> seen)
        {
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch
            {
                fullPath = path;
            }

            // HashSet.Add returns false for a path already seen, so duplicates are dropped without
            // logging.
            if (!seen.Add(fullPath))
                return;

            var entry = new Vst3Entry
            {
                name = Path.GetFileNameWithoutExtension(fullPath),
                path = fullPath,
                category = ResolveVst3BrowserCategory(fullPath)
            };
            results.Add(entry);
            QueueVst3BrowserLog("[VST3 Browser] Found: " + entry.name);
        }

        /// <summary>
        /// Uses the name of the plugin's containing folder as its category. For example,
        /// D:\Plugins\Synths\Pad.vst3 gives "Synths", and a plugin directly in a VST3 root gives
        /// that root's own name. When the parent is a drive root, whose Parent is null, or the
        /// lookup throws, the result is "VST3".
        /// </summary>
        private static string ResolveVst3BrowserCategory(string path)
        {
            try
            {
                DirectoryInfo parent = Directory.GetParent(path);
                if (parent != null && parent.Parent != null && !string.IsNullOrWhiteSpace(parent.Name))
                    return parent.Name;
            }
            catch { }
            return "VST3";
        }

        /// <summary>
        /// Takes the lock for callers on either thread. The Locked variant is for code that already
        /// holds it.
        /// </summary>
        private void QueueVst3BrowserLog(string line)
        {
            lock (vst3BrowserScanLock)
                QueueVst3BrowserLogLocked(line);
        }

        /// <summary>
        /// The queue holds at most 250 real lines plus one suppression notice. Once the count
        /// reaches 251, further lines are dropped until DrainVst3BrowserScan empties the queue.
        /// </summary>
        private void QueueVst3BrowserLogLocked(string line)
        {
            if (pendingVst3BrowserLogs.Count < 250)
            {
                pendingVst3BrowserLogs.Enqueue(line);
                return;
            }

            if (pendingVst3BrowserLogs.Count == 250)
                pendingVst3BrowserLogs.Enqueue("[VST3 Browser] Additional scan messages suppressed.");
        }

        /// <summary>
        /// Builds the cache by hand, escaping every value with EscapeJson. Two entries give
        /// {"plugins":[{"name":"A","path":"…"},{"name":"B","path":"…"}]}, and an empty list gives
        /// {"plugins":[]}.
        /// </summary>
        private string BuildVst3BrowserCacheJson(List<Vst3Entry> entries)
        {
            var sb = new StringBuilder();
            sb.Append("{\"plugins\":[");
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("{\"name\":\"");
                sb.Append(EscapeJson(entries[i].name));
                sb.Append("\",\"path\":\"");
                sb.Append(EscapeJson(entries[i].path));
                sb.Append("\"}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private void SelectVst3(Vst3Entry entry)
        {
            SelectVst3(entry, true);
        }

        /// <summary>
        /// A null entry is ignored. This only records the path and name and redraws; nothing is
        /// loaded until LoadVstToSelectedLayerInternal runs.
        /// </summary>
        private void SelectVst3(Vst3Entry entry, bool logSelection)
        {
            if (entry == null) return;
            selectedVst3Path = entry.path;
            selectedVst3Name = entry.name;
            if (logSelection)
                AppendLog("[VST3 Browser] Selected: " + selectedVst3Name);
            DrawVst3BrowserWindow();
            RefreshStatus();
        }

        /// <summary>
        /// The plugin window opens only when the load returns true.
        /// </summary>
        private void LoadVst3FromBrowser(Vst3Entry entry)
        {
            SelectVst3(entry, true);
            if (LoadVstToSelectedLayerInternal())
            {
                OpenVstWindowForSelectedLayer();
                DrawVst3BrowserWindow();
            }
        }

        /// <summary>
        /// Opens the plugin window directly when the selected layer already has a loaded plugin
        /// that matches the browser selection, or when nothing is selected in the browser.
        /// Otherwise it loads the selection first, or tells the user nothing is available.
        /// </summary>
        private void OpenVstFromBrowser()
        {
            MidiLayerData layer = midiLayerManager.GetSelectedLayer();
            // Paths are compared without regard to case, matching the scan's dedup rule.
            bool loadedMatches = layer != null && layer.vstLoaded && !string.IsNullOrWhiteSpace(layer.vstPath) &&
                                 (string.IsNullOrWhiteSpace(selectedVst3Path) || string.Equals(layer.vstPath, selectedVst3Path, StringComparison.OrdinalIgnoreCase));
            if (loadedMatches)
            {
                OpenVstWindowForSelectedLayer();
                return;
            }

            if (!string.IsNullOrWhiteSpace(selectedVst3Path))
            {
                AppendLog("[VST3 Browser] Loading selected VST before opening GUI: " + selectedVst3Name);
                if (LoadVstToSelectedLayerInternal())
                {
                    OpenVstWindowForSelectedLayer();
                    DrawVst3BrowserWindow();
                }
                return;
            }

            ShowNativeGuiMessage("No VST3 selected or loaded.");
            AppendLog("[VST3 Browser] Select or load a VST3 before pressing Open VST.");
        }

        /// <summary>
        /// Redirects to the VST3 browser and logs that the legacy window is gone.
        /// </summary>
        private void ShowVst3Window()
        {
            HideVst3Window();
            OpenVst3Browser();
            AppendLog("[VST3 Browser] Legacy Unity VST3 window removed. Use VST3 Browser.");
        }

        private void HideVst3Window()
        {
        }

        /// <summary>
        /// Ignored unless an engine exists and the active instrument format is the literal "VST3",
        /// the value LoadVstToSelectedLayerInternal sets. The call goes to the plugin identified by
        /// vstPluginId.
        /// </summary>
        private void SetVst3Parameter(int parameterIndex, float value)
        {
            if (audioManager == null || activeInstrumentFormat != "VST3")
                return;

            audioManager.SetVST3Parameter(vstPluginId, parameterIndex, value);
        }

        /// <summary>
        /// Reuses an existing window by bringing it to the front and redrawing it, and creates the
        /// root only when none exists.
        /// </summary>
        public void OpenMidiLayersWindow()
        {
            if (midiLayersWindowRoot != null)
            {
                midiLayersWindowRoot.SetAsLastSibling();
                DrawMidiLayersWindow();
                AppendLog("[MIDI Layers] Window opened.");
                return;
            }

            midiLayersWindowRoot = CreateLayer(contentRoot, "LayersMidiWindow", new Vector2(1162f, -118f), new Vector2(520f, 430f), new Color(0.060f, 0.074f, 0.084f, 0.98f));
            DrawMidiLayersWindow();
            AppendLog("[MIDI Layers] Window opened.");
        }

        /// <summary>
        /// Setting the root to null after Destroy makes the next OpenMidiLayersWindow build a new
        /// window, and makes the draw and drag handlers return early.
        /// </summary>
        private void CloseMidiLayersWindow()
        {
            if (midiLayersWindowRoot != null)
            {
                Destroy(midiLayersWindowRoot.gameObject);
                midiLayersWindowRoot = null;
                AppendLog("[MIDI Layers] Window closed.");
            }
        }

        /// <summary>
        /// Clears all children and rebuilds the window, so every layer change calls this to refresh
        /// it. At most eight rows are drawn, 34 units apart from y = -90. The eighth row sits at
        /// -90 - 7 × 34 = -328 and ends at -358, above the browser button at -382.
        /// </summary>
        private void DrawMidiLayersWindow()
        {
            if (midiLayersWindowRoot == null) return;
            midiLayersWindowRoot.SetAsLastSibling();
            ClearChildren(midiLayersWindowRoot);

            RectTransform titleBar = CreateLayer(midiLayersWindowRoot, "TitleBar", Vector2.zero, new Vector2(520f, 34f), new Color(0.105f, 0.130f, 0.145f, 1f));
            // The title bar's Image must be a raycast target for the EventTrigger to receive drag
            // events.
            titleBar.GetComponent<Image>().raycastTarget = true;
            EventTrigger titleTrigger = titleBar.gameObject.AddComponent<EventTrigger>();
            AddTrigger(titleTrigger, EventTriggerType.BeginDrag, BeginMidiLayersWindowDrag);
            AddTrigger(titleTrigger, EventTriggerType.Drag, DragMidiLayersWindow);
            Text title = CreateText(titleBar, "Title", "MIDI Layers", 15, FontStyle.Bold, new Vector2(12f, -5f), new Vector2(180f, 24f), new Color(0.94f, 0.98f, 1f, 1f));
            title.alignment = TextAnchor.MiddleLeft;
            CreateButton(titleBar, "Close", "X", new Vector2(478f, -4f), new Vector2(30f, 26f), CloseMidiLayersWindow);

            CreateButton(midiLayersWindowRoot, "AddLayer", "+ Add Layer", new Vector2(14f, -48f), new Vector2(104f, 28f), AddMidiLayer);
            CreateButton(midiLayersWindowRoot, "CloneLayer", "Clone Layer", new Vector2(126f, -48f), new Vector2(104f, 28f), CloneSelectedMidiLayer);
            CreateButton(midiLayersWindowRoot, "DeleteLayer", "Delete Layer", new Vector2(238f, -48f), new Vector2(108f, 28f), DeleteSelectedMidiLayer);
            CreateButton(midiLayersWindowRoot, "OpenLayerVSTBrowser", "Open VST3 Browser", new Vector2(14f, -382f), new Vector2(158f, 30f), OpenVst3Browser, "Open the clean VST3 browser for the selected layer.");

            float y = -90f;
            IReadOnlyList<MidiLayerData> layers = midiLayerManager.Layers;
            for (int i = 0; i < layers.Count && i < 8; i++)
            {
                DrawMidiLayerRow(layers[i], y);
                y -= 34f;
            }
        }

        /// <summary>
        /// The row fill shows whether the layer is selected. Callbacks capture only the layer id,
        /// so each handler looks the layer up again through midiLayerManager and does nothing if it
        /// is gone.
        /// </summary>
        private void DrawMidiLayerRow(MidiLayerData layer, float y)
        {
            Color fill = layer.isSelected ? new Color(0.140f, 0.180f, 0.200f, 1f) : new Color(0.080f, 0.097f, 0.108f, 1f);
            RectTransform row = CreateLayer(midiLayersWindowRoot, "LayerRow_" + layer.layerId, new Vector2(14f, y), new Vector2(492f, 30f), fill);
            row.GetComponent<Image>().raycastTarget = true;
            EventTrigger trigger = row.gameObject.AddComponent<EventTrigger>();
            string capturedLayerId = layer.layerId;
            // Clicking anywhere on the row selects that layer.
            AddTrigger(trigger, EventTriggerType.PointerClick, (BaseEventData _) => { SelectMidiLayer(capturedLayerId); });
            CreateLayer(row, "Color", new Vector2(8f, -7f), new Vector2(16f, 16f), layer.layerColor);
            CreateToggle(row, "Enable", layer.isEnabled, new Vector2(34f, -4f), (bool value) => { ToggleMidiLayerEnabled(capturedLayerId, value); });
            Text enableLabel = CreateText(row, "EnableLabel", "Enable", 9, FontStyle.Normal, new Vector2(54f, -4f), new Vector2(48f, 20f), Color.white);
            enableLabel.alignment = TextAnchor.MiddleLeft;
            CreateToggle(row, "Ghost", layer.ghostEnabled, new Vector2(104f, -4f), (bool value) => { ToggleMidiLayerGhost(capturedLayerId, value); });
            Text ghostLabel = CreateText(row, "GhostLabel", "Ghost", 9, FontStyle.Normal, new Vector2(124f, -4f), new Vector2(42f, 20f), Color.white);
            ghostLabel.alignment = TextAnchor.MiddleLeft;
            CreateText(row, "Number", layer.layerNumber.ToString(CultureInfo.InvariantCulture), 10, FontStyle.Bold, new Vector2(170f, -4f), new Vector2(28f, 20f), new Color(1f, 0.78f, 0.45f, 1f));
            CreateInputField(row, "Name", layer.layerName, new Vector2(202f, -4f), new Vector2(116f, 22f), (string value) => { RenameMidiLayer(capturedLayerId, value); });
            // Long plugin names are passed through Shorten with a length of 24 to fit the 150-wide
            // label.
            string vstText = string.IsNullOrWhiteSpace(layer.vstName) ? "VST: None" : "VST: " + Shorten(layer.vstName, 24);
            Text vst = CreateText(row, "VST", vstText, 9, FontStyle.Normal, new Vector2(326f, -4f), new Vector2(150f, 20f), new Color(0.83f, 0.92f, 0.94f, 1f));
            vst.alignment = TextAnchor.MiddleLeft;
        }

        /// <summary>
        /// Records the pointer position and window position that DragMidiLayersWindow offsets from,
        /// and brings the window to the front.
        /// </summary>
        private void BeginMidiLayersWindowDrag(BaseEventData data)
        {
            if (midiLayersWindowRoot == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(contentRoot, ((PointerEventData)data).position, null, out midiLayersWindowDragStartPointer);
            midiLayersWindowDragStartPosition = midiLayersWindowRoot.anchoredPosition;
            midiLayersWindowRoot.SetAsLastSibling();
        }

        private void DragMidiLayersWindow(BaseEventData data)
        {
            if (midiLayersWindowRoot == null) return;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(contentRoot, ((PointerEventData)data).position, null, out local);
            midiLayersWindowRoot.anchoredPosition = midiLayersWindowDragStartPosition + (local - midiLayersWindowDragStartPointer);
        }

        /// <summary>
        /// Like the clone, delete and select handlers, this clears selectedNote, then redraws the
        /// window and calls RefreshAll.
        /// </summary>
        private void AddMidiLayer()
        {
            MidiLayerData layer = midiLayerManager.CreateLayer();
            selectedNote = null;
            AppendLog("[MIDI Layers] New layer created: " + layer.layerName);
            DrawMidiLayersWindow();
            RefreshAll();
        }

        private void CloneSelectedMidiLayer()
        {
            MidiLayerData selected = midiLayerManager.GetSelectedLayer();
            // The log and redraw happen only when CloneLayer returns a layer.
            MidiLayerData clone = midiLayerManager.CloneLayer(selected.layerId);
            if (clone != null)
            {
                selectedNote = null;
                AppendLog("[MIDI Layers] Layer cloned: " + selected.layerName + " -> " + clone.layerName);
                DrawMidiLayersWindow();
                RefreshAll();
            }
        }

        /// <summary>
        /// Stops and unloads the layer's plugin before deleting it, and captures the name and layer
        /// count first, because both are read after the deletion.
        /// </summary>
        private void DeleteSelectedMidiLayer()
        {
            MidiLayerData selected = midiLayerManager.GetSelectedLayer();
            if (selected == null) return;
            StopAndUnloadLayer(selected);
            string deletedName = selected.layerName;
            int layerCountBefore = midiLayerManager.Layers.Count;
            midiLayerManager.DeleteLayer(selected.layerId);
            selectedNote = null;
            AppendLog("[MIDI Layers] Layer deleted: " + deletedName);
            // When the deleted layer was the only one, the layer selected afterwards is logged as
            // newly created.
            if (layerCountBefore == 1)
                AppendLog("[MIDI Layers] New layer created: " + midiLayerManager.GetSelectedLayer().layerName);
            DrawMidiLayersWindow();
            RefreshAll();
        }

        private void SelectMidiLayer(string layerId)
        {
            // Nothing changes unless SelectLayer reports success.
            if (midiLayerManager.SelectLayer(layerId))
            {
                selectedNote = null;
                AppendLog("[MIDI Layers] Layer selected: " + midiLayerManager.GetSelectedLayer().layerName);
                DrawMidiLayersWindow();
                RefreshAll();
            }
        }

        private void ToggleMidiLayerEnabled(string layerId, bool value)
        {
            // The lookup first makes an unknown id do nothing and gives the name for the log.
            MidiLayerData layer = midiLayerManager.FindLayer(layerId);
            if (layer == null) return;
            midiLayerManager.ToggleLayerEnabled(layerId, value);
            AppendLog("[MIDI Layers] Layer " + (value ? "enabled: " : "disabled: ") + layer.layerName);
            DrawMidiLayersWindow();
            RefreshAll();
        }

        private void ToggleMidiLayerGhost(string layerId, bool value)
        {
            MidiLayerData layer = midiLayerManager.FindLayer(layerId);
            if (layer == null) return;
            midiLayerManager.ToggleGhostMode(layerId, value);
            AppendLog("[MIDI Layers] Ghost " + (value ? "enabled: " : "disabled: ") + layer.layerName);
            DrawMidiLayersWindow();
            RefreshAll();
        }

        /// <summary>
        /// Calls only RefreshStatus after redrawing the window, not RefreshAll.
        /// </summary>
        private void RenameMidiLayer(string layerId, string newName)
        {
            midiLayerManager.RenameLayer(layerId, newName);
            DrawMidiLayersWindow();
            RefreshStatus();
        }

        private void LoadVstToSelectedLayer()
        {
            LoadVstToSelectedLayerInternal();
        }

        /// <summary>
        /// Returns true only when the selected browser plugin is loaded into the selected layer.
        /// The callers use this result to decide whether to open the plugin window. With no
        /// selection it opens the browser instead. Engine start-up is tried once through
        /// InitEngine, and on success the layer fields and the global active-instrument fields are
        /// both updated.
        /// </summary>
        private bool LoadVstToSelectedLayerInternal()
        {
            MidiLayerData layer = midiLayerManager.GetSelectedLayer();
            if (string.IsNullOrWhiteSpace(selectedVst3Path))
            {
                OpenVst3Browser();
                AppendLog("[VST3 Browser] Select a VST3 from the browser first.");
                return false;
            }

            if (audioManager == null || !audioManager.IsInitialized) InitEngine();
            if (audioManager == null || !audioManager.IsInitialized)
            {
                AppendLog("Load VST To Layer FAIL: engine is not initialized.");
                return false;
            }

            // The layer's previous plugin is stopped and unloaded before the new load. If the load
            // fails, the layer has no plugin, which the vstLoaded = false below records.
            StopAndUnloadLayer(layer);
            // Plugin and track ids come from the layer, so each layer loads into its own slot.
            if (audioManager.LoadVST3(PluginIdForLayer(layer), selectedVst3Path, TrackIdForLayer(layer)))
            {
                layer.vstPath = selectedVst3Path;
                layer.vstName = selectedVst3Name;
                layer.vstLoaded = true;
                layer.vstInstanceReference = null;
                activeInstrument = selectedVst3Path;
                activeInstrumentFormat = "VST3";
                loadedVst3Path = selectedVst3Path;
                loadedVst3Name = selectedVst3Name;
                instrumentOk = true;
                // The layer's stored volume, pan, mute and solo are applied to its track after
                // each load.
                audioManager.SetMixerChannel(TrackIdForLayer(layer), layer.volume, layer.pan, layer.mute, layer.solo);
                AppendLog("[MIDI Layers] VST assigned to layer: " + layer.layerName + " -> " + layer.vstName);
                DrawMidiLayersWindow();
                RefreshAll();
                return true;
            }

            layer.vstLoaded = false;
            instrumentOk = false;
            AppendLog("Load VST To Layer FAIL: " + NativeBridge.GetLastError());
            DrawMidiLayersWindow();
            RefreshAll();
            return false;
        }

        /// <summary>
        /// Needs a loaded plugin on the selected layer. It starts the engine if needed, then asks
        /// it to open the plugin's editor. On failure it checks the native error text to tell a
        /// plugin without a GUI apart from other errors.
        /// </summary>
        private void OpenVstWindowForSelectedLayer()
        {
            MidiLayerData layer = midiLayerManager.GetSelectedLayer();
            if (layer == null || !layer.vstLoaded || string.IsNullOrWhiteSpace(layer.vstPath))
            {
                ShowNativeGuiMessage("No VST3 loaded in this layer.");
                AppendLog("[MIDI Layers] Error: no VST3 loaded in this layer.");
                return;
            }
            if (audioManager == null || !audioManager.IsInitialized) InitEngine();
            if (audioManager != null && audioManager.OpenVST3Editor(PluginIdForLayer(layer)))
            {
                ShowNativeGuiMessage("Native VST3 GUI opened: " + layer.vstName);
                AppendLog("[MIDI Layers] Native VST3 GUI opened for layer: " + layer.layerName);
                return;
            }
            string nativeError = NativeBridge.GetLastError();
            // Matches the phrase "does not provide" anywhere in the error, ignoring case.
            if (!string.IsNullOrWhiteSpace(nativeError) && nativeError.IndexOf("does not provide", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ShowNativeGuiMessage("This VST3 does not provide a native GUI.");
                AppendLog("This VST3 does not provide a native GUI.");
                return;
            }
            ShowNativeGuiMessage("Open native VST3 GUI failed: " + nativeError);
            AppendLog("[MIDI Layers] Open native VST3 GUI failed: " + nativeError);
        }

        /// <summary>
        /// Destroys any existing layer window and directs the user to the native GUI path instead.
        /// </summary>
        private void ShowLayerVstWindow(MidiLayerData layer)
        {
            HideLayerVstWindow();
            ShowNativeGuiMessage("Use Open Window VST3 to open the real native plugin GUI.");
            AppendLog("Generic Unity layer VST3 window disabled. Use the native VST3 GUI path.");
        }

        private void HideLayerVstWindow()
        {
            if (layerVstWindowRoot != null)
            {
                Destroy(layerVstWindowRoot.gameObject);
                layerVstWindowRoot = null;
            }
        }

        /// <summary>
        /// Reads a Standard MIDI File header (MThd, header length, format, track count, division)
        /// and then up to that many chunks while at least 8 bytes remain. Chunks other than MTrk
        /// are skipped by their size. Notes are appended to destination, sorted by startBeat and
        /// numbered from nextNoteId. The returned count also includes any notes already in
        /// destination before the call.
        /// </summary>
        private int ImportMidi(string path, List<LayerMidiNoteData> destination)
        {
            byte[] data = File.ReadAllBytes(path);
            int offset = 0;
            if (ReadAscii(data, ref offset, 4) != "MThd") throw new InvalidDataException("MIDI header MThd missing.");
            int length = ReadInt32BE(data, ref offset);
            int format = ReadInt16BE(data, ref offset);
            int tracks = ReadInt16BE(data, ref offset);
            int division = ReadInt16BE(data, ref offset);
            // Header bytes beyond the standard six are skipped, and a declared length below six
            // skips nothing.
            offset += Math.Max(0, length - 6);
            // A set top bit in division means SMPTE time rather than ticks per quarter note, which
            // is rejected.
            if ((division & 0x8000) != 0) throw new InvalidDataException("SMPTE MIDI timing is not supported in this test scene.");
            // Using Math.Max(1, …) keeps a zero division from causing a divide by zero. For
            // example, a division of 480 means a note at tick 960 starts at beat 2.
            int ticksPerQuarter = Math.Max(1, division);

            for (int t = 0; t < tracks && offset + 8 <= data.Length; t++)
            {
                string chunk = ReadAscii(data, ref offset, 4);
                int size = ReadInt32BE(data, ref offset);
                if (chunk != "MTrk")
                {
                    offset += Math.Max(0, size);
                    continue;
                }
                // The track end is clamped to the file length, so a chunk declaring more bytes
                // than remain is read only up to the end of the data.
                int end = Mathf.Min(data.Length, offset + size);
                ParseMidiTrack(data, offset, end, ticksPerQuarter, destination);
                offset = end;
            }

            destination.Sort((a, b) => a.startBeat.CompareTo(b.startBeat));
            for (int i = 0; i < destination.Count; i++)
                destination[i].noteId = nextNoteId++;
            if (format < 0) AppendLog("MIDI format desconocido, import parcial.");
            return destination.Count;
        }

        /// <summary>
        /// Walks one track's events, adding delta times into an absolute tick. Note-ons are held in
        /// pendingMidi by channel and pitch until the matching note-off. The walk stops at the
        /// track end, or once destination holds 1400 notes, previous ones included. pendingMidi is
        /// cleared at the start of each track, so a note-on left without a note-off is dropped.
        /// </summary>
        private void ParseMidiTrack(byte[] data, int start, int end, int ticksPerQuarter, List<LayerMidiNoteData> destination)
        {
            int p = start;
            int runningStatus = 0;
            int tick = 0;
            pendingMidi.Clear();
            while (p < end && destination.Count < 1400)
            {
                tick += ReadVarLen(data, ref p);
                if (p >= end) break;
                int status = data[p];
                // A byte below 0x80 is running status: it reuses the last channel status and is
                // not consumed. With no earlier status, parsing of this track stops.
                if (status < 0x80)
                {
                    if (runningStatus == 0) break;
                    status = runningStatus;
                }
                else p++;

                // Only channel messages update running status; meta and system events leave it
                // unchanged.
                if (status < 0xF0) runningStatus = status;
                if (status == 0xFF)
                {
                    if (p >= end) break;
                    byte metaType = data[p++];
                    int len = ReadVarLen(data, ref p);
                    // Set Tempo carries microseconds per quarter note in three bytes, and the p +
                    // 2 < end check keeps all three in range. 500000 gives bpm = 60000000 / 500000
                    // = 120.
                    if (metaType == 0x51 && len == 3 && p + 2 < end)
                    {
                        int tempo = (data[p] << 16) | (data[p + 1] << 8) | data[p + 2];
                        if (tempo > 0) { bpm = 60000000.0 / tempo; midiTempoFound = true; }
                    }
                    p += len;
                    continue;
                }
                // SysEx events are skipped by their variable-length size.
                if (status == 0xF0 || status == 0xF7)
                {
                    int len = ReadVarLen(data, ref p);
                    p += len;
                    continue;
                }

                int eventType = status & 0xF0;
                int channel = status & 0x0F;
                // Program change (0xC0) and channel pressure (0xD0) carry one data byte and other
                // channel messages carry two. A data byte missing at the track end reads as 0.
                int data1 = p < end ? data[p++] : 0;
                int data2 = eventType == 0xC0 || eventType == 0xD0 ? 0 : (p < end ? data[p++] : 0);
                if (eventType != 0x90 && eventType != 0x80) continue;
                // Packs channel and pitch into one key, so the same pitch on different channels is
                // tracked separately. For example, channel 2 with pitch 60 gives 2 × 256 + 60 =
                // 572.
                int key = (channel << 8) | data1;
                // A note-on with velocity 0 falls through to the note-off branch. A second note-on
                // on the same key replaces the pending start.
                if (eventType == 0x90 && data2 > 0)
                    pendingMidi[key] = new PendingMidiNote { startTick = tick, velocity = Mathf.Clamp(data2, 1, 127), channel = channel, pitch = Mathf.Clamp(data1, 0, 127) };
                else if (pendingMidi.TryGetValue(key, out PendingMidiNote pending))
                {
                    // Ticks become beats by dividing by ticksPerQuarter. With 480, a note from
                    // tick 480 to tick 720 starts at beat 1 and lasts 0.5 beats, and durations
                    // under 0.125 beats are raised to 0.125.
                    float startBeat = pending.startTick / (float)ticksPerQuarter;
                    float duration = Mathf.Max(0.125f, (tick - pending.startTick) / (float)ticksPerQuarter);
                    destination.Add(new LayerMidiNoteData { startBeat = startBeat, durationBeats = duration, pitch = pending.pitch, velocity = pending.velocity, channel = pending.channel });
                    pendingMidi.Remove(key);
                }
            }
        }

        /// <summary>
        /// Builds fallback notes for the layer that is currently selected.
        /// </summary>
        private void BuildFallbackNotes()
        {
            BuildFallbackNotes(midiLayerManager.GetSelectedLayer());
        }
    }
}
