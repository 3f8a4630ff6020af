/*
 * Plays scene music and short sound-effect cues for the application, and is built by Create under
 * an owner transform. Initialize loads preferences, then creates a looping music source, a second
 * looping source for the login crossfade and a pool of four effect voices, each voice with a
 * low-pass filter. It then subscribes to scene load and unload. Scene paths drive SetContext,
 * which selects home or battle music or starts the login intro that Update crossfades into a calm
 * loop. A single summon-focus owner can claim voices for preview playback and ducks the music
 * while it holds focus; ApplyVolumes recomputes every source volume from the preferences, the
 * login fade and the focus state.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.Bootstrap
{
    [DisallowMultipleComponent]
    public sealed class PresentationAudioRuntime : MonoBehaviour, IDisposable
    {
        public const String LoginContext = "DALVEREX/ALPHA/LOGIN";
        private const Single MusicGain = 0.25f;
        /// <summary>
        /// loginElapsed counts unscaled seconds since the intro started; the calm loop begins at 4
        /// s and the intro fades out over the following 2 s.
        /// </summary>
        private AudioSource loginCalm; private AudioClip loginIntroClip, loginCalmClip; private Single loginElapsed; private Boolean loginPlaying; private const Single LoginIntroSeconds = 4f, LoginFadeSeconds = 2f;
        private const Single SfxGain = 0.15f;
        /// <summary>
        /// Negative infinity lets the first hover pass the 0.075 s throttle.
        /// </summary>
        private Single lastHover = Single.NegativeInfinity;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first click always passes.
        /// </summary>
        private Int32 lastClickFrame = -1;
        private PresentationAudioCatalog catalog;
        private IAudioPreferenceStore store;
        private AudioSource music;
        private AudioSource[] voices;
        private AudioLowPassFilter[] voiceFilters;
        /// <summary>
        /// Owner per voice, null for voices started by Play(cue). Comparisons cast to object so
        /// that they test reference identity rather than Unity's destroyed-object equality.
        /// </summary>
        private UnityEngine.Object[] voiceOwners;
        private UnityEngine.Object summonFocusOwner;
        /// <summary>
        /// Set only when this runtime added the listener itself, so Dispose disables only that
        /// listener.
        /// </summary>
        private AudioListener ownedListener;
        private Int32 nextVoice;
        private String context;
        private Boolean initialized, disposed;

        public PresentationAudioPreferences Preferences { get; private set; }
        public Boolean PreferencesSaved { get; private set; }

        public static PresentationAudioRuntime Create(Transform owner, PresentationAudioCatalog catalog, IAudioPreferenceStore preferences = null)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            // Includes inactive children, so an owner can hold at most one runtime.
            if (owner.GetComponentInChildren<PresentationAudioRuntime>(true) != null)
                throw new InvalidOperationException("The application owner already has presentation audio.");
            GameObject host = new GameObject("Application Presentation Audio");
            // While the host is inactive, OnEnable and Update do not run; SetActive(true) later
            // runs OnEnable, which calls SetContext now that initialized is true.
            host.SetActive(false);
            host.transform.SetParent(owner, false);
            PresentationAudioRuntime runtime = host.AddComponent<PresentationAudioRuntime>();
            try
            {
                runtime.Initialize(catalog, preferences ?? new PlayerPrefsAudioPreferenceStore());
                host.SetActive(true);
                // This repeats the path OnEnable just applied, so it usually leaves
                // already-playing music untouched.
                runtime.SetContext(UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
                return runtime;
            }
            catch { runtime.Dispose(); throw; }
        }

        private void Initialize(PresentationAudioCatalog source, IAudioPreferenceStore preferences)
        {
            if (initialized) throw new InvalidOperationException("Audio runtime already initialized.");
            catalog = source; store = preferences;
            // A null load falls back to defaults but still counts as saved; a storage exception
            // gives defaults marked unsaved.
            try { Preferences = preferences.Load() ?? PresentationAudioPreferences.Default; PreferencesSaved = true; }
            catch (PlayerPrefsException) { UseDefaultPreferences(); }
            catch (IOException) { UseDefaultPreferences(); }
            catch (UnauthorizedAccessException) { UseDefaultPreferences(); }
            // A missing intro or calm clip loads as null, and SetContext then skips the login
            // crossfade.
            music = Source(true); loginCalm = Source(true); loginIntroClip = Resources.Load<AudioClip>("AlphaLoginIntro"); loginCalmClip = Resources.Load<AudioClip>("AlphaLoginCalm");
            voices = new AudioSource[4]; voiceOwners = new UnityEngine.Object[4]; voiceFilters = new AudioLowPassFilter[4];
            for (Int32 i = 0; i < voices.Length; i++)
            {
                GameObject host = new GameObject("Presentation SFX Voice " + i);
                host.transform.SetParent(transform, false);
                voices[i] = Source(false, host);
                voiceFilters[i] = host.AddComponent<AudioLowPassFilter>();
                ResetVoiceFilter(i);
            }
            // Counts only active listeners, so a listener is added only when none is active.
            if (UnityEngine.Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None).Length == 0)
                ownedListener = gameObject.AddComponent<AudioListener>();
            initialized = true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += SceneUnloaded;
            // ApplyVolumes touches music, loginCalm and every voice, so it runs only after all of
            // them exist.
            ApplyVolumes();
        }

        private AudioSource Source(Boolean loop, GameObject host = null)
        {
            AudioSource source = (host == null ? gameObject : host).AddComponent<AudioSource>();
            // Volume starts at 0 until ApplyVolumes sets it; a spatialBlend of 0 keeps the sound
            // 2D.
            source.playOnAwake = false; source.loop = loop; source.spatialBlend = 0f; source.pitch = 1f; source.dopplerLevel = 0f; source.volume = 0f;
            return source;
        }

        private void ResetVoiceFilter(Int32 index)
        {
            if (voiceFilters == null || voiceFilters[index] == null) return;
            AudioLowPassFilter filter = voiceFilters[index];
            filter.enabled = false;
            // A disabled filter with a 22000 Hz cutoff leaves the voice effectively unfiltered.
            filter.cutoffFrequency = 22000f;
            filter.lowpassResonanceQ = 1f;
        }

        private void ConfigureVoiceFilter(Int32 index, PresentationSoundCue cue)
        {
            // Cues not listed return after the reset and play unfiltered.
            ResetVoiceFilter(index);
            Single cutoff;
            switch (cue)
            {
                case PresentationSoundCue.Cast: cutoff = 2200f; break;
                case PresentationSoundCue.Magic: cutoff = 2500f; break;
                case PresentationSoundCue.Heal: cutoff = 3200f; break;
                case PresentationSoundCue.MagicImpact: cutoff = 2500f; break;
                case PresentationSoundCue.SummonActivation: cutoff = 1800f; break;
                case PresentationSoundCue.SummonConvergence: cutoff = 2000f; break;
                case PresentationSoundCue.SummonReveal: cutoff = 2400f; break;
                case PresentationSoundCue.SummonRareReveal: cutoff = 2800f; break;
                default: return;
            }
            AudioLowPassFilter filter = voiceFilters[index];
            filter.cutoffFrequency = cutoff;
            filter.enabled = true;
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only these three scene paths switch the context and clear voices on load; loading
            // any other scene leaves audio running.
            if (scene.path == "Assets/_Game/Scenes/01_Home.unity" || scene.path == "Assets/_Game/Scenes/10_Battle.unity" || scene.path == "Assets/_Game/Scenes/00_Boot.unity") {
                ClearSummonFocus();
                StopEffects();
                SetContext(scene.path);
            }
        }

        private void SceneUnloaded(Scene scene)
        {
            // Unloading home or battle stops effects but leaves the music context unchanged.
            if (scene.path == "Assets/_Game/Scenes/01_Home.unity" || scene.path == "Assets/_Game/Scenes/10_Battle.unity") {
                ClearSummonFocus();
                StopEffects();
            }
        }

        private void UseDefaultPreferences()
        {
            Preferences = PresentationAudioPreferences.Default; PreferencesSaved = false;
        }

        public void SetContext(String scenePath)
        {
            if (!initialized || disposed) return;
            Boolean changed = !StringComparer.Ordinal.Equals(context, scenePath);
            context = scenePath;
            // Any change of path, compared ordinally, stops the login music, the focus and the
            // effects.
            if (changed) { StopLoginMusic(); ClearSummonFocus(); StopEffects(); }
            // Without both login clips, the login path falls through to the selection below, gets
            // a null clip and ends in silence.
            if (scenePath == LoginContext && loginIntroClip != null && loginCalmClip != null)
            {
                // Re-entering the login context while it is already playing does not restart the
                // intro.
                if (!loginPlaying && isActiveAndEnabled)
                {
                    loginPlaying = true; loginElapsed = 0;
                    // The intro plays once; the calm clip is queued here and started by Update at
                    // 4 s.
                    music.Stop(); music.loop = false; music.clip = loginIntroClip;
                    loginCalm.Stop(); loginCalm.clip = loginCalmClip;
                    ApplyVolumes(); music.Play();
                }
                return;
            }
            // Restores looping, which the login intro switched off.
            music.loop = true;
            AudioClip clip = catalog == null ? null : scenePath == "Assets/_Game/Scenes/01_Home.unity" ? catalog.HomeMusic : scenePath == "Assets/_Game/Scenes/10_Battle.unity" ? catalog.BattleMusic : null;
            // If the same clip is already playing it keeps going, so reloading home does not
            // restart home music.
            if (music.clip == clip && music.isPlaying) return;
            music.Stop(); music.clip = clip;
            if (clip != null && isActiveAndEnabled) music.Play();
        }

        public Boolean Play(PresentationSoundCue cue)
        {
            // Plays an unowned cue; it returns false without sound when muted, when master or sfx
            // is zero, when inactive, or when the catalog or clip is missing.
            if (!initialized || disposed || !isActiveAndEnabled || Preferences.Muted
                || Preferences.Master <= 0f || Preferences.Sfx <= 0f || catalog == null) return false;
            AudioClip clip = catalog.Find(cue);
            if (clip == null) return false;
            // A hover less than 0.075 s of unscaled time after the previous one, or a second click
            // in the same frame, is dropped; for example, hovers at 1.00 s and 1.05 s play only
            // the first.
            if (cue == PresentationSoundCue.UiHover && Time.unscaledTime - lastHover < .075f) return false;
            if (cue == PresentationSoundCue.UiClick && lastClickFrame == Time.frameCount) return false;
            if (cue == PresentationSoundCue.UiHover) lastHover = Time.unscaledTime;
            if (cue == PresentationSoundCue.UiClick) lastClickFrame = Time.frameCount;
            Int32 index = nextVoice;
            // The first idle voice wins; when all four are busy, the voice at nextVoice is taken.
            // For example, with nextVoice at 2, voice 2 is stopped and reused and nextVoice
            // becomes 3.
            for (Int32 i = 0; i < voices.Length; i++) if (!voices[i].isPlaying) { index = i; break; }
            nextVoice = (index + 1) % voices.Length;
            AudioSource voice = voices[index];
            // Clearing the owner detaches a taken voice from any focus owner, so ClearSummonFocus
            // will not stop this cue.
            voiceOwners[index] = null;
            voice.Stop();
            ConfigureVoiceFilter(index, cue);
            voice.clip = clip; voice.Play();
            return true;
        }

        public Boolean SetSummonFocus(UnityEngine.Object owner, Boolean focused)
        {
            // The object cast rejects a true null reference; the Unity comparison below also
            // rejects a destroyed owner.
            if (!initialized || disposed || (object)owner == null) return false;
            PruneSummonFocus();
            if (focused)
            {
                // Focus is granted only in the home context, while active, and only when no other
                // owner holds it; the current owner asking again succeeds.
                if (owner == null || !isActiveAndEnabled || !StringComparer.Ordinal.Equals(context, "Assets/_Game/Scenes/01_Home.unity") ||
                    (summonFocusOwner != null && (object)summonFocusOwner != (object)owner)) return false;
                summonFocusOwner = owner;
                ApplyVolumes();
                return true;
            }
            // Only the current owner can release focus.
            if ((object)summonFocusOwner != (object)owner) return false;
            ClearSummonFocus();
            return true;
        }

        public Boolean Play(PresentationSoundCue cue, UnityEngine.Object owner)
        {
            // The owner must already hold summon focus, or PlayOwnedClip returns false.
            return PlayOwnedClip(cue, catalog == null ? null : catalog.Find(cue), owner, false);
        }

        private Boolean PlayOwnedClip(PresentationSoundCue cue, AudioClip clip, UnityEngine.Object owner, Boolean replaceOwnedVoices)
        {
            PruneSummonFocus();
            if (!initialized || disposed || !isActiveAndEnabled || owner == null || clip == null || (object)summonFocusOwner != (object)owner || Preferences.Muted || Preferences.Master <= 0f || Preferences.Sfx <= 0f) return false;
            // A preview first frees this owner's voices so that the new clip finds an idle one.
            if (replaceOwnedVoices) {
                for (Int32 i = 0; i < voices.Length; i++) {
                    if ((object)voiceOwners[i] == (object)owner) {
                        voices[i].Stop();
                        ResetVoiceFilter(i);
                        voices[i].clip = null;
                        voiceOwners[i] = null;
                    }
                }
            }
            Int32 index = -1;
            for (Int32 i = 0; i < voices.Length; i++) if (!voices[i].isPlaying) { index = i; break; }
            // With no idle voice, only one of this owner's own voices can be reused; unowned cues
            // and other owners' voices are never taken.
            if (index < 0) for (Int32 i = 0; i < voices.Length; i++) if ((object)voiceOwners[i] == (object)owner) { index = i; break; }
            if (index < 0) return false;
            if (cue == PresentationSoundCue.UiHover && Time.unscaledTime - lastHover < .075f) return false;
            if (cue == PresentationSoundCue.UiClick && lastClickFrame == Time.frameCount) return false;
            if (cue == PresentationSoundCue.UiHover) lastHover = Time.unscaledTime;
            if (cue == PresentationSoundCue.UiClick) lastClickFrame = Time.frameCount;
            AudioSource voice = voices[index];
            voice.Stop();
            ConfigureVoiceFilter(index, cue);
            voiceOwners[index] = owner;
            voice.clip = clip; voice.Play();
            return true;
        }

        public Boolean PlayAlphaPreview(PresentationSoundCue cue, UnityEngine.Object owner, Boolean legacy)
        {
            if (!initialized || disposed || !isActiveAndEnabled || owner == null || catalog == null ||
                Preferences.Muted || Preferences.Master <= 0f || Preferences.Sfx <= 0f) return false;
            // Cast, Magic and Heal are always accepted; MagicImpact and the four summon cues are
            // accepted only when legacy is false.
            if (cue != PresentationSoundCue.Cast && cue != PresentationSoundCue.Magic && cue != PresentationSoundCue.Heal &&
                (legacy || (cue != PresentationSoundCue.MagicImpact && cue != PresentationSoundCue.SummonActivation &&
                            cue != PresentationSoundCue.SummonConvergence && cue != PresentationSoundCue.SummonReveal &&
                            cue != PresentationSoundCue.SummonRareReveal)))
                return false;
            AudioClip clip = legacy ? catalog.FindLegacy(cue) : catalog.Find(cue);
            // Takes focus itself, so it fails when another owner holds focus or the context is not
            // home.
            if (clip == null || !SetSummonFocus(owner, true)) return false;
            return PlayOwnedClip(cue, clip, owner, true);
        }

        private void ClearSummonFocus()
        {
            UnityEngine.Object previous = summonFocusOwner;
            summonFocusOwner = null;
            if (voices != null && voiceOwners != null)
            {
                for (Int32 i = 0; i < voices.Length; i++)
                {
                    // Only the previous owner's voices stop; unowned cues keep playing.
                    if ((object)previous != null && (object)voiceOwners[i] == (object)previous)
                    {
                        if (voices[i] != null) { voices[i].Stop(); voices[i].clip = null; }
                        ResetVoiceFilter(i);
                        voiceOwners[i] = null;
                    }
                }
            }
            // The guards let this run during teardown; the call restores music from the 0.35 duck.
            if (music != null && Preferences != null) ApplyVolumes();
        }

        private void PruneSummonFocus()
        {
            // A destroyed Unity object equals null while the reference is still set; this releases
            // focus held by a destroyed owner.
            if ((object)summonFocusOwner != null && summonFocusOwner == null) ClearSummonFocus();
        }

        private void Update()
        {
            PruneSummonFocus();
            if (!loginPlaying || disposed) return;
            // Unscaled time keeps the crossfade moving when Time.timeScale is 0.
            loginElapsed += Time.unscaledDeltaTime;
            // From 4 s to 6 s ApplyVolumes crossfades the two sources; at 6 s the intro stops and
            // loginPlaying stays true, so the calm loop keeps full gain.
            if (loginElapsed >= LoginIntroSeconds && !loginCalm.isPlaying) loginCalm.Play();
            if (loginElapsed >= LoginIntroSeconds + LoginFadeSeconds && music.isPlaying) music.Stop();
            ApplyVolumes();
        }

        private void StopLoginMusic()
        {
            loginPlaying = false; loginElapsed = 0;
            if (loginCalm != null) { loginCalm.Stop(); loginCalm.clip = null; }
        }

        public Boolean TrySetPreferences(PresentationAudioPreferences value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (!initialized || disposed) return false;
            // Equal preferences that are already saved return without writing; equal but unsaved
            // ones retry the save.
            if (value.Equals(Preferences) && PreferencesSaved) return true;
            Preferences = value; ApplyVolumes();
            // Muting, or a zero master or sfx volume, also cuts effects that are already playing.
            if (value.Muted || value.Master == 0f || value.Sfx == 0f) StopEffects();
            PreferencesSaved = false;
            // On a storage failure the new preferences stay applied but PreferencesSaved remains
            // false.
            try { store.Save(value); PreferencesSaved = true; return true; }
            catch (PlayerPrefsException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private void ApplyVolumes()
        {
            Single oldMaster = Preferences.Muted ? 0f : Preferences.Master;
            // fade is 0 before 4 s; at 5 s it is (5 - 4) / 2 = 0.5, so the intro and calm sources
            // each get half of introGain.
            Single fade = loginPlaying ? Mathf.Clamp01((loginElapsed - LoginIntroSeconds) / LoginFadeSeconds) : 0;
            Single introGain = oldMaster * Preferences.Music * MusicGain;
            // For example, with master 1 and music 0.8, the base gain is 0.8 * 0.25 = 0.2, or 0.07
            // while a summon focus ducks it to 0.35.
            music.volume = introGain * (loginPlaying ? 1 - fade : summonFocusOwner != null ? .35f : 1f);
            if (loginCalm != null) loginCalm.volume = loginPlaying ? introGain * fade : 0;
            // Every voice shares one gain; master 1 and sfx 1 give 0.15.
            Single gain = oldMaster * Preferences.Sfx * SfxGain;
            foreach (AudioSource voice in voices) voice.volume = gain;
        }

        public void StopEffects()
        {
            if (voices == null) return;
            for (Int32 i = 0; i < voices.Length; i++)
            {
                if (voices[i] != null) { voices[i].Stop(); voices[i].clip = null; }
                ResetVoiceFilter(i);
                voiceOwners[i] = null;
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= SceneUnloaded;
            ClearSummonFocus();
            StopEffects();
            if (music != null) { music.Stop(); music.clip = null; }
            StopLoginMusic();
            catalog = null; store = null;
            if (ownedListener != null) ownedListener.enabled = false;
            // Destroying the host raises OnDestroy, which after disposal only drops references.
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }

        private void OnEnable()
        {
            // Re-enabling reapplies the active scene's path; because OnDisable stopped the music,
            // the clip then restarts from its beginning.
            if (initialized && !disposed) SetContext(UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
        }

        private void OnDisable()
        {
            // The context is kept, so a later OnEnable restores music for the same path.
            StopLoginMusic(); ClearSummonFocus(); StopEffects();
            if (music != null) music.Stop();
        }

        private void OnDestroy()
        {
            // Covers destruction without Dispose, such as a destroyed parent: the same teardown
            // except the self-destroy.
            if (!disposed) { disposed = true; StopLoginMusic(); UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded; UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= SceneUnloaded; ClearSummonFocus(); StopEffects(); if (music != null) { music.Stop(); music.clip = null; } }
            catalog = null; store = null;
            // Nulling these makes the null guards in later calls treat everything as already
            // stopped.
            voices = null; voiceFilters = null; voiceOwners = null; summonFocusOwner = null; music = null; ownedListener = null;
        }
    }
}
