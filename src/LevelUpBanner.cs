using System;
using System.Globalization;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Says a level-up on screen, briefly: the banner grows in, holds, and fades away.
///
/// One per screen, run by the client's own HUD.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class LevelUpBanner : MonoBehaviour
{
    private static LevelUpBanner _instance;

    private VisualElement _banner;
    private Label _level;
    private Coroutine _running;

    private void Start()
    {
        // A dedicated server build shows no HUD, so the banner is never built and Show quietly
        // does nothing there.
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }
        _instance = this;

        var root = GetComponent<UIDocument>().rootVisualElement;
        _banner = new VisualElement { name = "levelup-banner", pickingMode = PickingMode.Ignore };
        _banner.AddToClassList("levelup-banner");

        var kicker = new Label("You've grown stronger") { pickingMode = PickingMode.Ignore };
        kicker.AddToClassList("levelup-kicker");

        _level = new Label("LEVEL 2") { pickingMode = PickingMode.Ignore };
        _level.AddToClassList("levelup-level");

        var line = new Label("Health, mana and stamina fully restored") { pickingMode = PickingMode.Ignore };
        line.AddToClassList("levelup-line");

        var point = new Label("A new point to spend · press G") { pickingMode = PickingMode.Ignore };
        point.AddToClassList("levelup-line");
        point.AddToClassList("levelup-point");

        _banner.Add(kicker);
        _banner.Add(_level);
        _banner.Add(line);
        _banner.Add(point);
        _banner.style.display = DisplayStyle.None;
        root.Add(_banner);

        // Set -autolevelbanner to a level, with "@seconds" after it to change how long
        // it waits, to show the banner without levelling up.
        string[] launchArgs = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(launchArgs, "-autolevelbanner");
        if (at >= 0 && at + 1 < launchArgs.Length)
        {
            string[] parts = launchArgs[at + 1].Split('@');
            StartCoroutine(ShowLater(int.Parse(parts[0]),
                parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 5f));
        }
    }

    private IEnumerator ShowLater(int level, float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        Show(level);
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    /// <summary>Flashes the banner for a fresh level. Safe to call when there is no HUD.</summary>
    public static void Show(int level)
    {
        if (_instance == null || _instance._banner == null) return;

        // A new level-up restarts the animation from the beginning rather than queueing behind the
        // one showing.
        if (_instance._running != null) _instance.StopCoroutine(_instance._running);
        _instance._running = _instance.StartCoroutine(_instance.Play(level));
    }

    private IEnumerator Play(int level)
    {
        _level.text = $"LEVEL {level}";
        // A banner cut off mid-fade is slid back in place.
        _banner.style.translate = new Translate(0f, 0f);
        _banner.BringToFront();
        _banner.style.display = DisplayStyle.Flex;
        Debug.Log($"[Progress] Level-up banner: {level}");

        // Grows in with a touch of overshoot, settles, holds, then slides up and away.
        const float grow = 0.45f;
        for (float t = 0; t < grow; t += Time.unscaledDeltaTime)
        {
            float e = t / grow;
            // At e = 0 the scale is 1 - 0.4 = 0.6; it reaches 1 at e = 1, with the sine bump
            // pushing it a little past full size in between.
            float overshoot = 1f + 0.12f * Mathf.Sin(e * Mathf.PI) - 0.4f * (1f - e) * (1f - e);
            _banner.style.scale = new Scale(Vector3.one * overshoot);
            // Opacity reaches full halfway through the grow, so the rest of it is scale only.
            _banner.style.opacity = Mathf.Clamp01(e * 2f);
            yield return null;
        }
        // The loop exits just short of t = grow, so the end values are set exactly here.
        _banner.style.scale = new Scale(Vector3.one);
        _banner.style.opacity = 1f;

        // Realtime wait, so the hold lasts three seconds even while the game is paused.
        yield return new WaitForSecondsRealtime(3f);

        const float fade = 0.9f;
        for (float t = 0; t < fade; t += Time.unscaledDeltaTime)
        {
            float e = t / fade;
            _banner.style.opacity = 1f - e;
            _banner.style.translate = new Translate(0f, -30f * e);
            yield return null;
        }

        _banner.style.display = DisplayStyle.None;
        // Resets the slide so the next show starts in place; scale and opacity are set again when
        // it plays.
        _banner.style.translate = new Translate(0f, 0f);
        _running = null;
    }
}
