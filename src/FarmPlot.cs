/*
 * Connects one field plot to the farm: on the server an interaction goes to FarmManager with this
 * plot's index, while clients keep one static copy of the last field broadcast. Each plot reads
 * its own slot of that copy and projects growth and wetness forward by local time since it
 * arrived. Label, Verb and Update all read through Now, so prompt and visuals agree.
 */
using System;
using UnityEngine;

public class FarmPlot : Interactable
{
    [SerializeField]
    int _index;

    // Shown while the soil is wet.
    [Tooltip("Shown while the soil is wet.")]
    [SerializeField]
    GameObject _wetSoil;

    /// <summary>
    /// Static, so one broadcast serves every plot; each plot reads only the entries at its _index.
    /// </summary>
    static FarmStateBroadcast _state;
    GameObject _crop;

    /// <summary>
    /// Replaces the serialized index, crop table and wet-soil object; the two arrays are matched by
    /// position in Update.
    /// </summary>
    public void SetFarm(int index, string[] cropIds, GameObject[] cropPrefabs, GameObject wetSoil)
    {
        _index = index;
        _cropIds = cropIds;
        _cropPrefabs = cropPrefabs;
        _wetSoil = wetSoil;
    }

    public override string ServerInteract(PlayerIdentity player, MeadowInteraction interaction)
    {
        if (FarmManager.Instance == null)
        {
            return "";
        }
        return FarmManager.Instance.Use(player, _index);
    }

    public static bool TryGetState(out FarmStateBroadcast state, out float age)
    {
        state = _state;
        age = Time.time - _stateAt;
        // False before the first Receive, while _stateAt is still -1, or when the broadcast has no
        // crop array.
        return _stateAt >= 0f && _state.Crops != null;
    }

    public static void Receive(FarmStateBroadcast state)
    {
        _state = state;
        _stateAt = Time.time;
        int planted = 0;
        foreach (string crop in state.Crops ?? new string[0])
        {
            if (!string.IsNullOrEmpty(crop))
            {
                planted++;
            }
        }
        Debug.Log($"[Farm] Field: {planted} of {state.Crops?.Length ?? 0} plots planted");
    }

    static float _stateAt = -1f;

    // What one plot looks like right now, counting local time since the last broadcast.
    (string crop, float growth, bool wet) Now()
    {
        if (_stateAt < 0f || _state.Crops == null || _index >= _state.Crops.Length)
        {
            return (crop: "", growth: 0f, wet: false);
        }
        // A null crop id becomes "", so later code can use crop.Length and compare ids without
        // null checks.
        string crop = _state.Crops[_index] ?? "";
        float age = Time.time - _stateAt;
        float wet = _state.WetFor[_index] - age;
        float growth = _state.Growth[_index];
        if (FarmCatalog.TryGet(crop, out FarmCatalog.Crop c))
        {
            // Growth only advances while the soil stays wet, capped at 1: growth 0.5, age 30 s,
            // WetFor 20 s and GrowSeconds 100 give 0.5 + 20/100 = 0.7.
            growth = Mathf.Min(1f, growth + Mathf.Min(age, _state.WetFor[_index]) / c.GrowSeconds);
        }
        return (crop, growth, wet > 0f);
    }

    // The crop model per crop id (FarmCatalog), grown in place.
    [Tooltip("The crop model per crop id (FarmCatalog), grown in place.")]
    [SerializeField]
    string[] _cropIds = new string[0];

    [SerializeField]
    GameObject[] _cropPrefabs = new GameObject[0];
    string _shownCrop = "";

    public override string Label
    {
        get
        {
            var (crop, growth, wet) = Now();
            if (!FarmCatalog.TryGet(crop, out FarmCatalog.Crop c))
            {
                return "Empty plot";
            }
            if (growth >= 1f)
            {
                return $"{c.Name} (ripe)";
            }
            if (!wet)
            {
                return $"{c.Name} (dry)";
            }
            // Remaining minutes round up and never drop below 1: growth 0.7 of 100 s leaves 30 s,
            // 0.5 min, shown as 1 min.
            int minutes = Mathf.Max(1, Mathf.CeilToInt((1f - growth) * c.GrowSeconds / 60f));
            return $"{c.Name} ({minutes} min)";
        }
    }

    public override string Verb
    {
        get
        {
            var (crop, growth, wet) = Now();
            // An unknown crop means Plant; a ripe crop means Harvest even if dry; a growing crop
            // asks for water only once dry.
            return !FarmCatalog.TryGet(crop, out FarmCatalog.Crop c)
                ? "Plant"
                : growth >= 1f
                ? "Harvest"
                : wet
                ? "Check"
                : "Water";
        }
    }

    // Client-side looks: the soil when wet and the crop as it grows
    void Update()
    {
        // Everything below is visuals, so a server launch skips it.
        if (MeadowServer.IsServerLaunch)
        {
            return;
        }
        var (crop, growth, wet) = Now();
        bool showWetSoil = wet && crop.Length > 0;
        if (_wetSoil != null && _wetSoil.activeSelf != showWetSoil)
        {
            _wetSoil.SetActive(showWetSoil);
        }
        // The model is rebuilt only when the crop id changes; an id with no matching prefab leaves
        // no model.
        if (crop != _shownCrop)
        {
            if (_crop != null)
            {
                Destroy(_crop);
            }
            _crop = null;
            _shownCrop = crop;
            int i = Array.IndexOf(_cropIds, crop);
            if (i >= 0 && i < _cropPrefabs.Length && _cropPrefabs[i] != null)
            {
                _crop = Instantiate(_cropPrefabs[i], this.transform);
                _crop.transform.SetLocalPositionAndRotation(
                    Vector3.zero,
                    Quaternion.Euler(0f, _index * 47f, 0f)
                );
            }
        }
        if (_crop != null)
        {
            // Growing crops scale linearly from 0.45 to 0.9; ripe ones pulse 3 percent around full
            // size, phase-shifted by index.
            _crop.transform.localScale = Vector3.one
                * (
                    growth >= 1f
                        ? 1f + (Mathf.Sin(Time.time * 2f + _index) * 0.03f)
                        : Mathf.Lerp(0.45f, 0.9f, growth)
                );
        }
    }
}
