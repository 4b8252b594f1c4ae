// Stand-in for UI Toolkit's element tree (UnityEngine.UIElements): VisualElement with names, classes, children,
// inline style, enabled state, focus, picking and a scheduler; UQuery's Q and Query(...).ForEach; the panel the
// documents live in, with a plain block layout (children stacked top to bottom, absolute elements at their left/top,
// sizes fixed by the inline width or the USS width and height) so that rectangles and Pick give usable answers, and
// the per-frame panel update (scheduled items, GeometryChangedEvent).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position = 0,
        Ignore = 1,
    }

    public abstract class Focusable : CallbackEventHandler
    {
        internal virtual bool canGrabFocus => false;

        public void Focus()
        {
            if (!canGrabFocus || !(this is VisualElement element) || !element.enabledInHierarchy) return;
            if (element.panel is Panel panel) panel.focusedElement = element;
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public class VisualElement : Focusable, IEnumerable<VisualElement>
    {
        public struct Hierarchy
        {
            readonly VisualElement m_Owner;

            internal Hierarchy(VisualElement owner) => m_Owner = owner;

            public VisualElement parent => m_Owner.m_Parent;

            internal List<VisualElement> children => m_Owner.m_Children;
        }

        const float k_LineHeight = 20f;
        static readonly Rect s_NoLayout = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        internal VisualElement m_Parent;
        internal readonly List<VisualElement> m_Children = new List<VisualElement>();
        internal readonly List<string> m_Classes = new List<string>();
        internal List<StyleSheet> m_StyleSheets;
        internal Panel m_OwnPanel;
        internal Rect m_Layout = s_NoLayout;
        internal Rect m_World = s_NoLayout;
        InlineStyle m_Style;
        string m_Name = string.Empty;
        bool m_EnabledSelf = true;

        public string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        /// <summary>
        /// Nothing ever invokes this callback here, since the stub draws nothing; Unity calls it
        /// whenever the element's visual content is regenerated.
        /// </summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IStyle style => m_Style ??= new InlineStyle(this);
        /// <summary>
        /// This returns the same object as style, so it reports what the inline style gives;
        /// Unity's resolvedStyle is kept apart from the inline style and reports the final values
        /// computed after stylesheets and layout.
        /// </summary>
        public IResolvedStyle resolvedStyle => m_Style ??= new InlineStyle(this);
        public Hierarchy hierarchy => new Hierarchy(this);
        public VisualElement parent => m_Parent;
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.m_Children.Count;
        public IVisualElementScheduler schedule => new Scheduler(this);

        public IPanel panel
        {
            get
            {
                VisualElement e = this;
                while (e.m_Parent != null) e = e.m_Parent;
                return e.m_OwnPanel;
            }
        }

        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (m_Parent == null || m_Parent.enabledInHierarchy);

        /// <summary>
        /// Only the flag changes here, and enabledInHierarchy reads it on demand; Unity also sets
        /// the element's disabled pseudo-state, which this stub does not model, so disabled
        /// selectors never match.
        /// </summary>
        public void SetEnabled(bool value) => m_EnabledSelf = value;

        // Position and size within the parent; NaN while the element is in no panel.
        public Rect layout
        {
            get
            {
                (panel as Panel)?.EnsureLayout();
                return panel != null ? m_Layout : s_NoLayout;
            }
        }

        public Rect worldBound
        {
            get
            {
                (panel as Panel)?.EnsureLayout();
                return panel != null ? m_World : s_NoLayout;
            }
        }

        public Rect contentRect
        {
            get
            {
                Rect r = layout;
                // The whole layout size is returned; Unity subtracts padding and border from the
                // layout box to give the content rectangle, so the two differ for any element with
                // padding or border.
                return new Rect(0f, 0f, r.width, r.height);
            }
        }

        public Vector2 WorldToLocal(Vector2 p)
        {
            Rect world = worldBound;
            return new Vector2(p.x - world.x, p.y - world.y);
        }

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || m_Classes.Contains(className)) return;
            m_Classes.Add(className);
            LayoutChanged();
        }

        public void RemoveFromClassList(string className)
        {
            if (m_Classes.Remove(className)) LayoutChanged();
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void Add(VisualElement child) => contentContainer.HierarchyInsert(contentContainer.m_Children.Count, child);

        public void Insert(int index, VisualElement element) => contentContainer.HierarchyInsert(index, element);

        public void Clear()
        {
            VisualElement container = contentContainer;
            while (container.m_Children.Count > 0) container.HierarchyRemove(container.m_Children[container.m_Children.Count - 1]);
        }

        public void RemoveFromHierarchy() => m_Parent?.HierarchyRemove(this);

        public void BringToFront()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
            LayoutChanged();
        }

        // Nothing is drawn, so there is nothing to repaint.
        public void MarkDirtyRepaint()
        {
        }

        public IEnumerator<VisualElement> GetEnumerator() => contentContainer.m_Children.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            child.m_Parent?.HierarchyRemove(child);
            // An index past either end is clamped to the nearest end here, so Insert(99, e) on an
            // element with two children appends; Unity throws ArgumentOutOfRangeException for an
            // index above the child count.
            m_Children.Insert(Math.Max(0, Math.Min(index, m_Children.Count)), child);
            child.m_Parent = this;
            LayoutChanged();
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (child == null || child.m_Parent != this) return;
            LayoutChanged();
            m_Children.Remove(child);
            child.m_Parent = null;
            child.ForgetLayout();
        }

        void ForgetLayout()
        {
            m_Layout = m_World = s_NoLayout;
            foreach (VisualElement c in m_Children) c.ForgetLayout();
        }

        internal void LayoutChanged()
        {
            if (panel is Panel p) p.layoutDirty = true;
        }

        internal bool ClassListContainsInternal(string className) => m_Classes.Contains(className);

        internal Length? InlineLength(Func<IStyle, StyleLength> pick)
        {
            if (m_Style == null) return null;
            StyleLength value = pick(m_Style);
            return value.isSet ? value.value : (Length?)null;
        }

        // Block layout: the height of an element is its USS height, else that of its stacked, displayed, non-absolute
        // children (a line for a leaf).
        internal float MeasureHeight()
        {
            if (resolvedStyle.display == DisplayStyle.None) return 0f;
            if (StyleSheet.HeightFor(this) is float fixedHeight) return fixedHeight;
            if (m_Children.Count == 0) return k_LineHeight;
            float height = 0f;
            foreach (VisualElement c in m_Children)
            {
                if (c.m_Style == null || c.m_Style.position.value != Position.Absolute) height += c.MeasureHeight();
            }
            return height;
        }

        internal void Place(Rect local, Vector2 parentWorld, bool fillChildren, List<VisualElement> changed)
        {
            Rect world = new Rect(parentWorld.x + local.x, parentWorld.y + local.y, local.width, local.height);
            if (!SameRect(world, m_World) && HasCallbacks(typeof(GeometryChangedEvent))) changed.Add(this);
            m_Layout = local;
            m_World = world;
            var origin = new Vector2(world.x, world.y);
            float cursor = 0f;
            foreach (VisualElement c in m_Children)
            {
                if (fillChildren)
                {
                    c.Place(new Rect(0f, 0f, local.width, local.height), origin, false, changed);
                    continue;
                }
                bool shown = c.resolvedStyle.display != DisplayStyle.None;
                bool absolute = c.m_Style != null && c.m_Style.position.value == Position.Absolute;
                float width = c.InlineLength(s => s.width)?.Resolve(local.width) ?? StyleSheet.WidthFor(c) ?? local.width;
                float height = shown ? c.MeasureHeight() : 0f;
                float x = c.InlineLength(s => s.left)?.Resolve(local.width) ?? 0f;
                float y = c.InlineLength(s => s.top)?.Resolve(local.height) ?? 0f;
                if (!shown) width = 0f;
                if (absolute)
                {
                    c.Place(new Rect(x, y, width, height), origin, false, changed);
                }
                else
                {
                    c.Place(new Rect(x, cursor + y, width, height), origin, false, changed);
                    cursor += height;
                }
            }
        }

        static bool SameRect(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;

        internal VisualElement PickAt(Vector2 point)
        {
            if (resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = m_Children.Count - 1; i >= 0; i--)
            {
                VisualElement hit = m_Children[i].PickAt(point);
                if (hit != null) return hit;
            }
            bool inside = point.x >= m_World.x && point.x < m_World.x + m_World.width
                && point.y >= m_World.y && point.y < m_World.y + m_World.height;
            return inside && pickingMode == PickingMode.Position ? this : null;
        }

        public override string ToString() => GetType().Name + (m_Name.Length > 0 ? " #" + m_Name : string.Empty);

        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement m_Owner;

            internal Scheduler(VisualElement owner) => m_Owner = owner;

            public IVisualElementScheduledItem Execute(Action updateEvent) => Panel.Schedule(m_Owner, updateEvent);
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            (T)Find(e, typeof(T), name, className);

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            Find(e, typeof(VisualElement), name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);

        // Every element, in depth-first order from e itself, of the type with the name and class asked for.
        internal static void Each<T>(VisualElement e, string name, string className, Action<T> action) where T : VisualElement
        {
            if (e == null) return;
            if (e is T match && (name == null || e.name == name) && (className == null || e.ClassListContainsInternal(className)))
                action(match);
            foreach (VisualElement c in e.m_Children.ToArray()) Each(c, name, className, action);
        }

        // The first element, in depth-first order from e itself, of the type with the name and class asked for.
        static VisualElement Find(VisualElement e, Type type, string name, string className)
        {
            if (e == null) return null;
            if (type.IsInstanceOfType(e) && (name == null || e.name == name)
                && (className == null || e.ClassListContainsInternal(className)))
            {
                return e;
            }
            foreach (VisualElement c in e.m_Children)
            {
                VisualElement hit = Find(c, type, name, className);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    public readonly struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement m_Root;
        readonly string m_Name, m_ClassName;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            m_Root = root;
            m_Name = name;
            m_ClassName = className;
        }

        public void ForEach(Action<T> funcCall) => UQueryExtensions.Each(m_Root, m_Name, m_ClassName, funcCall);
    }

    // The one runtime panel every UIDocument's root joins, in sortingOrder; the screen is its visual tree.
    sealed class Panel : IPanel
    {
        sealed class ScheduledItem : IVisualElementScheduledItem
        {
            internal VisualElement Element;
            internal Action Action;
            internal double CreatedMs;
            internal double DueMs;

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                DueMs = CreatedMs + delayMs;
                return this;
            }
        }

        static Panel s_Default;
        static readonly List<ScheduledItem> s_Scheduled = new List<ScheduledItem>();
        static int s_LastUpdateFrame = -1;
        readonly VisualElement m_Root;
        readonly List<VisualElement> m_Changed = new List<VisualElement>();
        VisualElement m_Focused;
        int m_ScreenWidth, m_ScreenHeight;

        Panel()
        {
            m_Root = new VisualElement { name = "panel" };
            m_Root.m_OwnPanel = this;
        }

        internal static Panel Default => s_Default ??= new Panel();

        internal bool layoutDirty { get; set; } = true;

        public VisualElement visualTree => m_Root;

        internal VisualElement focusedElement
        {
            get => m_Focused != null && m_Focused.panel == this ? m_Focused : null;
            set => m_Focused = value;
        }

        public VisualElement Pick(Vector2 point)
        {
            EnsureLayout();
            VisualElement hit = m_Root.PickAt(point);
            return hit == m_Root ? null : hit;
        }

        internal void EnsureLayout()
        {
            if (!layoutDirty && m_ScreenWidth == Screen.width && m_ScreenHeight == Screen.height) return;
            layoutDirty = false;
            m_ScreenWidth = Screen.width;
            m_ScreenHeight = Screen.height;
            m_Root.Place(new Rect(0f, 0f, m_ScreenWidth, m_ScreenHeight), Vector2.zero, true, m_Changed);
        }

        internal static IVisualElementScheduledItem Schedule(VisualElement element, Action action)
        {
            double now = Time.unscaledTimeAsDouble * 1000.0;
            var item = new ScheduledItem { Element = element, Action = action, CreatedMs = now, DueMs = now };
            s_Scheduled.Add(item);
            return item;
        }

        // Once a frame: layout, GeometryChangedEvent for moved or resized elements, then the scheduled items that are due
        // on elements in the panel.
        internal static void UpdateOncePerFrame()
        {
            if (s_LastUpdateFrame == Time.frameCount) return;
            s_LastUpdateFrame = Time.frameCount;
            Panel panel = Default;
            panel.EnsureLayout();
            if (panel.m_Changed.Count > 0)
            {
                VisualElement[] changed = panel.m_Changed.ToArray();
                panel.m_Changed.Clear();
                foreach (VisualElement e in changed)
                {
                    if (e.panel == panel) EventBase.Dispatch(new GeometryChangedEvent(), e);
                }
            }
            double now = Time.unscaledTimeAsDouble * 1000.0;
            foreach (ScheduledItem item in s_Scheduled.ToArray())
            {
                if (item.DueMs > now || item.Element.panel == null) continue;
                s_Scheduled.Remove(item);
                try
                {
                    item.Action?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
