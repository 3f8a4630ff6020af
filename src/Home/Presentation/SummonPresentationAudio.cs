/*
 * Turns phase changes seen on a summon presentation sequence into one sound cue per phase, sent
 * through focus and play delegates that default to the application's summon audio channel. Observe
 * is meant to be called repeatedly: while open and animating it requests focus and cues only when
 * the phase differs from the last one seen; otherwise it releases focus and records the phase as
 * seen. Reset and Dispose release focus and forget the last phase.
 */
using System;
using IxlaLix.Tactics.Bootstrap;
using IxlaLix.Tactics.Progression;
using UnityEngine;

namespace IxlaLix.Tactics.Home.Presentation
{
    /// <summary>
    /// Bridges one semantic local SummonPresentationSequence phase source to
    /// the long-lived delivery audio channel. Applying an already-aggregated
    /// close/reconciled snapshot never replays a phase cue: the previous phase
    /// is initialized to the current state and stale owner focus is released.
    /// No file I/O, import cache, global singleton, protocol, save, seed, or
    /// provider-result dependency exists here.
    /// </summary>
    public sealed class SummonPresentationAudio : IDisposable
    {
        private readonly UnityEngine.Object owner;
        private readonly Func<UnityEngine.Object, bool, bool> focus;
        private readonly Func<PresentationSoundCue, UnityEngine.Object, bool> play;
        /// <summary>
        /// Last phase seen; null means none yet, so the next animating Observe cues whatever phase
        /// is current.
        /// </summary>
        private SummonPresentationPhase? previous;
        private bool focused;
        private bool disposed;

        public SummonPresentationAudio(UnityEngine.Object owner,
            Func<UnityEngine.Object, bool, bool> focus = null,
            Func<PresentationSoundCue, UnityEngine.Object, bool> play = null)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            this.owner = owner;
            this.focus = focus ?? ApplicationRoot.TrySetSummonAudioFocus;
            this.play = play ?? ApplicationRoot.TryPlaySummonPresentationSound;
        }

        public void Observe(SummonPresentationSequence sequence, bool isOpen)
        {
            if (disposed) return;
            if (sequence == null) throw new ArgumentNullException(nameof(sequence));
            // Recording the phase while idle means that phase's cue is not played if animation
            // later resumes from the same phase.
            if (!isOpen || !sequence.IsAnimating)
            {
                Release();
                previous = sequence.Phase;
                return;
            }

            // Focus is requested on every animating call, not just on phase changes.
            focused = focus(owner, true);
            if (previous == sequence.Phase) return;
            previous = sequence.Phase;
            // The phase is already recorded, so a cue skipped for lack of focus is not retried
            // later in that phase.
            if (!focused) return;

            switch (sequence.Phase)
            {
                case SummonPresentationPhase.AltarActivation:
                    play(PresentationSoundCue.SummonActivation, owner);
                    break;
                case SummonPresentationPhase.EnergyConvergence:
                    play(PresentationSoundCue.SummonConvergence, owner);
                    break;
                case SummonPresentationPhase.RarityReveal:
                    // A five-star result gets the rare cue; any other rarity, or no reveal data,
                    // gets the standard reveal cue.
                    play(sequence.Reveal?.NativeRarity == NativeRarity.FiveStar
                        ? PresentationSoundCue.SummonRareReveal
                        : PresentationSoundCue.SummonReveal, owner);
                    break;
                case SummonPresentationPhase.CharacterReveal:
                    play(PresentationSoundCue.Victory, owner);
                    break;
            }
        }

        /// <summary>
        /// Unlike the idle path of Observe, this forgets the last phase, so the current phase can
        /// be cued again.
        /// </summary>
        public void Reset()
        {
            Release();
            previous = null;
        }

        private void Release()
        {
            focus(owner, false);
            focused = false;
        }

        public void Dispose()
        {
            if (disposed) return;
            Reset();
            disposed = true;
        }
    }
}
