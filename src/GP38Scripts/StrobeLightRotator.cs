using UnityEngine;

namespace GP38Scripts
{
    public class StrobeLightRotator : MonoBehaviour
    {
        public float rotationSpeedRPM = 60f;
        public Vector3 rotationAxis = Vector3.up;

        private float rotationSpeed;

        void Start()
        {
            // Convert RPM to degrees per second
            rotationSpeed = rotationSpeedRPM * 360f / 60f;
        }

        void Update()
        {
            // Rotate the object around its local axis
            transform.Rotate(rotationAxis.normalized, rotationSpeed * Time.deltaTime, Space.Self);
        }
    }
}
