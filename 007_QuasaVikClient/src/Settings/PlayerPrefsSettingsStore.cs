/*
 * Implements ISettingsStore by forwarding each call straight to Unity's PlayerPrefs, so
 * ClientSettings' parameterless Load and Save read and write real device preferences through the
 * shared Instance.
 */
using UnityEngine;

namespace QuasaVik.Client.Settings
{
    /// <summary>Production store: real device PlayerPrefs.</summary>
    public sealed class PlayerPrefsSettingsStore : ISettingsStore
    {
        public static readonly PlayerPrefsSettingsStore Instance = new();

        public PlayerPrefsSettingsStore() { }

        public bool HasKey(string key) => PlayerPrefs.HasKey(key);

        /// <summary>
        /// PlayerPrefs returns fallback when the key is absent; ClientSettings relies on this for
        /// defaults.
        /// </summary>
        public int GetInt(string key, int fallback) => PlayerPrefs.GetInt(key, fallback);

        public float GetFloat(string key, float fallback) => PlayerPrefs.GetFloat(key, fallback);

        public void SetInt(string key, int value) => PlayerPrefs.SetInt(key, value);

        public void SetFloat(string key, float value) => PlayerPrefs.SetFloat(key, value);

        public void DeleteKey(string key) => PlayerPrefs.DeleteKey(key);

        /// <summary>
        /// Flushes pending writes to disk; ClientSettings calls it once after each batch of sets.
        /// </summary>
        public void Save() => PlayerPrefs.Save();
    }
}
