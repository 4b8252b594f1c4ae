using System;
using System.Collections.Generic;

namespace QuasaVik.Core.Config
{
    /// <summary>
    /// One overrideable value: its argument name, how its text becomes a value, who
    /// reads it, and - for a name key - the closed list of accepted names.
    /// </summary>
    public abstract class SettingKey
    {
        protected SettingKey(string name, SettingKind kind, SettingScope scope) : this(name, kind, scope, null) { }

        protected SettingKey(string name, SettingKind kind, SettingScope scope, IReadOnlyList<string> allowedNames)
        {
            if (string.IsNullOrWhiteSpace(name)) { throw new ArgumentException("Setting key name is empty.", nameof(name)); }
            Name = name;
            Kind = kind;
            Scope = scope;
            // Only a Name key keeps its list. Any other kind gets an empty array even if a list
            // was passed.
            AllowedNames = kind == SettingKind.Name && allowedNames != null ? allowedNames : Array.Empty<string>();
        }

        /// <summary>The argument name after the dash</summary>
        public string Name { get; }

        /// <summary>How the text parses</summary>
        public SettingKind Kind { get; }

        /// <summary>Who reads this</summary>
        public SettingScope Scope { get; }

        /// <summary>The only strings a Name key stores; empty for every other kind</summary>
        public IReadOnlyList<string> AllowedNames { get; }

        /// <summary>Parse <paramref name="raw"/> and write it to <paramref name="target"/>; false when the text was refused</summary>
        public abstract bool TryApply(object target, string raw, SettingSource source);

        /// <summary>Warning and editor identification</summary>
        public override string ToString() => $"{Name} ({Kind}, {Scope})";
    }

    /// <summary>
    /// A <see cref="SettingKey"/> bound to the type it writes. One delegate per kind, so
    /// there is no cast inside the setter - a key handed the wrong target throws at
    /// apply, with both type names in the message.
    /// </summary>
    public sealed class SettingKey<T> : SettingKey where T : class
    {
        private readonly Func<T, string, SettingSource, bool> _apply;

        private SettingKey(string name, SettingKind kind, SettingScope scope, Func<T, string, SettingSource, bool> apply, IReadOnlyList<string> allowedNames = null)
            : base(name, kind, scope, allowedNames) => _apply = apply;

        public static SettingKey<T> Int(string name, SettingScope scope, Action<T, int> set)
        {
            if (set == null) { throw new ArgumentNullException(nameof(set)); }
            return new SettingKey<T>(name, SettingKind.Int, scope, (target, raw, source) =>
            {
                // The captured name is the one the warning reports, so a refusal names this key.
                if (!SettingsOverrides.TryParseInt(name, raw, source, out int value)) { return false; }
                set(target, value);
                return true;
            });
        }

        public static SettingKey<T> Float(string name, SettingScope scope, Action<T, float> set)
        {
            if (set == null) { throw new ArgumentNullException(nameof(set)); }
            return new SettingKey<T>(name, SettingKind.Float, scope, (target, raw, source) =>
            {
                if (!SettingsOverrides.TryParseFloat(name, raw, source, out float value)) { return false; }
                set(target, value);
                return true;
            });
        }

        public static SettingKey<T> Bool(string name, SettingScope scope, Action<T, bool> set)
        {
            if (set == null) { throw new ArgumentNullException(nameof(set)); }
            return new SettingKey<T>(name, SettingKind.Bool, scope, (target, raw, source) =>
            {
                if (!SettingsOverrides.TryParseBool(name, raw, source, out bool value)) { return false; }
                set(target, value);
                return true;
            });
        }

        /// <summary>
        /// A key whose value must be one of a closed list. The allowed names must be
        /// non-blank, unpadded and distinct; the text must match one of them exactly.
        /// </summary>
        public static SettingKey<T> Name(string name, SettingScope scope, IReadOnlyList<string> allowed, Action<T, string> set)
        {
            if (set == null) { throw new ArgumentNullException(nameof(set)); }
            if (allowed == null) { throw new ArgumentNullException(nameof(allowed)); }
            if (allowed.Count == 0) { throw new ArgumentException("A name key needs at least one allowed name.", nameof(allowed)); }
            // The names are copied, so a caller changing its list afterwards cannot change what
            // this key accepts.
            string[] names = new string[allowed.Count];
            for (int i = 0; i < names.Length; i++)
            {
                string candidate = allowed[i];
                // Padded names could never match, because input text is trimmed before comparison.
                if (string.IsNullOrWhiteSpace(candidate) || candidate.Trim().Length != candidate.Length)
                {
                    throw new ArgumentException($"Allowed name {i} of '{name}' is blank or padded.", nameof(allowed));
                }
                // The duplicate check looks only at names[0..i), the entries already copied.
                if (Array.IndexOf(names, candidate, 0, i) >= 0) { throw new ArgumentException($"Allowed name '{candidate}' of '{name}' is listed twice.", nameof(allowed)); }
                names[i] = candidate;
            }
            return new SettingKey<T>(name, SettingKind.Name, scope, (target, raw, source) =>
            {
                if (!SettingsOverrides.TryParseName(name, raw, names, source, out string value)) { return false; }
                set(target, value);
                return true;
            }, System.Array.AsReadOnly(names));
        }

        /// <summary>
        /// <paramref name="target"/> must be a <typeparamref name="T"/>; anything else
        /// throws an ArgumentException naming both types.
        /// </summary>
        public override bool TryApply(object target, string raw, SettingSource source)
        {
            // A null target also fails this pattern and is reported as "null".
            if (target is not T typed)
            {
                throw new ArgumentException($"Setting key '{base.Name}' writes to {typeof(T).Name}, not {target?.GetType().Name ?? "null"}.", nameof(target));
            }
            return _apply(typed, raw, source);
        }
    }

    /// <summary>
    /// Command-line overrides. Strict and fail-closed: every key is one the caller asked
    /// for, and a missing or unparseable value keeps the baked default. An unknown key is
    /// not an error - it is every other flag on the command line - so
    /// <see cref="CollectUnknown"/> reports them for the startup step to log.
    /// </summary>
    public static class SettingsOverrides
    {
        // The log category refusals go out under, the prefix naming each source, and
        // the suffix each parser appends.
        private const string LogCategory = "Net";
        internal const string LaunchArgumentPrefix = "Launch argument -{0}";
        internal const string ManifestPrefix = "Manifest setting '{0}'";
        internal const string VariantDefaultPrefix = "Variant setting '{0}'";

        internal const string NoValueSuffix = " has no value; ignored.";
        internal const string InvalidIntegerSuffix = " '{0}' is not a valid integer; ignored.";
        internal const string InvalidNumberSuffix = " '{0}' is not a valid number; ignored.";
        internal const string InvalidBooleanSuffix = " '{0}' is not one of true|false|1|0; ignored.";
        internal const string InvalidNameSuffix = " '{0}' is not one of {1}; ignored.";

        /// <summary>
        /// Apply every key the command line set, against one target.
        /// </summary>
        /// <typeparam name="T">The settings type the caller is filling in.</typeparam>
        /// <param name="values">What the command line said - unknown keys are ignored here and listed by <see cref="CollectUnknown"/>.</param>
        /// <param name="keys">The keys this target accepts.</param>
        /// <param name="target">What they write to.</param>
        /// <param name="source">The source these values came from, named in every refusal warning.</param>
        /// <returns>How many keys took a value</returns>
        public static int Apply<T>(IReadOnlyDictionary<string, string> values, IReadOnlyList<SettingKey> keys, T target, SettingSource source = SettingSource.LaunchArgument) where T : class
        {
            if (target == null) { throw new ArgumentNullException(nameof(target)); }
            if (keys == null) { throw new ArgumentNullException(nameof(keys)); }
            // With no values nothing is looked up, so no warnings are logged; null target and keys
            // still throw first.
            if (values == null || values.Count == 0) { return 0; }
            int applied = 0;
            foreach (SettingKey key in keys)
            {
                // Null entries in the key list are skipped, not treated as errors.
                if (key == null) { continue; }
                // The count includes only keys that were found and parsed; a refused value leaves
                // the target field unchanged.
                if (TryFind(values, key.Name, out string raw) && key.TryApply(target, raw, source)) { applied++; }
            }
            return applied;
        }

        /// <summary>Whether the key accepts this exact text from <paramref name="source"/>, without applying it. Empty-but-present text fails; a refusal is logged like any other.</summary>
        public static bool IsValidValue(SettingKey key, string raw, SettingSource source)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }
            // Any kind not listed, Bool included, falls to the bool parser.
            return key.Kind switch
            {
                SettingKind.Int => TryParseInt(key.Name, raw, source, out _),
                SettingKind.Float => TryParseFloat(key.Name, raw, source, out _),
                SettingKind.Name => TryParseName(key.Name, raw, key.AllowedNames, source, out _),
                _ => TryParseBool(key.Name, raw, source, out _),
            };
        }

        /// <summary>
        /// A key by name, case-insensitively.
        /// </summary>
        /// <param name="keys">The set to search</param>
        /// <param name="name">The name to find</param>
        /// <returns>The key, or null</returns>
        public static SettingKey Find(IReadOnlyList<SettingKey> keys, string name)
        {
            for (int i = 0; keys != null && name != null && i < keys.Count; i++)
            {
                if (keys[i] != null && string.Equals(keys[i].Name, name, StringComparison.OrdinalIgnoreCase)) { return keys[i]; }
            }
            return null;
        }

        /// <summary>
        /// Every argument name the accepted set did not claim. The caller logs them once;
        /// nothing here does.
        /// </summary>
        /// <param name="values">What the command line said</param>
        /// <param name="accepted">The keys already applied</param>
        /// <param name="unknown">Where to put the names</param>
        public static void CollectUnknown(IReadOnlyDictionary<string, string> values, IReadOnlyList<SettingKey> accepted, ICollection<string> unknown)
        {
            if (unknown == null) { throw new ArgumentNullException(nameof(unknown)); }
            if (values == null) { return; }
            foreach (KeyValuePair<string, string> pair in values)
            {
                bool claimed = false;
                // Matching is case-insensitive, like TryFind, so a flag that Apply would pick up
                // is never also reported as unknown.
                for (int i = 0; accepted != null && i < accepted.Count && !claimed;)
                {
                    claimed = accepted[i] != null && string.Equals(accepted[i].Name, pair.Key, StringComparison.OrdinalIgnoreCase);
                    i++;
                }
                if (!claimed) { unknown.Add(pair.Key); }
            }
        }

        /// <summary>An integer, invariant culture, 0 out on any refusal</summary>
        /// <param name="key">Its name, for the log</param>
        /// <param name="raw">The text</param>
        /// <param name="source">The source this text came from, named in the refusal log</param>
        /// <param name="value">What it parses to</param>
        /// <returns>Whether it parsed</returns>
        internal static bool TryParseInt(string key, string raw, SettingSource source, out int value)
        {
            value = 0;
            if (!TryGetText(key, raw, source, out string text)) { return false; }
            // Invariant culture means a value like "1,5" is refused on every machine, not read
            // differently by locale.
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) { return true; }
            Warn(key, source, InvalidIntegerSuffix, text);
            // int.TryParse has already set value to 0 on failure; resetting it keeps the "0 on
            // refusal" rule explicit.
            value = 0;
            return false;
        }

        /// <summary>A real number, invariant culture, no NaN/Infinity</summary>
        /// <param name="key">Its name, for the log</param>
        /// <param name="raw">The text</param>
        /// <param name="source">The source this text came from, named in the refusal log</param>
        /// <param name="value">What it parses to</param>
        /// <returns>Whether it parsed</returns>
        internal static bool TryParseFloat(string key, string raw, SettingSource source, out float value)
        {
            value = 0f;
            if (!TryGetText(key, raw, source, out string text)) { return false; }
            // NumberStyles.Float accepts exponents such as "1e-2". NaN and Infinity are refused
            // because they would pass through to a settings field.
            if (float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value))
            {
                return true;
            }
            Warn(key, source, InvalidNumberSuffix, text);
            value = 0f;
            return false;
        }

        /// <summary>
        /// "1", "true" or "on" for true; "0", "false" or "off" for false. The words
        /// match case-insensitively.
        /// </summary>
        /// <param name="key">Its name, for the log</param>
        /// <param name="raw">The text</param>
        /// <param name="source">The source this text came from, named in the refusal log</param>
        /// <param name="value">What it parses to</param>
        /// <returns>Whether it parsed</returns>
        internal static bool TryParseBool(string key, string raw, SettingSource source, out bool value)
        {
            value = false;
            if (!TryGetText(key, raw, source, out string text)) { return false; }
            // "1" and "0" are compared exactly; the words are compared case-insensitively, so "ON"
            // and "Off" are accepted.
            if (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "on", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }
            // On this branch value is already false from the start of the method.
            if (text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "off", StringComparison.OrdinalIgnoreCase)) { return true; }
            Warn(key, source, InvalidBooleanSuffix, text);
            return false;
        }

        /// <summary>
        /// A closed vocabulary, matched exactly (ordinal, case-sensitive).
        /// </summary>
        /// <param name="key">Its name, for the log</param>
        /// <param name="raw">The text</param>
        /// <param name="allowed">The closed vocabulary</param>
        /// <param name="source">The source this text came from, named in the refusal log</param>
        /// <param name="value">What it stores - the allowed entry it matched</param>
        /// <returns>Whether it is one of them</returns>
        internal static bool TryParseName(string key, string raw, IReadOnlyList<string> allowed, SettingSource source, out string value)
        {
            value = null;
            if (!TryGetText(key, raw, source, out string text)) { return false; }
            for (int i = 0; allowed != null && i < allowed.Count; i++)
            {
                // The match is case-sensitive, unlike key names; "Fast" does not match "fast".
                if (!string.Equals(text, allowed[i], StringComparison.Ordinal)) { continue; }
                value = allowed[i];
                return true;
            }
            // The refusal lists every allowed name joined with '|'.
            Warn(key, source, InvalidNameSuffix, text, allowed == null ? string.Empty : string.Join("|", allowed));
            return false;
        }

        /// <summary>Refuse empty-but-present text once</summary>
        /// <param name="key">Its name, for the log</param>
        /// <param name="raw">The text</param>
        /// <param name="source">The source this text came from, named in the refusal log</param>
        /// <param name="text">The trimmed text on success</param>
        /// <returns>Whether there is text</returns>
        private static bool TryGetText(string key, string raw, SettingSource source, out string text)
        {
            text = null;
            // Empty and whitespace-only text is refused here, once, so the parsers never warn
            // twice.
            if (string.IsNullOrWhiteSpace(raw))
            {
                Warn(key, source, NoValueSuffix, null);
                return false;
            }
            text = raw.Trim();
            return true;
        }

        /// <summary>One refusal with its caller-owned suffix, prefixed by the source that supplied the text.</summary>
        /// <param name="key">The setting</param>
        /// <param name="source">Its source, which picks the prefix</param>
        /// <param name="suffix">The caller-owned suffix after the prefix</param>
        /// <param name="text">The offending text, null when there was none</param>
        /// <param name="names">The closed vocabulary, for the name parser's suffix</param>
        private static void Warn(string key, SettingSource source, string suffix, string text, string names = null)
        {
            string prefixSource = source switch
            {
                SettingSource.Manifest => ManifestPrefix,
                SettingSource.VariantDefault => VariantDefaultPrefix,
                _ => LaunchArgumentPrefix,
            };
            // Each prefix and suffix is formatted separately because both use {0}: the prefix with
            // the key, the suffix with the text.
            string prefix = string.Format(System.Globalization.CultureInfo.InvariantCulture, prefixSource, key);
            GqLog.Warn(LogCategory, prefix + string.Format(System.Globalization.CultureInfo.InvariantCulture, suffix, text, names));
        }

        /// <summary>Lookup with the dictionary's own comparer first, then a case-insensitive scan</summary>
        /// <param name="values">The command line</param>
        /// <param name="key">The name</param>
        /// <param name="raw">The value, when found</param>
        /// <returns>Whether it was found</returns>
        private static bool TryFind(IReadOnlyDictionary<string, string> values, string key, out string raw)
        {
            // The dictionary's own comparer is tried first. The scan only covers dictionaries
            // built case-sensitively, and the first case-insensitive match wins.
            if (values.TryGetValue(key, out raw)) { return true; }
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)) { continue; }
                raw = pair.Value;
                return true;
            }
            raw = null;
            return false;
        }
    }
}
