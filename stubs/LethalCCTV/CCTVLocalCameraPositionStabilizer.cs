/*
 * Stand-in for the LethalCCTV add-on's camera hold, written from the plugin's calls: while not
 * stopped it writes the station pose onto the camera container every frame.
 */
using UnityEngine;

namespace ZENRIRIXCompany.ShipSystems.Surveillance
{
    public sealed class CCTVLocalCameraPositionStabilizer : MonoBehaviour
    {
        internal Vector3 StationPosition;
        internal Quaternion StationRotation;

        public bool IsStopped { get; private set; }

        public void StopNow()
        {
            IsStopped = true;
        }

        private void LateUpdate()
        {
            MonitorFocus.Advance();
            if (!IsStopped)
            {
                transform.localPosition = StationPosition;
                transform.localRotation = StationRotation;
            }
        }
    }
}
