using UnityEngine;
using UnityEngine.SceneManagement;

namespace IxlaLix.Tactics.UI.Presentation
{
    /// <summary>Optional existing UI font owner.</summary>
    public interface IPrivateQaUiFontOwner { Material PrivateFontMaterial { get; } }
}
