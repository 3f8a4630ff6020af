/*
 * Builds a temporary Home screen in Start: an EventSystem, a background-only camera, a scaled
 * overlay canvas and one button that asks the sibling M1SceneNavigation to enter battle. The whole
 * tree sits under one runtime root that stays inactive until every step and the extension check
 * have passed. Any exception in Start, including one thrown by the extension, hands off to
 * FailInitialization, which removes the root and disables this component. At most one
 * IM1HomeExtension on this GameObject is then given the canvas and navigation, and it can hide the
 * button through SetFallbackLauncherVisible.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace IxlaLix.Tactics.SceneNavigation
{
    [DisallowMultipleComponent, RequireComponent(typeof(M1SceneNavigation))]
    public sealed class M1HomeLauncher : MonoBehaviour
    {
        GameObject runtimeRoot; Button button; M1SceneNavigation navigation;
        public Camera HomeCamera { get; private set; }
        /// <summary>
        /// Null until Start creates the root, and again once the root has been destroyed.
        /// </summary>
        public Transform RuntimeRoot => runtimeRoot != null ? runtimeRoot.transform : null;
        void Start()
        {
            try
            {
                navigation = GetComponent<M1SceneNavigation>();
                // Preconditions are checked before anything is created, so failing here leaves
                // nothing to clean up.
                if (navigation == null || !navigation.enabled || TMP_Settings.defaultFontAsset == null) throw new System.InvalidOperationException("Home requires enabled M1SceneNavigation and the imported TMP default font. Run Create or Repair M1 Navigation and check TMP resources.");
                // Any existing EventSystem is refused because this launcher adds its own.
                if (FindObjectsByType<EventSystem>(FindObjectsSortMode.None).Length != 0) throw new System.InvalidOperationException("Temporary Home owns its EventSystem. Remove conflicting Home input objects before entering Play.");
                runtimeRoot = new GameObject("M1 Home Runtime");
                // Kept inactive so a partly built tree is neither drawn nor raycast until the
                // extension check passes.
                runtimeRoot.SetActive(false);
                runtimeRoot.transform.SetParent(transform, false);
                var eventSystemObject = new GameObject("Home EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
                eventSystemObject.transform.SetParent(runtimeRoot.transform, false);
                eventSystemObject.GetComponent<InputSystemUIInputModule>().pointerBehavior = UIPointerBehavior.SingleUnifiedPointer;
                var cameraObject = new GameObject("Home Background Camera", typeof(Camera));
                cameraObject.transform.SetParent(runtimeRoot.transform, false);
                HomeCamera = cameraObject.GetComponent<Camera>(); HomeCamera.clearFlags = CameraClearFlags.SolidColor;
                // A culling mask of 0 renders no scene objects, so the camera only clears the
                // screen to this colour.
                HomeCamera.backgroundColor = new Color(0.025F, 0.045F, 0.07F); HomeCamera.cullingMask = 0;
                var canvasObject = new GameObject("Home Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                canvasObject.transform.SetParent(runtimeRoot.transform, false); var canvas = (RectTransform)canvasObject.transform;
                canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                var scaler = canvasObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // With match 0.5, width and height ratios are blended logarithmically: at 1920x720
                // the ratios are 1.5 and 1, giving a scale of √1.5 ≈ 1.22.
                scaler.referenceResolution = new Vector2(1280F, 720F); scaler.matchWidthOrHeight = .5F;
                var buttonObject = new GameObject("Enter Greybox Battle", typeof(RectTransform), typeof(Image), typeof(Button));
                buttonObject.transform.SetParent(canvasObject.transform, false); var rect = (RectTransform)buttonObject.transform;
                // The button is centred and is 560x100 in reference units.
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5F, .5F); rect.sizeDelta = new Vector2(560, 100);
                var image = buttonObject.GetComponent<Image>(); image.color = new Color(.16F, .29F, .38F);
                button = buttonObject.GetComponent<Button>(); button.targetGraphic = image;
                // No automatic directional navigation leads off this button.
                button.navigation = new Navigation { mode = Navigation.Mode.None }; button.onClick.AddListener(EnterBattle);
                var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                labelObject.transform.SetParent(buttonObject.transform, false); var labelRect = (RectTransform)labelObject.transform;
                // The label stretches over the button, inset by 12 units left and right and 8 top
                // and bottom.
                labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one; labelRect.offsetMin = new Vector2(12, 8); labelRect.offsetMax = new Vector2(-12, -8);
                var label = labelObject.GetComponent<TextMeshProUGUI>(); label.font = TMP_Settings.defaultFontAsset;
                label.fontSize = 28; label.text = "ENTER GREYBOX BATTLE"; label.alignment = TextAlignmentOptions.Center; label.color = Color.white; label.raycastTarget = false;
                // Only components on this GameObject are searched, not children.
                var extensions = GetComponents<MonoBehaviour>().OfType<IM1HomeExtension>().ToArray();
                if (extensions.Length > 1) throw new System.InvalidOperationException("Home supports exactly one optional IM1HomeExtension on its launcher root.");
                runtimeRoot.SetActive(true);
                // Forces a layout pass so the extension sees current rect sizes.
                Canvas.ForceUpdateCanvases();
                // SingleOrDefault gives null when there is no extension, and the call is then
                // skipped.
                extensions.SingleOrDefault()?.Initialize(canvas, navigation);
            }
            catch (System.Exception exception) { FailInitialization(exception); }
        }

        void FailInitialization(System.Exception exception)
        {
            // Deactivated at once because Destroy only takes effect at the end of the frame.
            if (runtimeRoot != null) { runtimeRoot.SetActive(false); Destroy(runtimeRoot); }
            Debug.LogException(exception, this); enabled = false;
        }
        /// <summary>
        /// Disabled during the request to block repeat clicks, and re-enabled only if navigation
        /// refuses.
        /// </summary>
        void EnterBattle() { button.interactable = false; if (!navigation.TryEnterBattle()) button.interactable = true; }
        /// <summary>
        /// Throws if Start has not yet built the button.
        /// </summary>
        public void SetFallbackLauncherVisible(bool visible) { if (button == null) throw new System.InvalidOperationException("Home fallback launcher is not initialized yet."); button.gameObject.SetActive(visible); }
        void OnDestroy() { if (button != null) button.onClick.RemoveListener(EnterBattle); if (runtimeRoot != null) Destroy(runtimeRoot); }
    }
}
