// The player: does the Unity player's part for this game and no more. Starts the engine stand-in like Unity
// (RuntimeInitializeOnLoadMethods, then the Boot scene), builds each scene's roots (Scenes.cs) from Assets/ data
// (AssetStore.cs), runs frames at a fixed 60 per simulated second and reads typed commands, one a line:
//   tree [NAME]   active objects with their texts, buttons (interactable or not), input fields, toggles;
//                 board objects with a collider show the screen point of their top @(x,y)
//   click TARGET  pointer down, up and click on an object named by path, name or label
//   tap X Y       a pointer press at a screen point on the battle board's pointer surface
//   type NAME TEXT, wait SECONDS (frames in real time), quit; a click on a disabled button is reported as such
// Arguments: --data DIR sets Application.persistentDataPath; --online-home builds Home with the public Alpha
// composition; --private-qa-home builds it with the private QA composition; --service-origin URL is that Home's
// serviceOrigin setting; every other argument is left to the game.
// Not Unity's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Combat.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UnityPlayer
{
    public static class Program
    {
        private const float FrameSeconds = 1f / 60f;
        private const int FramesPerCommand = 6;

        public static int Main(string[] args) => Run(args, Console.In, Console.Out);

        /// <summary>Plays the game reading commands from input until quit or end of input.</summary>
        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            string data = null;
            Scenes.OnlineHome = Array.IndexOf(args, "--online-home") >= 0;
            Scenes.PrivateQaHome = Array.IndexOf(args, "--private-qa-home") >= 0;
            Scenes.ServiceOrigin = null;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--data") data = args[i + 1];
                if (args[i] == "--service-origin") Scenes.ServiceOrigin = args[i + 1];
            }
            data ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "IxlaLix", "Tactics");
            string assets = FindAssets();
            if (assets == null) { output.WriteLine("Assets/ folder not found."); return 1; }

            var store = new AssetStore(assets);
            EngineHost.Initialize(data);
            EngineHost.RegisterScenes(Scenes.Boot, Scenes.Home, Scenes.Battle);
            EngineHost.ResourceLoader = store.LoadResource;
            EngineHost.AssetReferenceResolver = store.Resolve;
            EngineHost.SceneBuilder = path => Scenes.Build(path, store);
            EngineHost.RunRuntimeInitializeMethods(typeof(BootEntryPoint).Assembly);
            EngineHost.LoadFirstScene(Scenes.Boot);
            output.WriteLine("Started. Data: " + Application.persistentDataPath);
            Frames(60);

            string line;
            while (!EngineHost.HasQuit && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                output.WriteLine("> " + line);
                string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
                switch (words[0].ToLowerInvariant())
                {
                    case "tree": Tree(output, rest); Frames(FramesPerCommand); break;
                    case "click": Click(output, rest); Frames(FramesPerCommand); break;
                    case "tap": Tap(output, rest); Frames(FramesPerCommand); break;
                    case "type":
                    {
                        // NAME may hold spaces: the longest leading part of the line that names an object is the name.
                        int split = rest.Length;
                        while (split > 0 && Find(rest.Substring(0, split)) == null) split = rest.LastIndexOf(' ', split - 1);
                        GameObject target = split > 0 ? Find(rest.Substring(0, split)) : null;
                        bool typed = EngineHost.Type(target, split > 0 ? rest.Substring(split).Trim() : string.Empty, false);
                        output.WriteLine(typed ? "typed into " + PathOf(target) : "no input field: " + rest);
                        Frames(FramesPerCommand);
                        break;
                    }
                    case "wait":
                        float seconds = float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 1f;
                        Frames(Math.Max(1, (int)Math.Round(seconds / FrameSeconds)), true);
                        break;
                    case "quit": EngineHost.Quit(); break;
                    default: output.WriteLine("commands: tree [NAME] | click NAME|PATH|LABEL | tap X Y | type NAME TEXT | wait SECONDS | quit"); break;
                }
            }
            if (!EngineHost.HasQuit) EngineHost.Quit();
            output.WriteLine("Quit.");
            return 0;
        }

        /// <summary>Runs frames; in real time, each frame is held to its slot of wall-clock time, as Unity's are, so
        /// that replies from the network arrive while the game waits.</summary>
        private static void Frames(int count, bool realTime = false)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < count && !EngineHost.HasQuit; i++)
            {
                EngineHost.Step(FrameSeconds);
                int ahead = realTime ? (int)((i + 1) * FrameSeconds * 1000f - clock.ElapsedMilliseconds) : 0;
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        private static string FindAssets()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (DirectoryInfo dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "Assets", "Scenes"))) return Path.Combine(dir.FullName, "Assets");
            return null;
        }

        // ---- tree ------------------------------------------------------------------------------------------

        private static void Tree(TextWriter output, string name)
        {
            IEnumerable<GameObject> roots = string.IsNullOrEmpty(name) ? EngineHost.GetRootObjects() : new[] { Find(name) };
            var text = new StringBuilder();
            foreach (GameObject root in roots)
                if (root != null && root.activeInHierarchy) Describe(root, 0, text);
            output.Write(text.ToString());
        }

        private static void Describe(GameObject go, int depth, StringBuilder text)
        {
            text.Append(' ', depth * 2).Append(go.name);
            if (go.GetComponent<TMP_InputField>() is TMP_InputField field) text.Append(" [input \"").Append(field.text).Append("\"]");
            else if (go.GetComponent<Toggle>() is Toggle toggle) text.Append(toggle.isOn ? " [toggle on]" : " [toggle off]");
            else if (go.GetComponent<Selectable>() is Selectable selectable)
                text.Append(selectable.IsInteractable() ? " [button]" : " [button, disabled]");
            else if (go.GetComponent<IPointerDownHandler>() != null || go.GetComponent<IPointerClickHandler>() != null) text.Append(" [button]");
            if (go.GetComponent<TMP_Text>() is TMP_Text label && label.enabled && !string.IsNullOrWhiteSpace(label.text))
                text.Append(" \"").Append(label.text.Replace("\n", " / ")).Append('"');
            if (go.GetComponent<Collider>() is Collider collider && !(go.transform is RectTransform)
                && ScreenPoint(new Vector3(collider.bounds.center.x, collider.bounds.max.y, collider.bounds.center.z)) is Vector2 point)
                text.Append(" @(").Append(Math.Round(point.x)).Append(',').Append(Math.Round(point.y)).Append(')');
            text.Append('\n');
            for (int i = 0; i < go.transform.childCount; i++)
            {
                GameObject child = go.transform.GetChild(i).gameObject;
                if (child.activeSelf) Describe(child, depth + 1, text);
            }
        }

        /// <summary>Where a world point shows on screen: through the enabled screen camera of highest depth whose
        /// viewport holds it.</summary>
        private static Vector2? ScreenPoint(Vector3 world)
        {
            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled && c.targetTexture == null))
            {
                Vector3 screen = camera.WorldToScreenPoint(world);
                if (screen.z > 0f && camera.pixelRect.Contains(new Vector2(screen.x, screen.y))) return new Vector2(screen.x, screen.y);
            }
            return null;
        }

        // ---- input -----------------------------------------------------------------------------------------

        private static void Click(TextWriter output, string target)
        {
            GameObject go = Find(target);
            if (go == null) { output.WriteLine("no such object: " + target); return; }
            string path = PathOf(go);
            if (go.GetComponent<Selectable>() is Selectable selectable && !selectable.IsInteractable())
            { output.WriteLine("disabled: " + path); return; }
            bool handled = EngineHost.Click(go, CenterOf(go));
            output.WriteLine((handled ? "clicked " : "nothing handled the click on ") + path);
        }

        private static void Tap(TextWriter output, string rest)
        {
            string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length != 2 || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            { output.WriteLine("tap X Y"); return; }
            GreyboxPointerSurface surface = Object.FindFirstObjectByType<GreyboxPointerSurface>();
            if (surface == null) { output.WriteLine("no board to tap"); return; }
            EngineHost.Click(surface.gameObject, new Vector2(x, y));
            output.WriteLine("tapped " + x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture));
        }

        private static Vector2 CenterOf(GameObject go)
        {
            if (!(go.transform is RectTransform rect)) return Vector2.zero;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return new Vector2((corners[0].x + corners[2].x) * 0.5f, (corners[0].y + corners[2].y) * 0.5f);
        }

        /// <summary>An active object by path ("Root/Child"), by name, or by the label a button shows; the first in
        /// tree order. A label names the clickable object that holds it.</summary>
        private static GameObject Find(string target)
        {
            if (string.IsNullOrEmpty(target)) return null;
            var all = new List<GameObject>();
            foreach (GameObject root in EngineHost.GetRootObjects()) Collect(root, all);
            GameObject found = all.FirstOrDefault(g => PathOf(g) == target || PathOf(g).EndsWith("/" + target, StringComparison.Ordinal) && target.Contains('/'))
                ?? all.FirstOrDefault(g => g.name == target);
            if (found != null) return found;
            foreach (GameObject g in all)
            {
                TMP_Text label = g.GetComponent<TMP_Text>();
                if (label == null || !string.Equals(label.text?.Trim(), target, StringComparison.OrdinalIgnoreCase)) continue;
                for (Transform t = g.transform; t != null; t = t.parent)
                    if (t.GetComponent<Selectable>() != null || t.GetComponent<IPointerDownHandler>() != null || t.GetComponent<IPointerClickHandler>() != null)
                        return t.gameObject;
                return g;
            }
            return null;
        }

        private static void Collect(GameObject go, List<GameObject> all)
        {
            if (!go.activeInHierarchy) return;
            all.Add(go);
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, all);
        }

        private static string PathOf(GameObject go)
        {
            var names = new List<string>();
            for (Transform t = go.transform; t != null; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }
    }
}
