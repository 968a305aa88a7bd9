/*
 * Stand-in for the game's player controller, with only the fields the plugin reads. The start
 * sets them as the game would.
 */
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Transform cameraContainerTransform;
        public Camera gameplayCamera;
        public bool isPlayerDead;
        public bool isCrouching;
        public bool inSpecialInteractAnimation;
        public bool enteringSpecialAnimation;
    }
}
