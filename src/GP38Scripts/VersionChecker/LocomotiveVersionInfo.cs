/*
 * Carries a version string, 1.0.0 by default, on a scene object.
 */
using UnityEngine;

namespace GP38Scripts.VersionChecker
{
    public class LocomotiveVersionInfo : MonoBehaviour
    {
        public string version = "1.0.0";
    }
}
