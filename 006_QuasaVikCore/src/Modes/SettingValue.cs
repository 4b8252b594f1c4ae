/*
 * Serializable string key/value pair stored on a variant; ToString renders it as key=value, and a
 * null key or value shows as empty text there.
 */
using System;

namespace QuasaVik.Core.Modes
{
    /// <summary>One key=value setting pair, serialized on a variant.</summary>
    [Serializable]
    public struct SettingValue
    {
        public string key;

        public string value;

        public SettingValue(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public override string ToString() => key + "=" + value;
    }
}
