/*
 * Stand-in for the game's network manager: the one static instance, set when it wakes, and the
 * local player's controller that the plugin reads.
 */
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}
