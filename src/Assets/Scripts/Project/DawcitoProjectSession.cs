/*
 * Holds the open .dawcito project and its file path, and replaces both together on new, template
 * and load. Every step is logged to the Unity console and to LogMessage listeners. ProjectChanged
 * fires after each replacement or successful save, never after a failed save or load. On Awake it
 * starts from the Motor Stable template unless that flag is cleared.
 */
using System;
using DAWCito.Audio;
using UnityEngine;

namespace DAWCito.Data
{
    public sealed class DawcitoProjectSession : MonoBehaviour
    {
        public ProjectData currentProject = ProjectData.CreateDefault();
        public string currentProjectPath = string.Empty;
        public bool createTemplateOnAwake = true;
        public bool applyToEngineOnLoad;
        public DawcitoAudioManager audioManager;

        public event Action<ProjectData> ProjectChanged;
        public event Action<string> LogMessage;

        private void Awake()
        {
            // Uses the shared instance when nothing was assigned in the inspector.
            // ApplyCurrentProjectToEngine repeats this lookup in case it is still null.
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (createTemplateOnAwake)
            {
                NewMotorStableTemplate();
            }
        }

        public void NewProject(string projectName = "Untitled DAWCito Project")
        {
            currentProject = ProjectData.CreateDefault(projectName);
            currentProjectPath = DawcitoProjectStore.CreateProjectPath(currentProject.projectName);
            Emit("New .dawcito project: " + currentProject.projectName);
            ProjectChanged?.Invoke(currentProject);
        }

        public void NewMotorStableTemplate()
        {
            currentProject = DawcitoProjectStore.CreateMotorStableTemplate();
            currentProjectPath = DawcitoProjectStore.CreateProjectPath(currentProject.projectName);
            Emit("New Motor Stable v1 .dawcito template.");
            ProjectChanged?.Invoke(currentProject);
        }

        public bool SaveProject()
        {
            return SaveProjectAs(currentProjectPath);
        }

        public bool SaveProjectAs(string path)
        {
            // A null project is replaced with a default one so the store always receives something
            // to save. This also overwrites the current path, but the save below still uses the
            // given path.
            if (currentProject == null)
            {
                NewProject();
            }

            if (DawcitoProjectStore.TrySave(currentProject, path, out string error))
            {
                // The path is stored only after a successful save, in normalized form, so a failed
                // Save As keeps the previous path.
                currentProjectPath = DawcitoProjectStore.NormalizeProjectPath(path);
                Emit("Saved .dawcito: " + currentProjectPath);
                ProjectChanged?.Invoke(currentProject);
                return true;
            }

            Emit("Save failed: " + error);
            return false;
        }

        public bool LoadProject(string path)
        {
            if (DawcitoProjectStore.TryLoad(path, out ProjectData loaded, out string error))
            {
                currentProject = loaded;
                currentProjectPath = DawcitoProjectStore.NormalizeProjectPath(path);
                Emit("Loaded .dawcito: " + currentProjectPath);
                // The engine apply runs before ProjectChanged, so listeners see a project already
                // pushed to the engine. Here external assets are always loaded too.
                if (applyToEngineOnLoad)
                {
                    ApplyCurrentProjectToEngine(true);
                }
                ProjectChanged?.Invoke(currentProject);
                return true;
            }

            Emit("Load failed: " + error);
            return false;
        }

        public void ApplyCurrentProjectToEngine(bool loadExternalAssets)
        {
            audioManager = audioManager != null ? audioManager : DawcitoAudioManager.Instance;
            if (audioManager == null)
            {
                Emit("Apply failed: DawcitoAudioManager is missing.");
                return;
            }

            DawcitoProjectStore.ApplyToEngine(currentProject, audioManager, loadExternalAssets);
            Emit("Applied .dawcito to native engine.");
        }

        /// <summary>
        /// The console copy gets a prefix to set it apart, while LogMessage subscribers receive the
        /// bare message.
        /// </summary>
        private void Emit(string message)
        {
            Debug.Log("[DAWCITO PROJECT] " + message);
            LogMessage?.Invoke(message);
        }
    }
}
