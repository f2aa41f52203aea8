using UnityEngine;

/// <summary>
/// Travel and the map (issue 17): two waystones in the meadow, one by the hamlet green and one in
/// the south field, and the travel menu and the map on the UI object.
/// </summary>
public static partial class MeadowScenes
{
    static void BuildTravel()
    {
        Place<Waystone>("waystone-green", "Green Waystone", "Attune", new Vector3(6f, 0f, 6f), 0f, null);
        Place<Waystone>("waystone-southfield", "Southfield Waystone", "Attune", new Vector3(6f, 0f, -30f), 0f, null);
        Ui.AddComponent<TravelPanel>();
        Ui.AddComponent<MapSystem>();
    }
}
