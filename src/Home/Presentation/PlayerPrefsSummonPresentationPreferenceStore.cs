/*
 * Stores the reduced-effects summon preference in PlayerPrefs as 1 or 0 under a single versioned
 * key.
 */
using UnityEngine;
namespace IxlaLix.Tactics.Home.Presentation {
internal sealed class PlayerPrefsSummonPresentationPreferenceStore : ISummonPresentationPreferenceStore {
 private const string Key="IxlaLix.SummonPresentation.v1.ReducedEffects";
 /// <summary>
 /// A missing key and any stored value other than 0 or 1 both give null rather than a default
 /// preference.
 /// </summary>
 public SummonPresentationPreferences Load() { if(!PlayerPrefs.HasKey(Key)) return null; int stored=PlayerPrefs.GetInt(Key,-1); if(stored!=0&&stored!=1) return null; return new SummonPresentationPreferences(stored==1); }
 public void Save(SummonPresentationPreferences preferences) { if(preferences==null) throw new System.ArgumentNullException("preferences"); PlayerPrefs.SetInt(Key,preferences.ReducedEffects?1:0); PlayerPrefs.Save(); }
}
}
