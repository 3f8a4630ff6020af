/*
 * Builds and drives a full-screen Unity UI overlay that shows one of five elemental portraits
 * through a timed four-phase ceremony ending in a result view. The constructor creates the whole
 * hierarchy once under the given canvas and leaves it hidden. Open shows it, Play starts the
 * timeline, and the host calls Advance each frame to re-apply the safe-area layout, move elapsed
 * through fixed phase windows, trigger phase sounds and re-render. Select, Skip, Close and
 * Interrupt change the shared playing, elapsed, Phase and audio-suppression state, and Render
 * rebuilds every label, image and button state from that state. Dispose detaches listeners and
 * destroys the hierarchy.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.UI.Presentation;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace IxlaLix.Tactics.Home.Presentation
{
    public sealed class SummonLegendaryGallery : IDisposable
    {
        /// <summary>
        /// Supplies the portrait for the current element and the thumbnails for all five buttons;
        /// entries may be null, which Render treats as missing art.
        /// </summary>
        private readonly SummonLegendaryPreviewArtwork artwork;
        private readonly TextMeshProUGUI identity, disclosure;
        private readonly Image portrait;
        private readonly SummonAltarGraphic altar;
        /// <summary>
        /// Inset region derived from the screen safe area; every text and button is parented here,
        /// so moving it in ApplyLayout moves the whole layout.
        /// </summary>
        private readonly RectTransform safe;
        /// <summary>
        /// Slot i of elements, elementLabels and thumbnails belongs to ElementAt(i), so the three
        /// arrays must keep the same five-slot order.
        /// </summary>
        private readonly Button[] elements;
        private readonly TextMeshProUGUI[] elementLabels;
        private readonly RawImage[] thumbnails;
        /// <summary>
        /// The root GameObject is the key for requesting and releasing summon audio focus, so every
        /// focus call from this instance uses the same owner.
        /// </summary>
        private readonly UnityEngine.Object audioOwner;
        /// <summary>
        /// Seconds spent in each of the four animated phases, in timeline order.
        /// </summary>
        private const float ActivationDuration = .70f, ConvergenceDuration = .95f,
            RarityDuration = .75f, CharacterDuration = 1.15f;
        /// <summary>
        /// Cumulative phase boundaries in seconds: 0.70, 1.65, 2.40 and 3.55; the last is the total
        /// preview length.
        /// </summary>
        private const double ActivationEnd = ActivationDuration,
            ConvergenceEnd = ActivationEnd + ConvergenceDuration,
            RarityEnd = ConvergenceEnd + RarityDuration,
            PreviewEnd = RarityEnd + CharacterDuration;
        /// <summary>
        /// A single Advance step longer than this many seconds silences audio for the rest of the
        /// current run.
        /// </summary>
        private const float MaximumAudibleStep = .25f;
        /// <summary>
        /// Seconds into the current run, clamped to PreviewEnd; Render also passes it to the altar
        /// graphic.
        /// </summary>
        private double elapsed;
        /// <summary>
        /// Once set, stays set until the next Play or element selection, so later phase changes in
        /// the same run play no cue.
        /// </summary>
        private bool audioSuppressed;
        /// <summary>
        /// playing is true only between a non-reduced Play and the end, Skip, Close or Interrupt of
        /// that run; reduced is captured at Open and read by Play and Render.
        /// </summary>
        private bool playing, disposed, reduced;
        public RectTransform Root { get; }
        public Button ReplayButton { get; }
        public Button SkipButton { get; }
        public Button BackButton { get; }
        public SummonLegendaryPreviewCard Card { get; private set; }
        public SummonPresentationPhase Phase { get; private set; }
        public Image Portrait => portrait;
        public string DisclosureText => disclosure.text;
        public event Action Closed;
        /// <summary>
        /// False after Dispose and while the root is inactive; Select, Play, Advance, Skip and
        /// Close all return early when it is false.
        /// </summary>
        public bool IsOpen => !disposed && Root != null && Root.gameObject.activeSelf;
        /// <summary>
        /// Fraction 0 to 1 through the current phase; 1 whenever no run is in progress.
        /// </summary>
        public float PhaseProgress { get; private set; } = 1;
        /// <summary>
        /// Builds the hierarchy in drawing order: backdrop, title and disclosure, altar stage with
        /// portrait, identity line, five element buttons, then the three action buttons.
        /// </summary>
        public SummonLegendaryGallery(RectTransform canvas,
            SummonLegendaryPreviewArtwork illustrations = null)
        {
            if (canvas == null) throw new ArgumentNullException(nameof(canvas));
            // Without injected art, the default artwork loads five sprites from Resources.
            artwork = illustrations ?? new SummonLegendaryPreviewArtwork();
            Root = FantasyUiTheme.CreateRect(canvas, "Legendary Development Gallery",
                Vector2.zero, Vector2.one);
            audioOwner = Root.gameObject;
            // The full-screen backdrop receives raycasts so clicks do not reach UI behind the
            // overlay.
            FantasyUiTheme.AddPanel(Root, FantasyUiTheme.Midnight).raycastTarget = true;
            safe = FantasyUiTheme.CreateRect(Root, "Preview Safe Area",
                Vector2.zero, Vector2.one);
            Text("Preview Title", "LEGENDARY ART • DEVELOPMENT PREVIEW",
                25, FantasyUiTheme.Gold, .92f, 1);
            disclosure = Text("Preview Disclosure", string.Empty, 17,
                FantasyUiTheme.Ivory, .84f, .92f);
            var stage = FantasyUiTheme.CreateRect(safe, "Preview Stage",
                new Vector2(.02f, .23f), new Vector2(.98f, .84f));
            altar = stage.gameObject.AddComponent<SummonAltarGraphic>();
            altar.raycastTarget = false;
            var pose = FantasyUiTheme.CreateRect(stage, "Oracle Detailed Portrait",
                new Vector2(.22f, .04f), new Vector2(.78f, .98f));
            portrait = pose.gameObject.AddComponent<Image>();
            portrait.preserveAspect = true;
            portrait.raycastTarget = false;
            identity = Text("Preview Identity", string.Empty, 22,
                FantasyUiTheme.Gold, .17f, .23f);
            elements = new Button[5];
            elementLabels = new TextMeshProUGUI[5];
            thumbnails = new RawImage[5];
            for (int i = 0; i < 5; i++)
            {
                // Copy of the loop counter for the click closure; capturing i directly would make
                // all five listeners see its final value of 5.
                int index = i;
                // Five equal columns 0.2 wide along the band from 0.09 to 0.17 of the safe area's
                // height.
                elements[i] = Button(safe, "Preview Element " + i,
                    "", i * .2f, .2f, .09f, .17f, out elementLabels[i]);
                var eye = FantasyUiTheme.CreateRect(elements[i].transform,
                    "Oracle Codex Thumbnail", new Vector2(.02f, .06f),
                    new Vector2(.30f, .94f));
                thumbnails[i] = eye.gameObject.AddComponent<RawImage>();
                // Samples only the texture region from 0.34 to 0.70 across and 0.68 to 1.0 up, so
                // each thumbnail shows a crop rather than the whole image.
                thumbnails[i].uvRect = new Rect(
                    .34f, .68f, .36f, .32f);
                thumbnails[i].raycastTarget = false;
                // Starts the label at 0.30 of the button width, where the thumbnail ends, so the
                // two sit side by side.
                elementLabels[i].rectTransform.anchorMin = new Vector2(.30f, 0);
                elements[i].onClick.AddListener(() => Select(ElementAt(index)));
            }
            // The three action buttons share the lowest band, 0 to 0.085, in columns starting at
            // 0, 0.34 and 0.67.
            ReplayButton = Button(safe, "Play Legendary Preview", "PLAY PREVIEW",
                0, .34f, 0, .085f, out _);
            SkipButton = Button(safe, "Skip Legendary Preview", "SKIP VISUAL",
                .34f, .33f, 0, .085f, out _);
            BackButton = Button(safe, "Close Legendary Preview", "BACK TO ALTAR",
                .67f, .33f, 0, .085f, out _);
            ReplayButton.onClick.AddListener(Play);
            SkipButton.onClick.AddListener(Skip);
            BackButton.onClick.AddListener(Close);
            // SelectCore bypasses the IsOpen and playing checks, so Card is set and the hierarchy
            // rendered once before it is hidden.
            SelectCore(CharacterElement.Fire);
            Root.gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns the button for an element through its fixed slot; throws for an element outside
        /// the five slots.
        /// </summary>
        public Button ElementButton(CharacterElement element)
            => elements[IndexOf(element)];
        /// <summary>
        /// Shows the overlay above its siblings, resets to the Fire card at rest and fits the
        /// layout to the current screen; the reduced-effects choice holds until the next Open.
        /// </summary>
        public void Open(bool reducedEffects)
        {
            if (disposed) return;
            reduced = reducedEffects;
            Root.gameObject.SetActive(true);
            Root.SetAsLastSibling();
            SelectCore(CharacterElement.Fire);
            ApplyLayout(Screen.width, Screen.height, Screen.safeArea);
        }
        /// <summary>
        /// Ignored while closed or during a run, so the element cannot change mid-ceremony.
        /// </summary>
        public void Select(CharacterElement element)
        {
            if (!IsOpen || playing) return;
            SelectCore(element);
        }
        /// <summary>
        /// Replaces the card and returns to the resting result view with progress 1, releasing
        /// audio focus and clearing suppression so a later Play can sound cues again.
        /// </summary>
        private void SelectCore(CharacterElement element)
        {
            Card = new SummonLegendaryPreviewCard(element);
            StopAudio();
            playing = false;
            audioSuppressed = false;
            elapsed = 0;
            PhaseProgress = 1;
            Phase = SummonPresentationPhase.ResultConfirmation;
            Render();
        }
        /// <summary>
        /// With reduced effects nothing animates: it lands directly on ResultConfirmation with
        /// audio suppressed. Otherwise it restarts at AltarActivation with progress 0 and plays the
        /// activation cue here, because Advance only cues later phases.
        /// </summary>
        public void Play()
        {
            if (!IsOpen || playing) return;
            StopAudio();
            elapsed = 0;
            audioSuppressed = reduced;
            playing = !reduced;
            Phase = playing
                ? SummonPresentationPhase.AltarActivation
                : SummonPresentationPhase.ResultConfirmation;
            PhaseProgress = playing ? 0 : 1;
            if (playing)
                PlayPhaseSound(PresentationSoundCue.SummonActivation);
            Render();
        }
        /// <summary>
        /// Example: at elapsed 0.60 in AltarActivation, a delta of 0.20 gives 0.80 in
        /// EnergyConvergence, one phase on, so the convergence cue plays. A delta of 1.20 from the
        /// same point lands at 1.80 in RarityReveal; the step exceeds 0.25, so audio is suppressed
        /// for the rest of the run.
        /// </summary>
        public void Advance(float delta)
        {
            if (!IsOpen) return;
            // Canvas size and safe area may change independently of the open
            // event on physical-device orientation changes while the card is
            // idle, so keep its already simple layout current on every frame.
            ApplyLayout(Screen.width, Screen.height, Screen.safeArea);
            if (!playing) return;
            // Checked only once a run is active, so invalid deltas are ignored while idle.
            if (float.IsNaN(delta) || float.IsInfinity(delta) || delta < 0)
                throw new ArgumentOutOfRangeException(nameof(delta));
            var old = Phase;
            // Clamps at PreviewEnd so repeated frames cannot push elapsed past the final boundary.
            elapsed = Math.Min(PreviewEnd, elapsed + delta);
            SetPreviewFrame();
            // Phases compare by enum order; a jump of more than one phase or an over-long step
            // stops any current cue and blocks later ones.
            if (delta > MaximumAudibleStep || Phase > old + 1)
            {
                audioSuppressed = true;
                StopAudio();
            }
            // Only single-step moves into convergence or rarity cue a sound here; character reveal
            // has no cue in this method.
            if (!audioSuppressed && Phase != old && Phase == old + 1)
            {
                if (Phase == SummonPresentationPhase.EnergyConvergence)
                    PlayPhaseSound(PresentationSoundCue
                        .SummonConvergence);
                else if (Phase == SummonPresentationPhase.RarityReveal)
                    PlayPhaseSound(PresentationSoundCue.SummonRareReveal);
            }
            // Reaching the end finishes the run: focus is released and the following Render
            // re-enables the resting controls.
            if (Phase == SummonPresentationPhase.ResultConfirmation)
            {
                playing = false;
                StopAudio();
            }
            Render();
        }
        /// <summary>
        /// Jumps to the finished state from any point while open; audio stays suppressed until the
        /// next Play or selection.
        /// </summary>
        public void Skip()
        {
            if (!IsOpen) return;
            playing = false;
            audioSuppressed = true;
            elapsed = PreviewEnd;
            Phase = SummonPresentationPhase.ResultConfirmation;
            PhaseProgress = 1;
            StopAudio();
            Render();
        }
        /// <summary>
        /// Stops the run and hides the overlay before raising Closed, so handlers already see
        /// IsOpen as false.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            Interrupt();
            Root.gameObject.SetActive(false);
            Closed?.Invoke();
        }
        /// <summary>
        /// Halts the run and releases focus without changing Phase or elapsed and without
        /// re-rendering; it has no IsOpen check.
        /// </summary>
        public void Interrupt()
        {
            playing = false;
            audioSuppressed = true;
            StopAudio();
        }
        /// <summary>
        /// Maps elapsed to the phase whose window contains it and to the fraction of that window
        /// passed. Example: elapsed 1.00 is past 0.70 but below 1.65, so the phase is
        /// EnergyConvergence and progress is (1.00 − 0.70) / 0.95 ≈ 0.32.
        /// </summary>
        private void SetPreviewFrame()
        {
            double start, duration;
            if (elapsed < ActivationEnd)
            {
                Phase = SummonPresentationPhase.AltarActivation;
                start = 0;
                duration = ActivationDuration;
            }
            else if (elapsed < ConvergenceEnd)
            {
                Phase = SummonPresentationPhase.EnergyConvergence;
                start = ActivationEnd;
                duration = ConvergenceDuration;
            }
            else if (elapsed < RarityEnd)
            {
                Phase = SummonPresentationPhase.RarityReveal;
                start = ConvergenceEnd;
                duration = RarityDuration;
            }
            else if (elapsed < PreviewEnd)
            {
                Phase = SummonPresentationPhase.CharacterReveal;
                start = RarityEnd;
                duration = CharacterDuration;
            }
            else
            {
                // At or past PreviewEnd, progress is pinned to 1 and the division below is
                // skipped.
                Phase = SummonPresentationPhase.ResultConfirmation;
                PhaseProgress = 1;
                return;
            }

            PhaseProgress = Mathf.Clamp01((float)((elapsed - start) / duration));
        }
        /// <summary>
        /// Asks for focus first and plays the cue only if focus is granted; suppression returns
        /// before any focus request.
        /// </summary>
        private void PlayPhaseSound(PresentationSoundCue cue)
        {
            if (audioSuppressed || !ApplicationRoot.TrySetSummonAudioFocus(
                audioOwner, true)) return;
            ApplicationRoot.TryPlaySummonPresentationSound(cue, audioOwner);
        }
        private void StopAudio()
            => ApplicationRoot.TrySetSummonAudioFocus(audioOwner, false);
        /// <summary>
        /// Rebuilds the visible state from Phase, Card, playing and elapsed; the comparisons rely
        /// on the phase enum being declared in timeline order.
        /// </summary>
        private void Render()
        {
            bool reveal = Phase >= SummonPresentationPhase.CharacterReveal;
            bool rarity = Phase >= SummonPresentationPhase.RarityReveal;
            // The portrait stays hidden before character reveal and whenever the element has no
            // sprite.
            var sprite = reveal ? artwork.Get(Card.Element) : null;
            portrait.sprite = sprite;
            portrait.gameObject.SetActive(reveal && sprite != null);
            identity.text = reveal
                ? Card.WorkingTitle + " • " + Card.Element.ToString()
                    .ToUpperInvariant() + " • 5-STAR (PREVIEW)"
                : "VISUAL RITUAL PREVIEW";
            // The second disclosure line picks among three states: before reveal, revealed without
            // art, and revealed with art.
            disclosure.text = Card.Disclosure + "\n"
                + (!reveal ? "Ceremony study only • identity appears at character reveal"
                : sprite == null ? "Artwork unavailable • text preview remains usable"
                : "Original raster pilot • no acquisition here; playable access is a separate internal QA action");
            // The altar gets five stars and the element name only from RarityReveal on; earlier
            // phases get zero and an empty label.
            altar.SetFrame(Phase, PhaseProgress, (float)elapsed,
                rarity ? 5 : 0, rarity ? Card.Element.ToString() : string.Empty,
                reduced, true);
            // During a run the element buttons are hidden, disabled and emptied; at rest the
            // selected element is marked with [X].
            for (int i = 0; i < 5; i++)
            {
                elements[i].gameObject.SetActive(!playing);
                var element = ElementAt(i);
                elementLabels[i].text = playing ? string.Empty
                    : (Card.Element == element ? "[X] " : "[ ] ")
                        + element.ToString().ToUpperInvariant();
                var eye = playing ? null : artwork.Get(element);
                thumbnails[i].texture = eye == null ? null : eye.texture;
                thumbnails[i].enabled = eye != null;
                elements[i].interactable = !playing;
            }
            // Replay is usable only at rest and Skip only during a run.
            ReplayButton.interactable = !playing;
            SkipButton.interactable = playing;
        }
        /// <summary>
        /// Converts a pixel safe area into anchor fractions of the screen. Example: 1000 by 500
        /// with a safe area from (40, 0) to (960, 480) gives anchors (0.04, 0) to (0.96, 0.96),
        /// then a further 12 px inset at the sides and 8 px at top and bottom.
        /// </summary>
        public void ApplyLayout(float width, float height, Rect area)
        {
            if (disposed) return;
            // Floors the size at 1 so the divisions below never divide by zero.
            width = Mathf.Max(1, width);
            height = Mathf.Max(1, height);
            // Clamp synthetic/invalid APIs without ever shrinking a safe area.
            float left = Mathf.Clamp(area.xMin, 0, width);
            float right = Mathf.Clamp(area.xMax, 0, width);
            float bottom = Mathf.Clamp(area.yMin, 0, height);
            float top = Mathf.Clamp(area.yMax, 0, height);
            // An empty or inverted area after clamping falls back to the full screen.
            if (right <= left || top <= bottom)
            {
                left = bottom = 0;
                right = width;
                top = height;
            }
            safe.anchorMin = new Vector2(left / width, bottom / height);
            safe.anchorMax = new Vector2(right / width, top / height);
            safe.offsetMin = new Vector2(12, 8);
            safe.offsetMax = new Vector2(-12, -8);
        }
        /// <summary>
        /// Creates a full-width text band between two vertical anchor fractions of the safe area,
        /// auto-sized from 12 up to the requested size, with rich text off.
        /// </summary>
        private TextMeshProUGUI Text(string name, string value, float size,
            Color color, float low, float high)
        {
            var text = FantasyUiTheme.CreateText(safe, name, value, size, color, TextAlignmentOptions.Center);
            var rt = (RectTransform)text.transform;
            rt.anchorMin = new Vector2(0, low);
            rt.anchorMax = new Vector2(1, high);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            text.richText = false;
            text.raycastTarget = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = 12;
            text.fontSizeMax = size;
            return text;
        }
        /// <summary>
        /// Creates a slate panel button spanning left to left + width across and low to high up its
        /// parent, inset 4 by 2 px, and returns its auto-sized 10 to 16 label through text.
        /// </summary>
        private static Button Button(Transform parent, string name, string value,
            float left, float width, float low, float high,
            out TextMeshProUGUI text)
        {
            var rt = FantasyUiTheme.CreateRect(parent, name,
                new Vector2(left, low), new Vector2(left + width, high),
                new Vector2(4, 2), new Vector2(-4, -2));
            var image = FantasyUiTheme.AddPanel(rt, FantasyUiTheme.Slate);
            FantasyUiTheme.AddOutline(image, FantasyUiTheme.GoldDark);
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = new UnityEngine.UI.Navigation
                { mode = UnityEngine.UI.Navigation.Mode.Automatic };
            var colors = button.colors;
            colors.highlightedColor = FantasyUiTheme.Gold;
            colors.selectedColor = FantasyUiTheme.Cyan;
            colors.pressedColor = Color.gray;
            button.colors = colors;
            text = FantasyUiTheme.CreateText(rt, "Label", value, 16,
                FantasyUiTheme.Ivory, TextAlignmentOptions.Center);
            var label = (RectTransform)text.transform;
            label.anchorMin = Vector2.zero;
            label.anchorMax = Vector2.one;
            label.offsetMin = new Vector2(4, 2);
            label.offsetMax = new Vector2(-4, -2);
            text.raycastTarget = false;
            text.richText = false;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10;
            text.fontSizeMax = 16;
            return button;
        }

        /// <summary>
        /// Fixed slot order shared with the artwork lookup; any index outside 0 to 3 yields Dark.
        /// </summary>
        private static CharacterElement ElementAt(int index)
        {
            switch (index)
            {
                case 0: return CharacterElement.Fire;
                case 1: return CharacterElement.Water;
                case 2: return CharacterElement.Wind;
                case 3: return CharacterElement.Light;
                default: return CharacterElement.Dark;
            }
        }
        /// <summary>
        /// Linear search of the five slots; throws for any element not among them.
        /// </summary>
        private static int IndexOf(CharacterElement element)
        {
            for (int i = 0; i < 5; i++)
                if (ElementAt(i) == element) return i;
            throw new ArgumentOutOfRangeException(nameof(element));
        }
        /// <summary>
        /// Interrupts first so focus is released while the instance is still live, then blocks
        /// further use, drops Closed subscribers and button listeners, and destroys the root with
        /// Destroy in play mode or DestroyImmediate otherwise.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            Interrupt();
            disposed = true;
            Closed = null;
            foreach (var button in elements)
                if (button != null) button.onClick.RemoveAllListeners();
            foreach (var button in new[]
            { ReplayButton, SkipButton, BackButton })
                if (button != null) button.onClick.RemoveAllListeners();
            if (Root != null)
            {
                Root.gameObject.SetActive(false);
                if (Application.isPlaying) UnityEngine.Object.Destroy(Root.gameObject);
                else UnityEngine.Object.DestroyImmediate(Root.gameObject);
            }
        }
    }
}
