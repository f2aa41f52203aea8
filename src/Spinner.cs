using UnityEngine;

/// <summary>Rotates an object continuously around a local axis. The rotation
/// lives only in the object's own transform and is never synced over the network.</summary>
public class Spinner : MonoBehaviour
{
    [SerializeField] private Vector3 _axis = Vector3.forward;
    [SerializeField] private float _degreesPerSecond = 25f;

    public void Configure(Vector3 axis, float degreesPerSecond)
    {
        _axis = axis;
        _degreesPerSecond = degreesPerSecond;
    }

    private void Update()
    {
        // A server process has no camera, so nothing sees the spin — skip the
        // per-frame transform work there.
        if (MeadowServer.IsServerLaunch) return;
        // The axis is in local space, so it turns with the object's own orientation.
        transform.Rotate(_axis, _degreesPerSecond * Time.deltaTime, Space.Self);
    }
}
