using UnityEngine;

namespace NovaHazmatSuits
{
    /// <summary>
    /// Reloads the suit state when a save is loaded and writes it back
    /// when the game is saved.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class HazmatSaveSwitchListener : MonoBehaviour
    {
        private void Start()
        {
            // Kept across scene changes, so the handlers stay registered for the whole session.
            DontDestroyOnLoad(gameObject);

            GameEvents.onGameStateLoad.Add(OnGameStateLoaded);
            GameEvents.onGameStateSave.Add(OnGameStateSaved);
        }

        private void OnDestroy()
        {
            GameEvents.onGameStateLoad.Remove(OnGameStateLoaded);
            GameEvents.onGameStateSave.Remove(OnGameStateSaved);
        }

        private void OnGameStateLoaded(ConfigNode node)
        {
            // ForceReload rather than EnsureLoaded, so loading the same save folder again still
            // rereads the files.
            SuitProgress.ForceReload();
            SuitProgress.SyncMarkerFiles();
        }

        private void OnGameStateSaved(ConfigNode node)
        {
            SuitProgress.Save();
        }
    }
}
