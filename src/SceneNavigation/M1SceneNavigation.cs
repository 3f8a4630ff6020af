/*
 * Guards the three transitions between the Home and Battle scene paths. Each request must come
 * from this enabled component in the active scene, and that scene's path must equal the expected
 * source. The destination must also be loadable from the build settings, and
 * ApplicationRoot.TryCheckpointM5 must succeed before a single-mode asynchronous load starts.
 * IsLoading refuses overlapping requests, and it stays true after a load has started.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.SceneNavigation
{
    /// <summary>Owns the two-scene MVP flow and asynchronous transition state.</summary>
    [DisallowMultipleComponent]
    public sealed class M1SceneNavigation : MonoBehaviour
    {
        public bool IsLoading { get; private set; }
        public bool TryEnterBattle() => TryLoadScene("Assets/_Game/Scenes/01_Home.unity", "Assets/_Game/Scenes/10_Battle.unity");
        /// <summary>
        /// Reloads Battle from within Battle.
        /// </summary>
        public bool TryRestartBattle() => TryLoadScene("Assets/_Game/Scenes/10_Battle.unity", "Assets/_Game/Scenes/10_Battle.unity");
        public bool TryReturnHome() => TryLoadScene("Assets/_Game/Scenes/10_Battle.unity", "Assets/_Game/Scenes/01_Home.unity");

        bool TryLoadScene(string requiredSource, string destination)
        {
            // A pending load makes later requests fail silently.
            if (IsLoading) return false;
            if (!isActiveAndEnabled || gameObject.scene.path != requiredSource || SceneManager.GetActiveScene() != gameObject.scene)
            {
                Debug.LogError("M1 navigation must be requested from its enabled root in the active Home/Battle scene. Run Create or Repair M1 Navigation.", this);
                return false;
            }
            if (!Application.CanStreamedLevelBeLoaded(destination))
            {
                Debug.LogError("Navigation destination '" + destination + "' is missing from enabled build scenes. Run Create or Repair MVP Scenes, then the relevant scene setup command.", this);
                return false;
            }
            if (!ApplicationRoot.TryCheckpointM5())
            {
                Debug.LogError("Scene transition was blocked because the dirty local save could not be published.", this);
                return false;
            }
            // Set before the load call so a repeat request is refused; it is cleared only when
            // starting the load fails.
            IsLoading = true;
            try
            {
                if (SceneManager.LoadSceneAsync(destination, LoadSceneMode.Single) == null) throw new InvalidOperationException("Unity did not start the scene load for '" + destination + "'.");
                // Deactivating this root makes isActiveAndEnabled false, so requests before the
                // scene swap are also refused.
                gameObject.SetActive(false);
                return true;
            }
            catch (Exception exception)
            {
                IsLoading = false;
                Debug.LogException(exception, this);
                return false;
            }
        }
    }
}
