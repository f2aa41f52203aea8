// Stand-in for UnityEngine.UIElements' VisualElement tree: hierarchy, names, classes, inline style, queries, events, focus, scheduler (no layout, no rendering).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public class VisualElement : IVisualElementScheduler
    {
        internal readonly List<VisualElement> _kids = new List<VisualElement>();
        readonly List<string> _classes = new List<string>();
        readonly List<(Type type, Delegate callback, bool trickle, Action<EventBase> run)> _handlers = new List<(Type, Delegate, bool, Action<EventBase>)>();
        VisualElement _parent;
        internal Panel _panel; // set on a panel's visualTree only

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public virtual bool focusable { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public Rect layout { get; internal set; }
        public Rect worldBound
        {
            get
            {
                // Only the layout offsets of the element and its ancestors are summed, whereas
                // Unity's worldBound also applies each element's translate, rotate and scale,
                // which this stub ignores.
                Rect r = layout;
                for (VisualElement p = _parent; p != null; p = p._parent) { r.x += p.layout.x; r.y += p.layout.y; }
                return r;
            }
        }
        public IPanel panel
        {
            get
            {
                VisualElement top = this;
                while (top._parent != null) top = top._parent;
                return top._panel;
            }
        }
        public FocusController focusController => panel?.focusController;
        public IVisualElementScheduler schedule => this;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public void MarkDirtyRepaint() => Scheduler.Dirty.Add(this);

        // Hierarchy. The public child methods act on contentContainer, as the engine's do.
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer == this ? _kids.Count : contentContainer.childCount;
        public VisualElement this[int index] => ElementAt(index);
        public VisualElement ElementAt(int index) => contentContainer == this ? _kids[index] : contentContainer.ElementAt(index);
        public int IndexOf(VisualElement element) => contentContainer == this ? _kids.IndexOf(element) : contentContainer.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? _kids.ToArray() : contentContainer.Children();
        public void Add(VisualElement child) => Insert(childCount, child);
        public void Insert(int index, VisualElement child)
        {
            if (contentContainer != this) { contentContainer.Insert(index, child); return; }
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child._parent == this && _kids.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            _kids.Insert(index, child);
            child._parent = this;
        }
        public void RemoveAt(int index) => ElementAt(index).RemoveFromHierarchy();
        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (VisualElement k in _kids) k._parent = null;
            _kids.Clear();
        }
        public void RemoveFromHierarchy()
        {
            _parent?._kids.Remove(this);
            _parent = null;
        }
        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._kids.Remove(this);
            _parent._kids.Add(this);
        }
        public bool Contains(VisualElement child)
        {
            for (VisualElement p = child; p != null; p = p._parent) if (p == this) return true;
            return false;
        }
        internal void AddHierarchy(VisualElement child) { _kids.Add(child); child._parent = this; }

        // Classes.
        public void AddToClassList(string className) { if (!_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }

        // Focus.
        public void Focus()
        {
            // Only the focused element is recorded and no FocusOut, Blur, FocusIn or Focus event
            // is sent, unlike Unity's Focus, which dispatches them.
            if (focusable && enabledInHierarchy && panel is Panel p) p.focusController.Set(this);
        }
        public void Blur()
        {
            // No Blur or FocusOut event is sent here either, unlike Unity.
            if (panel is Panel p && p.focusController.focusedElement == this) p.focusController.Set(null);
        }

        // Events: trickle-down from the root to the target's parent, then the target (its trickle-down
        // callbacks first), then bubble-up back to the root.
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (Find(typeof(TEventType), callback, trickle) < 0)
                _handlers.Add((typeof(TEventType), callback, trickle, e => callback((TEventType)e)));
        }
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            int i = Find(typeof(TEventType), callback, useTrickleDown == TrickleDown.TrickleDown);
            if (i >= 0) _handlers.RemoveAt(i);
        }
        int Find(Type type, Delegate callback, bool trickle) => _handlers.FindIndex(h => h.type == type && h.trickle == trickle && Equals(h.callback, callback));

        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            var path = new List<VisualElement>();
            if (e.Propagates) for (VisualElement p = _parent; p != null; p = p._parent) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, true);
            if (!e.isPropagationStopped) { Invoke(e, true); Invoke(e, false); }
            for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, false);
            e.currentTarget = null;
        }
        void Invoke(EventBase e, bool trickle)
        {
            e.currentTarget = this;
            Type type = e.GetType();
            foreach (var h in _handlers.ToArray())
            {
                if (h.type != type || h.trickle != trickle) continue;
                try { h.run(e); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // UXML attributes; controls add their own.
        internal virtual void SetAttribute(string key, string value)
        {
            switch (key)
            {
                case "name": name = value; break;
                case "class": foreach (string c in value.Split(' ', StringSplitOptions.RemoveEmptyEntries)) AddToClassList(c); break;
                case "tooltip": tooltip = value; break;
                case "picking-mode": pickingMode = Enum.Parse<PickingMode>(value, true); break;
                case "focusable": focusable = bool.Parse(value); break;
                case "enabled": SetEnabled(bool.Parse(value)); break;
                // Of an inline style attribute only the display declaration is applied and every
                // other property is dropped, whereas Unity applies all inline UXML style
                // declarations.
                case "style":
                    foreach (string decl in value.Split(';'))
                    {
                        string[] kv = decl.Split(':', 2);
                        if (kv.Length == 2 && kv[0].Trim() == "display")
                            style.display = kv[1].Trim() == "none" ? DisplayStyle.None : DisplayStyle.Flex;
                    }
                    break;
            }
        }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => new Scheduler(this, timerUpdateEvent);
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) return t;
            foreach (VisualElement k in e._kids)
            {
                T found = k.Q<T>(name, className);
                if (found != null) return found;
            }
            return null;
        }
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);
    }

    public interface IVisualElementScheduler { IVisualElementScheduledItem Execute(Action timerUpdateEvent); }
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
        void Resume();
    }

    // Scheduled items run from EngineLoop.AfterUpdate on the real clock, only while their element is on a panel.
    // Elements marked dirty get their generateVisualContent called there too (the drawing does nothing).
    sealed class Scheduler : IVisualElementScheduledItem
    {
        static readonly List<Scheduler> Items = new List<Scheduler>();
        internal static readonly HashSet<VisualElement> Dirty = new HashSet<VisualElement>();
        static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        static bool _hooked;
        readonly Action _action;
        long _start, _delay, _interval = -1;
        bool _paused;
        public VisualElement element { get; }
        public bool isActive => !_paused && Items.Contains(this);

        public Scheduler(VisualElement element, Action action)
        {
            if (!_hooked) { _hooked = true; EngineLoop.AfterUpdate += Run; }
            this.element = element;
            _action = action;
            _start = Clock.ElapsedMilliseconds;
            Items.Add(this);
        }
        public IVisualElementScheduledItem StartingIn(long delayMs) { _delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { _interval = intervalMs; return this; }
        public void Pause() => _paused = true;
        public void Resume()
        {
            _paused = false;
            if (Items.Contains(this)) return;
            _start = Clock.ElapsedMilliseconds;
            Items.Add(this);
        }

        static void Run()
        {
            long now = Clock.ElapsedMilliseconds;
            foreach (Scheduler s in Items.ToArray())
            {
                if (s._paused || s.element.panel == null || now < s._start + s._delay) continue;
                if (s._interval >= 0) { s._start = now; s._delay = s._interval; }
                else Items.Remove(s);
                try { s._action(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            if (Dirty.Count == 0) return;
            var dirty = new List<VisualElement>(Dirty);
            Dirty.Clear();
            foreach (VisualElement e in dirty)
            {
                if (e.panel == null || e.generateVisualContent == null) continue;
                try { e.generateVisualContent(new MeshGenerationContext()); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    // The one runtime panel: every enabled UIDocument's root sits in its visualTree, by sortingOrder.
    sealed class Panel : IPanel
    {
        internal static readonly Panel Main = new Panel();
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        Panel()
        {
            visualTree = new VisualElement { name = "PanelRoot", pickingMode = PickingMode.Ignore, _panel = this };
            focusController = new FocusController(this);
        }
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);
        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.style.display.value == DisplayStyle.None) return null;
            for (int i = e._kids.Count - 1; i >= 0; i--)
            {
                VisualElement hit = Pick(e._kids[i], point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(point) ? e : null;
        }
    }

    // The game reaches the default event system by reflection, to hand the keyboard to a panel.
    static class UIElementsRuntimeUtility
    {
        internal static DefaultEventSystem defaultEventSystem { get; } = new DefaultEventSystem();
    }
    sealed class DefaultEventSystem { public IPanel focusedPanel { get; set; } = Panel.Main; }

    public class FocusController
    {
        readonly IPanel _panel;
        VisualElement _focused;
        internal FocusController(IPanel panel) { _panel = panel; }
        public VisualElement focusedElement
        {
            get
            {
                if (_focused != null && _focused.panel != _panel) _focused = null;
                return _focused;
            }
        }
        internal void Set(VisualElement e) => _focused = e;
    }

    public static class RuntimePanelUtils
    {
        /// <summary>
        /// Returns the screen position unchanged, whereas Unity's ScreenToPanel flips the y axis
        /// from the screen's bottom-left origin to the panel's top-left one and applies the panel's
        /// scaling.
        /// </summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 s = camera.WorldToScreenPoint(worldPosition);
            // The y flip is done here, but not the panel scaling that Unity's
            // CameraTransformWorldToPanel also applies.
            return new Vector2(s.x, Screen.height - s.y);
        }
    }

    public enum LineJoin { Round = 2 }

    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    // Drawing calls do nothing: nothing renders.
    public class Painter2D
    {
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ClosePath() { }
        public void Stroke() { }
    }
}
