using FishNet;
using UnityEngine;

/// <summary>
/// Client half of the farm: keeps FarmPlot up to date from FarmStateBroadcast, which the server
/// sends to each player about their own farm.
/// </summary>
public class FarmClient : MonoBehaviour
{
    FishNet.Managing.NetworkManager _networkManager;

    void Start()
    {
        if (MeadowServer.IsServerLaunch)
        {
            enabled = false;
            return;
        }

        _networkManager = InstanceFinder.NetworkManager;
        _networkManager.ClientManager.RegisterBroadcast<FarmStateBroadcast>(OnFarmState);
    }

    void OnDestroy()
    {
        if (_networkManager != null)
        {
            _networkManager.ClientManager.UnregisterBroadcast<FarmStateBroadcast>(OnFarmState);
        }
    }

    /// <summary>
    /// Static, so the registered and unregistered delegates are the same handler.
    /// </summary>
    static void OnFarmState(FarmStateBroadcast state, FishNet.Transporting.Channel channel)
    {
        // FarmPlot holds the latest state for readers such as EggNest.
        FarmPlot.Receive(state);
    }
}
