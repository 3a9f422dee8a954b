/*
 * Swings an object around its starting local rotation every frame to trace a figure-eight. It adds
 * two sine offsets of up to amplitude degrees to a pair of Euler axes chosen by rotationAxis, and
 * the second offset runs at twice the frequency of the first.
 */
using UnityEngine;

public class MarsLightController : MonoBehaviour
{
    public float speed = 1f;
    public float amplitude = 30f;
    public Axis rotationAxis = Axis.X;

    private float time;
    private Vector3 initialRotation;

    public enum Axis { X, Y, Z }

    void Start()
    {
        // The offsets are always added to this base, captured once, so they never accumulate
        // across frames.
        initialRotation = transform.localEulerAngles;
    }

    void Update()
    {
        time += Time.deltaTime * speed;

        // Create a figure-eight pattern with two sine waves
        float angle1 = Mathf.Sin(time * Mathf.PI) * amplitude;
        // With speed 1, angle1 repeats every 2 seconds and angle2 every second; both range over
        // plus or minus amplitude.
        float angle2 = Mathf.Sin(time * Mathf.PI * 2) * amplitude;

        Vector3 newRotation = initialRotation;

        // Combine movements for a figure-eight pattern
        switch (rotationAxis)
        {
            case Axis.X:
                newRotation.x += angle1;
                newRotation.z += angle2;
                break;
            case Axis.Y:
                newRotation.y += angle1;
                newRotation.x += angle2;
                break;
            case Axis.Z:
                newRotation.z += angle1;
                newRotation.x += angle2;
                break;
        }

        transform.localRotation = Quaternion.Euler(newRotation);
    }
}
