// Stand-in for the Input System's actions (UnityEngine.InputSystem): an action asset read from the project's
// .inputactions JSON (maps, actions, bindings, 2DVector composites, Scale/ScaleVector2/InvertVector2 processors),
// FindAction by "Map/Action", name or id, and actions that take the value of their most actuated binding in each
// input update.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        // Reads an asset in the .inputactions JSON form (the player loads the project's file with it).
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using (JsonDocument doc = JsonDocument.Parse(json, options))
            {
                JsonElement root = doc.RootElement;
                asset.name = Text(root, "name");
                if (root.TryGetProperty("maps", out JsonElement maps))
                {
                    foreach (JsonElement m in maps.EnumerateArray()) asset.m_Maps.Add(InputActionMap.Read(m));
                }
            }
            return asset;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            string mapName = null, actionName = actionNameOrId ?? string.Empty;
            int slash = actionName.IndexOf('/');
            if (slash >= 0)
            {
                mapName = actionName.Substring(0, slash);
                actionName = actionName.Substring(slash + 1);
            }
            foreach (InputActionMap map in m_Maps)
            {
                if (mapName != null && !Same(map.name, mapName)) continue;
                foreach (InputAction action in map.actions)
                {
                    if (Same(action.name, actionName) || Same(action.id, actionNameOrId)) return action;
                }
            }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'.", nameof(actionNameOrId));
            return null;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static string Text(JsonElement e, string property) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : string.Empty;

        internal static bool Flag(JsonElement e, string property) =>
            e.TryGetProperty(property, out JsonElement v) && v.ValueKind == JsonValueKind.True;
    }

    sealed class InputActionMap
    {
        internal string name;
        internal readonly List<InputAction> actions = new List<InputAction>();

        internal static InputActionMap Read(JsonElement m)
        {
            var map = new InputActionMap { name = InputActionAsset.Text(m, "name") };
            if (m.TryGetProperty("actions", out JsonElement actions))
            {
                foreach (JsonElement a in actions.EnumerateArray())
                {
                    map.actions.Add(new InputAction(InputActionAsset.Text(a, "name"), InputActionAsset.Text(a, "id")));
                }
            }
            if (m.TryGetProperty("bindings", out JsonElement bindings))
            {
                InputBinding composite = null;
                foreach (JsonElement b in bindings.EnumerateArray())
                {
                    var binding = new InputBinding
                    {
                        path = InputActionAsset.Text(b, "path"),
                        processors = InputActionAsset.Text(b, "processors"),
                    };
                    if (InputActionAsset.Flag(b, "isPartOfComposite"))
                    {
                        composite?.parts.Add(new KeyValuePair<string, string>(InputActionAsset.Text(b, "name").ToLowerInvariant(), binding.path));
                        continue;
                    }
                    composite = InputActionAsset.Flag(b, "isComposite") ? binding : null;
                    if (composite != null) binding.parts = new List<KeyValuePair<string, string>>();
                    string actionName = InputActionAsset.Text(b, "action");
                    InputAction action = map.actions.Find(x => string.Equals(x.name, actionName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.id, actionName, StringComparison.OrdinalIgnoreCase));
                    action?.m_Bindings.Add(binding);
                }
            }
            return map;
        }
    }

    sealed class InputBinding
    {
        internal string path;
        internal string processors;
        internal List<KeyValuePair<string, string>> parts;

        // This binding's value and actuation now, and the control that gives it (for a composite, its strongest part).
        internal bool Read(out object value, out float magnitude, out InputControl control)
        {
            value = null;
            magnitude = 0f;
            control = null;
            // Every composite is read as a 2D vector of up, down, left and right parts. Unity
            // reads the composite type named by the binding instead, so a 1DAxis composite, for
            // example, gives a float there.
            if (parts != null)
            {
                Vector2 v = Vector2.zero;
                foreach (KeyValuePair<string, string> part in parts)
                {
                    InputControl c = ControlPaths.Resolve(part.Value);
                    if (c == null) continue;
                    float m = c.magnitude;
                    if (part.Key == "up") v.y += m;
                    else if (part.Key == "down") v.y -= m;
                    else if (part.Key == "left") v.x -= m;
                    else if (part.Key == "right") v.x += m;
                    if (m > 0f && (control == null || m > control.magnitude)) control = c;
                }
                if (v.sqrMagnitude > 0f) v = v.normalized;
                value = Process(v);
                magnitude = ((Vector2)value).magnitude;
                return true;
            }
            control = ControlPaths.Resolve(path);
            if (control == null) return false;
            value = Process(control.boxedValue);
            magnitude = value is Vector2 vector ? vector.magnitude : Math.Abs((float)value);
            return true;
        }

        object Process(object value)
        {
            if (string.IsNullOrEmpty(processors)) return value;
            foreach (string processor in processors.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int open = processor.IndexOf('(');
                string kind = (open < 0 ? processor : processor.Substring(0, open)).Trim();
                string args = open < 0 ? string.Empty : processor.Substring(open + 1).TrimEnd(')', ' ');
                if (kind == "ScaleVector2" && value is Vector2 v) value = new Vector2(v.x * Arg(args, "x", 1f), v.y * Arg(args, "y", 1f));
                else if (kind == "InvertVector2" && value is Vector2 w)
                    value = new Vector2(Arg(args, "invertX", 1f) != 0f ? -w.x : w.x, Arg(args, "invertY", 1f) != 0f ? -w.y : w.y);
                else if (kind == "Scale" && value is float f) value = f * Arg(args, "factor", 1f);
            }
            return value;
        }

        static float Arg(string args, string key, float fallback)
        {
            foreach (string pair in args.Split(','))
            {
                string[] kv = pair.Split('=');
                if (kv.Length != 2 || kv[0].Trim() != key) continue;
                string v = kv[1].Trim();
                if (v == "true") return 1f;
                if (v == "false") return 0f;
                if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            }
            return fallback;
        }
    }

    public class InputAction
    {
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        object m_Value;
        bool m_Pressed;
        int m_PressedInUpdate = -1;

        internal InputAction(string name, string id)
        {
            this.name = name;
            this.id = id;
        }

        internal string name { get; }
        internal string id { get; }

        public bool enabled { get; private set; }

        // The control behind the current value; null while nothing actuates the action.
        public InputControl activeControl { get; private set; }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputSystem.s_EnabledActions.Add(this);
        }

        /// <summary>
        /// Here a value of another type gives default, and reading a float from a Vector2 value
        /// gives its length. Unity throws InvalidOperationException when the requested type does
        /// not match the action's value type.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled || m_Value == null) return default;
            if (m_Value is TValue value) return value;
            if (typeof(TValue) == typeof(float) && m_Value is Vector2 v) return (TValue)(object)v.magnitude;
            return default;
        }

        public bool IsPressed() => enabled && m_Pressed;

        public bool WasPressedThisFrame() => enabled && m_PressedInUpdate == InputSystem.s_UpdateCount;

        // The most actuated binding wins; a press is an actuation crossing the press point.
        internal void Evaluate()
        {
            object best = null;
            float bestMagnitude = 0f;
            InputControl bestControl = null;
            foreach (InputBinding binding in m_Bindings)
            {
                if (!binding.Read(out object value, out float magnitude, out InputControl control)) continue;
                if (best == null || magnitude > bestMagnitude)
                {
                    best = value;
                    bestMagnitude = magnitude;
                    bestControl = magnitude > 0f ? control : null;
                }
            }
            m_Value = best;
            activeControl = bestControl;
            bool pressed = bestMagnitude >= InputSystem.k_PressPoint;
            if (pressed && !m_Pressed) m_PressedInUpdate = InputSystem.s_UpdateCount;
            m_Pressed = pressed;
        }
    }
}
