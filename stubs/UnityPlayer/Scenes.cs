// The player's scenes: each scene's root object, built in code with the components the game's own checks ask
// for; their serialized fields come from Assets/Scenes/<scene>/<Component>.json (JsonUtility, as Unity loads a
// scene), filled once every component is on the root so a field may name one of them ("Scene/Home"). With
// --online-home the Home scene carries the public Alpha composition instead of the local one, its data in
// Assets/Scenes/01_HomeOnline; with --private-qa-home the private QA composition, its data in
// Assets/Scenes/01_HomePrivateQa; --service-origin sets its scene entry's serviceOrigin. Not Unity's code.
using System;
using System.IO;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.Home.Presentation;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.SceneNavigation;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnityPlayer
{
    internal static class Scenes
    {
        public const string Boot = "Assets/_Game/Scenes/00_Boot.unity";
        public const string Home = "Assets/_Game/Scenes/01_Home.unity";
        public const string Battle = "Assets/_Game/Scenes/10_Battle.unity";

        /// <summary>The player's settings: Home with the public Alpha composition, and the origin written into its
        /// scene entry's serviceOrigin (null: the scene data's own value).</summary>
        public static bool OnlineHome { get; set; }
        /// <summary>Home with the private QA composition: the scene entry and its presenter, no public bootstrap.</summary>
        public static bool PrivateQaHome { get; set; }
        public static string ServiceOrigin { get; set; }

        public static void Build(string path, AssetStore assets)
        {
            string scene = Path.GetFileNameWithoutExtension(path);
            var root = new GameObject(scene.Substring(3));
            string data = scene;
            Component[] components;
            switch (path)
            {
                case Boot:
                    components = new Component[] { Add<BootEntryPoint>(root) };
                    break;
                case Home when OnlineHome:
                    // AlphaPublicInviteHomeBootstrap requires AlphaGoogleQaSceneEntry, which requires AlphaGoogleHomePresenter.
                    data = scene + "Online";
                    components = new Component[] { Add<AlphaGoogleHomePresenter>(root), Add<AlphaGoogleQaSceneEntry>(root),
                        Add<AlphaPublicInviteHomeBootstrap>(root), Add<HomeShellPresenter>(root) };
                    break;
                case Home when PrivateQaHome:
                    data = scene + "PrivateQa";
                    components = new Component[] { Add<AlphaGoogleHomePresenter>(root), Add<AlphaGoogleQaSceneEntry>(root) };
                    break;
                case Home:
                    components = new Component[] { Add<M1SceneNavigation>(root), Add<M1HomeLauncher>(root),
                        Add<HomeShellPresenter>(root), Add<EquipmentLabPresenter>(root) };
                    break;
                case Battle:
                    components = new Component[] { Add<M1SceneNavigation>(root), Add<GreyboxBattleRoot>(root),
                        Add<GreyboxBattlePresenter>(root) };
                    break;
                default:
                    throw new ArgumentException("Not a scene of this game: " + path);
            }
            assets.SceneRoot = root;
            try
            {
                foreach (Component component in components)
                {
                    string file = Path.Combine(assets.Root, "Scenes", data, component.GetType().Name + ".json");
                    if (File.Exists(file)) AssetStore.Overwrite(component, File.ReadAllText(file));
                }
            }
            finally { assets.SceneRoot = null; }
            if (ServiceOrigin != null && root.GetComponent<AlphaGoogleQaSceneEntry>() is AlphaGoogleQaSceneEntry entry)
                AssetStore.Overwrite(entry, new JObject { ["serviceOrigin"] = ServiceOrigin }.ToString());
        }

        private static T Add<T>(GameObject root) where T : Component => root.GetComponent<T>() ?? root.AddComponent<T>();
    }
}
