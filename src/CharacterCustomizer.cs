/*
 * Builds the look controls of a character-creation panel and a live 3D preview that a camera
 * renders into a texture, which is shown as the preview element's background. Start finds the
 * player prefab's PlayerIdentity through the network manager's MeadowServer, lays out the columns,
 * may take a starting look from a "-look" command-line argument, and then calls Refresh. Each
 * selector and swatch row reads and writes the shared _look. Refresh fits _look to the current
 * model's part counts, redraws every row and pushes the look onto the spawned model. The stage is
 * built the first time SetVisible(true) is called, and SpawnPreview does nothing until that has
 * happened.
 */
using System.Collections.Generic;
using FishNet;
using UnityEngine;
using UnityEngine.UIElements;

[RequireComponent(typeof(UIDocument))]
public class CharacterCustomizer : MonoBehaviour
{
    /// <summary>
    /// World position of the preview stage; the camera, light and model are all parented to it, so
    /// they sit at fixed offsets from this point.
    /// </summary>
    [SerializeField] private Vector3 _stagePosition = new(0f, -300f, 0f);
    /// <summary>
    /// Pixel size of the preview RenderTexture, read only when the stage is first built.
    /// </summary>
    [SerializeField] private Vector2Int _previewSize = new(480, 720);

    /// <summary>
    /// Outfit index passed to ModelFor; changing it swaps the preview model.
    /// </summary>
    private int _outfit;
    /// <summary>
    /// Index into CharacterOptions.Colors through ColorAt, which gives white when the index is out
    /// of range.
    /// </summary>
    private int _outfitColor;
    private Appearance _look = Appearance.Default;
    private PlayerIdentity _template;
    private VisualElement _preview;
    private readonly Dictionary<string, Label> _values = new();
    private readonly Dictionary<string, List<VisualElement>> _swatches = new();
    private VisualElement _beardRow;

    private GameObject _stage;
    private GameObject _model;
    private Camera _camera;
    private RenderTexture _texture;
    /// <summary>
    /// Yaw in degrees that Update applies to the model; it starts at 15 so the first view is
    /// slightly turned.
    /// </summary>
    private float _turn = 15f;
    /// <summary>
    /// True between a pointer press and its release on the preview; only then does pointer movement
    /// turn the model.
    /// </summary>
    private bool _dragging;

    /// <summary>The look to save.</summary>
    public Appearance Current => _look;

    private void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            // On a server launch the component switches itself off, so no panel, stage or
            // per-frame work is set up.
            enabled = false;
            return;
        }

        // If there is no network manager or prefab, _template stays null; Parts then returns null,
        // no model spawns and the look is never fitted to part counts.
        var server = InstanceFinder.NetworkManager ? InstanceFinder.NetworkManager.GetComponent<MeadowServer>() : null;
        _template = server != null && server.PlayerPrefab != null
            ? server.PlayerPrefab.GetComponent<PlayerIdentity>() : null;

        var panel = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("character-panel");
        BuildLayout(panel);

        var args = System.Environment.GetCommandLineArgs();
        var at = System.Array.IndexOf(args, "-look");
        // The argument must have a value after it: for "-look" as the last argument, at + 1 equals
        // args.Length and the default look is kept, as it is when the value fails to parse.
        if (at >= 0 && at + 1 < args.Length && Appearance.TryParse(args[at + 1], out var forced))
        {
            _look = forced;
        }

        // Fills in the labels and swatches; no model exists yet because the stage is built later.
        Refresh();
    }

    private void OnDestroy()
    {
        if (_stage != null) Destroy(_stage);
        // Release frees the texture's GPU memory and Destroy the texture itself; the stage and its
        // camera are destroyed separately.
        if (_texture != null) { _texture.Release(); Destroy(_texture); }
    }

    public void SetOutfit(int outfit, int colorIndex)
    {
        // Returns early only if nothing changed and a model is already showing, so a repeat call
        // with no model still respawns or refreshes.
        if (outfit == _outfit && colorIndex == _outfitColor && _model != null)
        {
            return;
        }

        var newOutfit = outfit != _outfit;
        _outfit = outfit;
        _outfitColor = colorIndex;
        // Only an outfit change needs a new model; a colour change alone is applied by Refresh
        // through CharacterLook.Apply.
        if (newOutfit) SpawnPreview();
        Refresh();
    }

    public void SetVisible(bool visible)
    {
        // The stage is built once, on first show; later hides only deactivate it, and every show
        // spawns a fresh model.
        if (visible && _stage == null) BuildStage();
        if (_stage != null) _stage.SetActive(visible);
        if (visible) SpawnPreview();
    }

    private void BuildLayout(VisualElement panel)
    {
        panel.AddToClassList("character-panel--wide");

        var columns = new VisualElement();
        columns.AddToClassList("create-columns");

        var left = new VisualElement();
        left.AddToClassList("create-column");
        var right = new VisualElement();
        right.AddToClassList("create-column");
        right.AddToClassList("create-looks");

        // Everything after the panel's first two children moves into the left column.
        var existing = new List<VisualElement>();
        // Children are gathered first because adding one to the left column removes it from the
        // panel, which would shift the indices during the loop.
        for (var i = 2; i < panel.childCount; i++)
        {
            existing.Add(panel[i]);
        }
        foreach (var child in existing) left.Add(child);

        // The body row ignores the delta, so either arrow flips the body, and becoming feminine
        // clears the beard; the model is respawned because ModelFor depends on the body.
        Selector(right, "body", "Body",
            () => _look.IsFeminine ? "Feminine" : "Masculine",
            delta => { _look.Body = _look.IsFeminine ? Appearance.Masculine : Appearance.Feminine; if (_look.IsFeminine) _look.Beard = Appearance.None; SpawnPreview(); });
        // Face and brows step without bounds here; Refresh clamps them against the model's counts
        // when a model is known.
        Selector(right, "face", "Face", () => $"Face {_look.Face + 1}",
            delta => _look.Face += delta);
        // Hair and beard cycle through Step, which includes "none"; with no model the fallback
        // counts of 1 and 0 leave only one hair style and no beard.
        Selector(right, "hair", "Hair",
            () => _look.Hair < 0 ? "None" : $"Style {_look.Hair + 1}",
            delta => _look.Hair = Step(_look.Hair, delta, Parts()?.HairCount ?? 1));
        Selector(right, "brows", "Eyebrows", () => $"Brows {_look.Brows + 1}",
            delta => _look.Brows += delta);
        _beardRow = Selector(right, "beard", "Beard",
            () => _look.Beard < 0 ? "None" : $"Beard {_look.Beard + 1}",
            delta => _look.Beard = Step(_look.Beard, delta, Parts()?.BeardCount ?? 0));
        Selector(right, "headwear", "Headwear", () => _look.Headwear ? "Shown" : "Hidden",
            _ => _look.Headwear = !_look.Headwear);

        Swatches(right, "skin", "Skin", Appearance.SkinTones, () => _look.Skin, v => _look.Skin = v);
        Swatches(right, "haircolor", "Hair colour", Appearance.HairColors, () => _look.HairColor, v => _look.HairColor = v);
        Swatches(right, "eyes", "Eyes", Appearance.EyeColors, () => _look.Eyes, v => _look.Eyes = v);

        _preview = new VisualElement { name = "character-preview" };
        _preview.AddToClassList("create-preview");
        var hint = new Label("Drag to turn");
        hint.AddToClassList("create-preview-hint");
        hint.pickingMode = PickingMode.Ignore;
        _preview.Add(hint);
        _preview.RegisterCallback<PointerDownEvent>(e =>
        {
            _dragging = true;
            PointerCaptureHelper.CapturePointer(_preview, e.pointerId);
        });
        _preview.RegisterCallback<PointerUpEvent>(e =>
        {
            _dragging = false;
            PointerCaptureHelper.ReleasePointer(_preview, e.pointerId);
        });
        _preview.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (_dragging) _turn -= e.deltaPosition.x * 0.6f;
        });

        columns.Add(left);
        columns.Add(right);
        columns.Add(_preview);
        panel.Add(columns);
    }

    /// <summary>
    /// Treats -1 as "none" and places it in the cycle before 0. With count 3: 2 + 1 gives 3, which
    /// wraps to -1; -1 - 1 gives -2, which wraps to 2; a count of 0 or less always gives -1.
    /// </summary>
    private static int Step(int value, int delta, int count)
    {
        if (count <= 0) return -1;
        var next = value + delta;
        if (next < -1) next = count - 1;
        if (next >= count) next = -1;
        return next;
    }

    /// <summary>
    /// Each arrow calls change with -1 or +1 and then Refresh. The value getter is kept in the
    /// label's userData and found again through _values, so a repeated key replaces the earlier
    /// label. The row is returned so that the caller can hide it.
    /// </summary>
    private VisualElement Selector(VisualElement parent, string key, string label, System.Func<string> value, System.Action<int> change)
    {
        var row = new VisualElement();
        row.AddToClassList("look-row");
        var name = new Label(label);
        name.AddToClassList("look-label");
        var previous = new Button(() => { change(-1); Refresh(); }) { text = "◀" };
        previous.AddToClassList("look-arrow");
        var next = new Button(() => { change(1); Refresh(); }) { text = "▶" };
        next.AddToClassList("look-arrow");
        var text = new Label();
        text.AddToClassList("look-value");
        row.Add(name);
        row.Add(previous);
        row.Add(text);
        row.Add(next);
        parent.Add(row);
        _values[key] = text;
        text.userData = value;
        return row;
    }

    private void Swatches(VisualElement parent, string key, string label, Color[] colors, System.Func<int> current, System.Action<int> set)
    {
        var name = new Label(label);
        name.AddToClassList("look-label");
        name.AddToClassList("look-label--block");
        parent.Add(name);

        var row = new VisualElement();
        row.AddToClassList("color-swatches");
        var list = new List<VisualElement>();
        for (var i = 0; i < colors.Length; i++)
        {
            // A separate copy for each swatch, so each click handler sets its own index and not
            // the loop's final value.
            var index = i;
            var swatch = new VisualElement();
            swatch.AddToClassList("color-swatch");
            swatch.AddToClassList("color-swatch--small");
            swatch.style.backgroundColor = colors[i];
            swatch.RegisterCallback<ClickEvent>(_ => { set(index); Refresh(); });
            row.Add(swatch);
            list.Add(swatch);
        }
        parent.Add(row);
        _swatches[key] = list;
        row.userData = current;
    }

    /// <summary>
    /// Reads the part counts from the prefab's model rather than the spawned copy, so it works
    /// before the stage exists.
    /// </summary>
    private CharacterLook Parts()
    {
        var model = _template != null ? _template.ModelFor(_outfit, _look.IsFeminine) : null;
        return model != null ? model.GetComponent<CharacterLook>() : null;
    }

    private void Refresh()
    {
        var parts = Parts();
        if (parts != null)
        {
            // Runs before the labels are redrawn, so they show the fitted values rather than
            // out-of-range steps.
            _look = _look.Clamped(parts.FaceCount, parts.HairCount, parts.BrowCount, parts.BeardCount);
        }

        foreach (var value in _values.Values)
        {
            value.text = ((System.Func<string>)value.userData)();
        }
        // Parallel arrays: the swatch whose index equals the chosen value is marked, so an
        // out-of-range value marks none.
        var chosen = new[] { _look.Skin, _look.HairColor, _look.Eyes };
        var keys = new[] { "skin", "haircolor", "eyes" };
        for (var i = 0; i < keys.Length; i++)
        {
            if (!_swatches.TryGetValue(keys[i], out var list)) continue;
            for (var j = 0; j < list.Count; j++)
            {
                list[j].EnableInClassList("color-swatch--selected", j == chosen[i]);
            }
        }
        if (_beardRow != null)
        {
            // The beard row is hidden while the body is feminine, matching the beard being cleared
            // when the body switches.
            _beardRow.style.display = _look.IsFeminine ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (_model != null && _model.TryGetComponent<CharacterLook>(out var look))
        {
            // The outfit has its own kind of body: start again from it rather
            // than carry one outfit's parts onto another.
            if (look.Feminine != _look.IsFeminine)
            {
                // SpawnPreview applies the look to the new model itself, so nothing more is needed
                // here.
                SpawnPreview();
                return;
            }
            // False means the look's own parts and colours are used rather than the outfit's
            // defaults.
            look.Apply(_look, CharacterOptions.ColorAt(_outfitColor), false);
        }
    }

    private void BuildStage()
    {
        _stage = new GameObject("CharacterPreviewStage");
        _stage.transform.position = _stagePosition;

        // Includes a 24-bit depth buffer so that the model's faces sort correctly.
        _texture = new RenderTexture(_previewSize.x, _previewSize.y, 24) { name = "CharacterPreview" };

        var cameraObject = new GameObject("PreviewCamera");
        cameraObject.transform.SetParent(_stage.transform, false);
        // The camera stands 4.6 units out and 1.05 up, and the 180-degree yaw turns it back toward
        // the stage origin, where the model stands.
        cameraObject.transform.localPosition = new Vector3(0f, 1.05f, 4.6f);
        cameraObject.transform.localRotation = Quaternion.Euler(2f, 180f, 0f);
        _camera = cameraObject.AddComponent<Camera>();
        _camera.targetTexture = _texture;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.86f, 0.84f, 0.74f);
        _camera.fieldOfView = 30f;
        _camera.nearClipPlane = 0.1f;
        _camera.farClipPlane = 20f;

        var light = new GameObject("PreviewLight").AddComponent<Light>();
        light.transform.SetParent(_stage.transform, false);
        light.transform.localPosition = new Vector3(1.5f, 2.5f, 2.5f);
        light.type = LightType.Point;
        light.range = 8f;
        light.intensity = 1.6f;

        // Needs BuildLayout to have run, since _preview is created there.
        _preview.style.backgroundImage = Background.FromRenderTexture(_texture);
    }

    private void SpawnPreview()
    {
        if (_stage == null) return;
        if (_model != null) Destroy(_model);
        _model = null;

        var prefab = _template != null ? _template.ModelFor(_outfit, _look.IsFeminine) : null;
        if (prefab == null) return;

        _model = Instantiate(prefab, _stage.transform);
        _model.transform.localPosition = Vector3.zero;
        if (_model.TryGetComponent<Animator>(out var animator))
        {
            // Keeps the animator running even though the model is seen only by the off-screen
            // camera.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }
        if (_model.TryGetComponent<CharacterLook>(out var look))
        {
            look.Apply(_look, CharacterOptions.ColorAt(_outfitColor), false);
        }
    }

    private void Update()
    {
        if (_model != null)
        {
            // A drag of 10 pixels to the right lowers _turn by 6 degrees, and this line applies
            // the result on the next frame.
            _model.transform.localRotation = Quaternion.Euler(0f, _turn, 0f);
        }
    }
}
