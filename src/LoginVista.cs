using FishNet.Managing;
using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// The character screen's backdrop: the free-roam world camera drifting left and right across
/// the zone while nobody is in the world.
///
/// Goes inert the moment a character enters the world, and leaves the camera alone while it
/// follows something.
/// </summary>
public class LoginVista : MonoBehaviour
{
    /// <summary>Drifting with no owned body, so the world camera is showing through.</summary>
    public static bool Showing { get; private set; }

    [Tooltip("Seconds for one drift from one end to the other (then back).")]
    [SerializeField] float _seconds = 45f;

    [SerializeField] Vector3 _focus;
    [SerializeField] Vector3 _from, _to;

    CinemachineCamera _vcam;

    /// <summary>
    /// Sets the point the camera looks at and the two ends of its drift.
    /// </summary>
    public void Configure(Vector3 focus, Vector3 from, Vector3 to)
    { _focus = focus; _from = from; _to = to; }

    void OnDisable() => Showing = false;

    void LateUpdate()
    {
        if (MeadowServer.IsServerLaunch) return;

        // This is updated each frame, so other code reading Showing sees the drift stop on the
        // same frame a character enters the world.
        Showing = !CharacterScreen.InWorld;
        if (!Showing) return;

        // The camera is looked up again while none has been found, so a camera that appears later
        // is picked up.
        if (_vcam == null) _vcam = FindAnyObjectByType<CinemachineCamera>();
        if (_vcam == null || _vcam.Follow != null) return;

        // A slow eased sweep between the two ends, with a gentle bob and a drifting look point.
        var t  = Time.unscaledTime / _seconds;
        var p  = Mathf.SmoothStep(0f, 1f, Mathf.PingPong(t, 1f));
        // The bob is ±0.6 units on a period of 2/1.3 ≈ 1.54 t, about 69 s at the default speed.
        var pos = Vector3.Lerp(_from, _to, p) + Vector3.up * (Mathf.Sin(t * Mathf.PI * 1.3f) * 0.6f);
        // The look point sways ±1.5 units sideways on a period of about 2.86 t; both periods
        // differ from the sweep, so the motion does not repeat on every pass.
        var look = _focus + Vector3.right * (Mathf.Sin(t * Mathf.PI * 0.7f) * 1.5f);

        _vcam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(look - pos));
    }
}
