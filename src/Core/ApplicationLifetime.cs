/*
 * Guards a composition callback so it runs at most once per instance, reporting whether this call
 * ran it.
 */
using System;

namespace IxlaLix.Tactics.Core
{
    public sealed class ApplicationLifetime
    {
        private bool initializationStarted;

        public bool IsInitialized { get; private set; }

        public bool TryInitialize(Action compose)
        {
            if (compose == null)
            {
                throw new ArgumentNullException(nameof(compose));
            }

            if (initializationStarted)
            {
                return false;
            }

            // Set before compose runs, so a throwing compose leaves IsInitialized false and every
            // later call still returns false.
            initializationStarted = true;
            compose();
            IsInitialized = true;
            return true;
        }
    }
}
