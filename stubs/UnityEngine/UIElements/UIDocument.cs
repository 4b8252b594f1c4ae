// Stand-in for UI Toolkit's runtime documents and assets (UnityEngine.UIElements): UIDocument (a component whose root
// joins the panel in sortingOrder while enabled, filled from its VisualTreeAsset), VisualTreeAsset read from a
// project .uxml file (elements by type name, attributes, Template/Instance, Style) and the USS rules that carry
// behaviour (display, width and height from class/name/type selectors).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        static readonly List<UIDocument> s_Shown = new List<UIDocument>();

        [SerializeField] VisualTreeAsset m_VisualTreeAsset;
        [SerializeField] float m_SortingOrder;
        [NonSerialized] TemplateContainer m_Root;

        public VisualElement rootVisualElement => m_Root;

        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set
            {
                m_VisualTreeAsset = value;
                if (m_Root != null) Show();
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set
            {
                m_SortingOrder = value;
                if (m_Root != null) Arrange();
            }
        }

        void OnEnable() => Show();

        void OnDisable()
        {
            s_Shown.Remove(this);
            m_Root?.RemoveFromHierarchy();
            m_Root = null;
        }

        void LateUpdate() => Panel.UpdateOncePerFrame();

        // A fresh root, cloned from the asset, each time the document is shown.
        void Show()
        {
            m_Root?.RemoveFromHierarchy();
            m_Root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
            m_VisualTreeAsset?.CloneInto(m_Root);
            if (!s_Shown.Contains(this)) s_Shown.Add(this);
            Arrange();
        }

        // Document roots sit in the panel by sortingOrder (later ones on top), then by the order they were shown.
        static void Arrange()
        {
            var ordered = new List<UIDocument>(s_Shown);
            ordered.Sort((a, b) => a.m_SortingOrder != b.m_SortingOrder
                ? a.m_SortingOrder.CompareTo(b.m_SortingOrder)
                : s_Shown.IndexOf(a).CompareTo(s_Shown.IndexOf(b)));
            VisualElement tree = Panel.Default.visualTree;
            foreach (UIDocument d in ordered) tree.HierarchyInsert(tree.m_Children.Count, d.m_Root);
        }
    }

    public class VisualTreeAsset : Object
    {
        static readonly Dictionary<string, VisualTreeAsset> s_Loaded = new Dictionary<string, VisualTreeAsset>(StringComparer.Ordinal);
        readonly XElement m_Root;
        readonly string m_Folder;
        readonly Dictionary<string, string> m_Templates = new Dictionary<string, string>(StringComparer.Ordinal);

        VisualTreeAsset(XElement root, string folder)
        {
            m_Root = root;
            m_Folder = folder;
        }

        // Not a Unity API: the stand-in's way for the player to load one of the project's .uxml files (kept once per path).
        public static VisualTreeAsset Load(string uxmlPath)
        {
            string full = Path.GetFullPath(uxmlPath);
            if (s_Loaded.TryGetValue(full, out VisualTreeAsset loaded)) return loaded;
            var asset = new VisualTreeAsset(XDocument.Load(full).Root, Path.GetDirectoryName(full))
            {
                name = Path.GetFileNameWithoutExtension(full),
            };
            s_Loaded[full] = asset;
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneInto(container);
            return container;
        }

        internal void CloneInto(VisualElement target)
        {
            foreach (XElement node in m_Root.Elements())
            {
                if (node.Name.LocalName == "Template")
                {
                    m_Templates[Attr(node, "name") ?? string.Empty] = Attr(node, "src") ?? Attr(node, "path");
                }
            }
            AddChildren(m_Root, target);
        }

        void AddChildren(XElement node, VisualElement parent)
        {
            foreach (XElement child in node.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "Template":
                    case "AttributeOverrides":
                        break;
                    case "Style":
                        StyleSheet sheet = StyleSheet.Load(Resolve(Attr(child, "src") ?? Attr(child, "path")));
                        if (sheet != null) (parent.m_StyleSheets ??= new List<StyleSheet>()).Add(sheet);
                        break;
                    default:
                        VisualElement element = Create(child);
                        parent.Add(element);
                        Apply(child, element);
                        AddChildren(child, element);
                        break;
                }
            }
        }

        VisualElement Create(XElement node)
        {
            switch (node.Name.LocalName)
            {
                case "VisualElement": return new VisualElement();
                case "Label": return new Label();
                case "Button": return new Button();
                case "TextField": return new TextField();
                case "Toggle": return new Toggle();
                case "Slider": return new Slider();
                case "SliderInt": return new SliderInt();
                case "DropdownField": return new DropdownField();
                case "ScrollView": return new ScrollView();
                case "Image": return new Image();
                case "TemplateContainer": return new TemplateContainer();
                case "Instance":
                    var container = new TemplateContainer();
                    string template = Attr(node, "template") ?? string.Empty;
                    if (m_Templates.TryGetValue(template, out string src) && Resolve(src) is string path)
                        Load(path).CloneInto(container);
                    else
                        Debug.LogWarning($"UXML {name}: template '{template}' not found.");
                    return container;
                default:
                    Debug.LogWarning($"UXML {name}: element <{node.Name.LocalName}> is read as a VisualElement.");
                    return new VisualElement();
            }
        }

        static void Apply(XElement node, VisualElement e)
        {
            // This stub ignores any attribute not in this switch, and any attribute given to an
            // element type it does not fit. Unity's UXML reads more attributes, such as focusable
            // and tooltip.
            foreach (XAttribute a in node.Attributes())
            {
                string v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class":
                        foreach (string c in v.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                        break;
                    case "text" when e is TextElement t: t.text = v; break;
                    case "picking-mode": e.pickingMode = v == "Ignore" ? PickingMode.Ignore : PickingMode.Position; break;
                    case "enabled": e.SetEnabled(!string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)); break;
                    case "style": ApplyInline(v, e); break;
                    case "password" when e is TextField f: f.isPasswordField = Bool(v); break;
                    case "max-length" when e is TextField f: f.maxLength = (int)Number(v); break;
                    case "multiline" when e is TextField f: f.multiline = Bool(v); break;
                    case "label" when e is BaseField<string> f: f.label = v; break;
                    case "label" when e is BaseField<bool> f: f.label = v; break;
                    case "label" when e is BaseField<float> f: f.label = v; break;
                    case "label" when e is BaseField<int> f: f.label = v; break;
                    case "choices" when e is DropdownField d:
                        d.choices = new List<string>(Array.ConvertAll(v.Split(','), s => s.Trim()));
                        break;
                    case "low-value" when e is Slider s: s.lowValue = Number(v); break;
                    case "high-value" when e is Slider s: s.highValue = Number(v); break;
                    case "low-value" when e is SliderInt s: s.lowValue = (int)Number(v); break;
                    case "high-value" when e is SliderInt s: s.highValue = (int)Number(v); break;
                }
            }
            // Values last, once choices and ranges are known.
            string value = Attr(node, "value");
            string index = Attr(node, "index");
            if (e is DropdownField dropdown && index != null) dropdown.SetValueWithoutNotify(Choice(dropdown, (int)Number(index)));
            if (value == null) return;
            if (e is TextField text) text.SetValueWithoutNotify(value);
            else if (e is Toggle toggle) toggle.SetValueWithoutNotify(Bool(value));
            else if (e is Slider slider) slider.SetValueWithoutNotify(Number(value));
            else if (e is SliderInt sliderInt) sliderInt.SetValueWithoutNotify((int)Number(value));
            else if (e is DropdownField d) d.SetValueWithoutNotify(value);
        }

        static string Choice(DropdownField d, int index) => index >= 0 && index < d.choices.Count ? d.choices[index] : null;

        /// <summary>
        /// This stub applies only the display and position declarations of a UXML style attribute.
        /// Unity applies every declaration the attribute holds, such as width or color.
        /// </summary>
        static void ApplyInline(string css, VisualElement e)
        {
            foreach (string declaration in css.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0) continue;
                string property = declaration.Substring(0, colon).Trim();
                string v = declaration.Substring(colon + 1).Trim();
                if (property == "display") e.style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                else if (property == "position") e.style.position = v == "absolute" ? Position.Absolute : Position.Relative;
            }
        }

        // A src as UXML writes it (relative, project:// or /Assets/...), looked up beside this file.
        string Resolve(string src)
        {
            if (string.IsNullOrEmpty(src)) return null;
            int query = src.IndexOf('?');
            if (query >= 0) src = src.Substring(0, query);
            const string project = "project://database/";
            if (src.StartsWith(project, StringComparison.Ordinal)) src = src.Substring(project.Length);
            string direct = Path.Combine(m_Folder, src.TrimStart('/'));
            if (File.Exists(direct)) return direct;
            string beside = Path.Combine(m_Folder, Path.GetFileName(src));
            if (File.Exists(beside)) return beside;
            Debug.LogWarning($"UXML {name}: '{src}' not found.");
            return null;
        }

        static string Attr(XElement node, string attribute) => node.Attribute(attribute)?.Value;

        static bool Bool(string v) => string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

        static float Number(string v) => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
    }

    // The USS rules that carry behaviour: display, width and height (px) from selectors of classes, names and types
    // (a descendant selector is matched by its last part); among the rules of the element's and its ancestors' sheets
    // that set a property, the most specific wins, then the latest.
    sealed class StyleSheet
    {
        sealed class Rule
        {
            internal string Type;
            internal string Name;
            internal List<string> Classes;
            internal int Specificity;
            internal DisplayStyle? Display;
            internal float? Width, Height;
        }

        static readonly Dictionary<string, StyleSheet> s_Loaded = new Dictionary<string, StyleSheet>(StringComparer.Ordinal);
        static readonly Regex s_Part = new Regex(@"([.#]?)([A-Za-z_][A-Za-z0-9_-]*)");
        readonly List<Rule> m_Rules = new List<Rule>();

        internal static StyleSheet Load(string path)
        {
            if (path == null) return null;
            string full = Path.GetFullPath(path);
            if (s_Loaded.TryGetValue(full, out StyleSheet sheet)) return sheet;
            sheet = new StyleSheet();
            string text = Regex.Replace(File.ReadAllText(full), @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            foreach (Match block in Regex.Matches(text, @"([^{}]+)\{([^{}]*)\}"))
            {
                Match display = Regex.Match(block.Groups[2].Value, @"(?:^|;)\s*display\s*:\s*(none|flex)");
                float? width = Size(block.Groups[2].Value, "width"), height = Size(block.Groups[2].Value, "height");
                if (!display.Success && width == null && height == null) continue;
                foreach (string selector in block.Groups[1].Value.Split(','))
                {
                    string[] chain = selector.Trim().Split(new[] { ' ', '>', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    // This stub drops any selector whose last part carries a pseudo-class such as
                    // :hover, so that rule never applies here. Unity applies it while the element
                    // is in that state.
                    if (chain.Length == 0 || chain[chain.Length - 1].Contains(':')) continue;
                    var rule = new Rule { Classes = new List<string>(), Width = width, Height = height };
                    if (display.Success) rule.Display = display.Groups[1].Value == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                    foreach (Match part in s_Part.Matches(chain[chain.Length - 1]))
                    {
                        if (part.Groups[1].Value == ".") { rule.Classes.Add(part.Groups[2].Value); rule.Specificity += 10; }
                        else if (part.Groups[1].Value == "#") { rule.Name = part.Groups[2].Value; rule.Specificity += 100; }
                        else { rule.Type = part.Groups[2].Value; rule.Specificity += 1; }
                    }
                    sheet.m_Rules.Add(rule);
                }
            }
            s_Loaded[full] = sheet;
            return sheet;
        }

        static float? Size(string declarations, string property)
        {
            // Only plain or decimal pixel values are read, so a percentage, auto or another unit
            // leaves the size unset in this stub. Unity's USS also accepts percentages and
            // keywords for width and height.
            Match size = Regex.Match(declarations, @"(?:^|;)\s*" + property + @"\s*:\s*([0-9]+(?:\.[0-9]+)?)px");
            return size.Success ? float.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture) : (float?)null;
        }

        internal static DisplayStyle? DisplayFor(VisualElement element) => Find(element, r => r.Display);

        internal static float? WidthFor(VisualElement element) => Find(element, r => r.Width);

        internal static float? HeightFor(VisualElement element) => Find(element, r => r.Height);

        static T? Find<T>(VisualElement element, Func<Rule, T?> property) where T : struct
        {
            var holders = new List<VisualElement>();
            for (VisualElement holder = element; holder != null; holder = holder.m_Parent)
            {
                if (holder.m_StyleSheets != null) holders.Add(holder);
            }
            T? result = null;
            int best = -1;
            for (int i = holders.Count - 1; i >= 0; i--)
            {
                foreach (StyleSheet sheet in holders[i].m_StyleSheets)
                {
                    foreach (Rule rule in sheet.m_Rules)
                    {
                        if (rule.Specificity < best || property(rule) == null || !Matches(rule, element)) continue;
                        best = rule.Specificity;
                        result = property(rule);
                    }
                }
            }
            return result;
        }

        static bool Matches(Rule rule, VisualElement e)
        {
            if (rule.Type != null && rule.Type != e.GetType().Name) return false;
            if (rule.Name != null && rule.Name != e.name) return false;
            foreach (string c in rule.Classes)
            {
                if (!e.ClassListContainsInternal(c)) return false;
            }
            return true;
        }
    }
}
