// The player's scenes: each scene's root object, built in code with the components the game's own checks ask
// for; their serialized fields come from Assets/Scenes/<scene>/<Component>.json (JsonUtility, as Unity loads a
// scene). Not Unity's code.
using System;
using System.IO;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat.Presentation;
using IxlaLix.Tactics.Home.Presentation;
using IxlaLix.Tactics.Items.Presentation;
using IxlaLix.Tactics.SceneNavigation;
using UnityEngine;

namespace UnityPlayer
{
    internal static class Scenes
    {
        public const string Boot = "Assets/_Game/Scenes/00_Boot.unity";
        public const string Home = "Assets/_Game/Scenes/01_Home.unity";
        public const string Battle = "Assets/_Game/Scenes/10_Battle.unity";

        public static void Build(string path, AssetStore assets)
        {
            string scene = Path.GetFileNameWithoutExtension(path);
            var root = new GameObject(scene.Substring(3));
            switch (path)
            {
                case Boot:
                    Add<BootEntryPoint>(root, scene, assets);
                    break;
                case Home:
                    Add<M1SceneNavigation>(root, scene, assets);
                    Add<M1HomeLauncher>(root, scene, assets);
                    Add<HomeShellPresenter>(root, scene, assets);
                    Add<EquipmentLabPresenter>(root, scene, assets);
                    break;
                case Battle:
                    Add<M1SceneNavigation>(root, scene, assets);
                    Add<GreyboxBattleRoot>(root, scene, assets);
                    Add<GreyboxBattlePresenter>(root, scene, assets);
                    break;
                default:
                    throw new ArgumentException("Not a scene of this game: " + path);
            }
        }

        private static void Add<T>(GameObject root, string scene, AssetStore assets) where T : Component
        {
            T component = root.AddComponent<T>();
            string file = Path.Combine(assets.Root, "Scenes", scene, typeof(T).Name + ".json");
            if (File.Exists(file)) AssetStore.Overwrite(component, File.ReadAllText(file));
        }
    }
}
