/*
 * Keeps the reduced-effects setting as an immutable value and loads and saves it through a
 * preference store. The session reads the store once at construction, falling back to the default
 * of false when the store returns null or throws. After that it tracks what is shown separately
 * from whether it has been saved. The in-memory store simply holds the last value given to it.
 */
using System;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>Immutable device-presentation preference.</summary>
    public sealed class SummonPresentationPreferences
        : IEquatable<SummonPresentationPreferences>
    {
        public bool ReducedEffects { get; }
        public SummonPresentationPreferences(bool reducedEffects)
        {
            ReducedEffects = reducedEffects;
        }
        public static SummonPresentationPreferences Default
            => new SummonPresentationPreferences(false);
        public bool Equals(SummonPresentationPreferences other)
            => other != null && ReducedEffects == other.ReducedEffects;
        public override bool Equals(object other)
            => Equals(other as SummonPresentationPreferences);
        public override int GetHashCode() => ReducedEffects.GetHashCode();
    }

    /// <summary>
    /// Load returns null until a value is supplied or saved; Save rejects null.
    /// </summary>
    public sealed class MemorySummonPresentationPreferenceStore
        : ISummonPresentationPreferenceStore
    {
        private SummonPresentationPreferences stored;
        public MemorySummonPresentationPreferenceStore
            (SummonPresentationPreferences initial = null) { stored = initial; }
        public SummonPresentationPreferences Load() => stored;
        public void Save(SummonPresentationPreferences preferences)
            => stored = preferences
                ?? throw new ArgumentNullException(nameof(preferences));
    }

    /// <summary>
    /// Last-good session cache. A failed save retains the displayed setting
    /// without marking it as persisted.
    /// </summary>
    public sealed class SummonPresentationPreferenceSession
    {
        private readonly ISummonPresentationPreferenceStore store;
        public SummonPresentationPreferences Current { get; private set; }
        public bool IsPersisted { get; private set; }
        public SummonPresentationPreferenceSession
            (ISummonPresentationPreferenceStore store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            this.store = store;
            Current = SummonPresentationPreferences.Default;
            // Any exception from Load leaves the default in place with IsPersisted false.
            try
            {
                var loaded = store.Load();
                if (loaded != null)
                {
                    // Copies the loaded value into a new instance instead of keeping the store's
                    // object.
                    Current = new SummonPresentationPreferences(loaded.ReducedEffects);
                    IsPersisted = true;
                }
            }
            catch (Exception) { IsPersisted = false; }
        }
        public static SummonPresentationPreferenceSession CreateDeviceLocal()
        {
            return new SummonPresentationPreferenceSession(
                new PlayerPrefsSummonPresentationPreferenceStore());
        }
        /// <summary>
        /// Returns true without touching the store only when the value is unchanged and already
        /// saved; otherwise Current changes first, and an exception from Save is swallowed so the
        /// call returns false.
        /// </summary>
        public bool TrySetReducedEffects(bool reducedEffects)
        {
            if (Current.ReducedEffects == reducedEffects && IsPersisted)
                return true;
            Current = new SummonPresentationPreferences(reducedEffects);
            IsPersisted = false;
            try
            {
                store.Save(Current);
                IsPersisted = true;
            }
            catch (Exception) { }
            return IsPersisted;
        }
    }
}
