/*
 * Interface for a keyed store of ints and floats, with fallbacks on reads, deletion and an
 * explicit Save.
 */
namespace QuasaVik.Client.Settings
{
    public interface ISettingsStore
    {
        bool HasKey(string key);
        int GetInt(string key, int fallback);
        float GetFloat(string key, float fallback);
        void SetInt(string key, int value);
        void SetFloat(string key, float value);
        void DeleteKey(string key);
        void Save();
    }
}
