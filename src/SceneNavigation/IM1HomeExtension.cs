using UnityEngine;

namespace IxlaLix.Tactics.SceneNavigation
{
    /// <summary>Optional home feature hook, initialized with the home canvas and navigation.</summary>
    public interface IM1HomeExtension { void Initialize(RectTransform homeCanvas, M1SceneNavigation navigation); }
}
