/*
 * On Start, hands the serialized session seed to ApplicationRoot.EnterFromBoot; any exception
 * disables this component and logs a recovery hint with the exception message.
 */
using System;
using UnityEngine;

namespace IxlaLix.Tactics.Bootstrap
{
    [DisallowMultipleComponent]
    public sealed class BootEntryPoint : MonoBehaviour
    {
        [SerializeField] private M3ApplicationSessionSeed sessionSeed;

        public M3ApplicationSessionSeed SessionSeed => sessionSeed;

        private void Start()
        {
            try { ApplicationRoot.EnterFromBoot(sessionSeed); }
            catch (Exception exception)
            {
                enabled = false;
                // Passing the component as log context makes the Console entry select this object
                // when clicked.
                Debug.LogError(
                    "Boot initialization failed. Run Create or Repair M3 Session, then reload Boot. " +
                    exception.Message,
                    this);
            }
        }
    }
}
