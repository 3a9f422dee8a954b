// Stand-in for the game: small shared parts (string helpers, the track graph, culling).
using System.Collections.Generic;
using UnityEngine;

namespace Core.Shared
{
    public static class StringExtensions
    {
        /// <summary>The first maxLength characters of the string.</summary>
        public static string Truncate(this string value, int maxLength)
        {
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}

namespace Track
{
    /// <summary>The track network: nodes joined by segments.</summary>
    public class Graph : MonoBehaviour
    {
        private static Graph _shared;

        public static Graph Shared => _shared;

        public List<TrackNode> Nodes = new List<TrackNode>();
        public List<TrackSegment> Segments = new List<TrackSegment>();

        private void Awake()
        {
            _shared = this;
        }

        /// <summary>The grade in percent of the segment under the location; level off the track.</summary>
        public float GradeAtLocation(Location location) => location.segment?.grade ?? 0f;
    }

    public class TrackNode
    {
    }

    public class TrackSegment
    {
        public enum End { A, B }

        public string id;
        /// <summary>The segment's grade in percent, rising from end A to end B.</summary>
        public float grade;
    }

    /// <summary>A point on the track: a distance from one end of a segment.</summary>
    public struct Location
    {
        public TrackSegment segment;
        public float Distance;
        public TrackSegment.End end;
    }
}
