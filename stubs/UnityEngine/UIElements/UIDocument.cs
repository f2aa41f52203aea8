// Stand-in for UnityEngine.UIElements' UIDocument, PanelSettings and VisualTreeAsset: a document builds its root from plain UXML and sits on the one panel while enabled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject { }

    public class VisualTreeAsset : ScriptableObject
    {
        static readonly Dictionary<string, Func<VisualElement>> Makers = new Dictionary<string, Func<VisualElement>>
        {
            ["VisualElement"] = () => new VisualElement(),
            ["Label"] = () => new Label(),
            ["Button"] = () => new Button(),
            ["TextField"] = () => new TextField(),
            ["ScrollView"] = () => new ScrollView(),
            ["DropdownField"] = () => new DropdownField(),
            ["Toggle"] = () => new Toggle(),
        };
        XElement _uxml;

        // Plumbing: reads a plain UXML file (no templates, no stylesheets).
        public static VisualTreeAsset FromFile(string path)
        {
            var asset = new VisualTreeAsset { _uxml = XDocument.Load(path).Root };
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer { name = name };
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target) => Build(_uxml, target);

        void Build(XElement x, VisualElement parent)
        {
            foreach (XElement child in x.Elements())
            {
                string tag = child.Name.LocalName;
                if (tag == "Style") continue;
                if (!Makers.TryGetValue(tag, out Func<VisualElement> make))
                    throw new InvalidDataException($"{name}.uxml: the UI stand-in has no element <{tag}>");
                VisualElement e = make();
                foreach (XAttribute a in child.Attributes())
                    if (!a.IsNamespaceDeclaration) e.SetAttribute(a.Name.LocalName, a.Value);
                parent.Add(e);
                Build(child, e);
            }
        }
    }

    public class UIDocument : MonoBehaviour
    {
        internal static readonly List<UIDocument> Enabled = new List<UIDocument>();
        [SerializeField] private PanelSettings m_PanelSettings;
        [SerializeField] private VisualTreeAsset m_VisualTreeAsset;
        [SerializeField] private float m_SortingOrder;
        private VisualElement _root;

        public PanelSettings panelSettings { get => m_PanelSettings; set => m_PanelSettings = value; }
        public float sortingOrder { get => m_SortingOrder; set { m_SortingOrder = value; if (Enabled.Contains(this)) Attach(); } }
        public VisualTreeAsset visualTreeAsset
        {
            get => m_VisualTreeAsset;
            set
            {
                m_VisualTreeAsset = value;
                if (_root == null) return;
                _root.Clear();
                m_VisualTreeAsset?.CloneTree(_root);
            }
        }

        // Built on first use (or when enabled), and kept while the document is disabled.
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root != null) return _root;
                _root = new TemplateContainer { name = gameObject.name + "-container", pickingMode = PickingMode.Ignore };
                m_VisualTreeAsset?.CloneTree(_root);
                return _root;
            }
        }

        private void OnEnable()
        {
            Enabled.Remove(this);
            Enabled.Add(this);
            Attach();
        }

        private void OnDisable()
        {
            Enabled.Remove(this);
            _root?.RemoveFromHierarchy();
        }

        static void Attach()
        {
            // Stable order: by sortingOrder, then by when each was enabled.
            var sorted = new List<UIDocument>(Enabled);
            Enabled.Clear();
            foreach (UIDocument d in sorted)
            {
                int i = Enabled.FindLastIndex(o => o.m_SortingOrder <= d.m_SortingOrder);
                Enabled.Insert(i + 1, d);
            }
            // panelSettings is stored but never read: every enabled document's root goes into the
            // single Panel.Main, whereas Unity gives each PanelSettings asset its own panel.
            VisualElement tree = Panel.Main.visualTree;
            foreach (UIDocument d in Enabled) tree.Add(d.rootVisualElement);
        }
    }
}
