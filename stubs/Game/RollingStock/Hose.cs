// Stand-in for the game: air hoses between cars (RollingStock.Hose, HoseProfile) and the tube mesh
// they are drawn with.
using System.Collections.Generic;
using UnityEngine;

namespace RollingStock
{
    /// <summary>How a hose hangs, swings and sounds.</summary>
    public class HoseProfile : ScriptableObject
    {
        public AnimationCurve lengthCurve = AnimationCurve.Linear(0f, 0.5f, 2f, 0.7f);
        public float dampingAtRest = 0.9f;
        public float dampingRestSpeed = 1f;
        public float dampingAtPop = 0.5f;
        public float propulsion = 1f;
        public float propulsionDecay = 0.9f;
        public float maxDegreesDelta = 5f;
        public float maxDegreesMove = 10f;
        public float maxMagnitudeDelta = 0.01f;
        public float gravity = 200f;
        public Vector3 gladhandOffset = new Vector3(-0.026f, 0f, 0.093f);
        public GameObject gladhandPrefab;
        public List<AudioClip> popClips = new List<AudioClip>();
        public List<AudioClip> disconnectClips = new List<AudioClip>();
        public List<AudioClip> connectClips = new List<AudioClip>();
    }

    /// <summary>The game's own brake hose on a car end.</summary>
    public class Hose : MonoBehaviour
    {
        public HoseProfile profile;
        public MeshRenderer meshRenderer;
    }

    /// <summary>The angle cock at a car end, with the brake hose it opens to.</summary>
    public class Anglecock : MonoBehaviour
    {
        public Hose hose;
    }

    /// <summary>Builds a tube mesh along a line of points.</summary>
    public class TubeMeshBuilder
    {
        private readonly int _sides;

        public Mesh Mesh { get; } = new Mesh();

        public TubeMeshBuilder(int pointCount, int sides)
        {
            _sides = sides;
        }

        public void UpdateWithPoints(Vector3[] points, Quaternion[] rotations, float radius)
        {
            var vertices = new List<Vector3>();
            for (int i = 0; i < points.Length; i++)
            {
                for (int s = 0; s < _sides; s++)
                {
                    var angle = s * 360f / _sides;
                    vertices.Add(points[i] + rotations[i] * (Quaternion.Euler(0f, 0f, angle) * Vector3.up * radius));
                }
            }
            Mesh.vertices = vertices.ToArray();
        }
    }
}
