// Stand-in for the game: the culling manager (Helpers.Culling). The game shows, hides and slows
// objects by their distance to the camera; here every registered sphere is visible in the nearest
// band, and the handler is told so when it registers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Helpers.Culling
{
    public class CullingManager
    {
        public interface ICullingEventHandler
        {
            void CullingSphereStateChanged(bool isVisible, int distanceBand);
            void RequestUpdateCullingPosition();
        }

        /// <summary>A registered sphere; disposing it unregisters it.</summary>
        public class Token : IDisposable
        {
            private readonly CullingManager _manager;
            public Vector3 Position { get; private set; }
            public float Radius { get; }
            public ICullingEventHandler Handler { get; }

            internal Token(CullingManager manager, Transform transform, float radius, ICullingEventHandler handler)
            {
                _manager = manager;
                Position = transform.position;
                Radius = radius;
                Handler = handler;
            }

            public void UpdatePosition(Transform transform)
            {
                Position = transform.position;
            }

            public void RegisterFixedUpdate(Transform transform)
            {
                UpdatePosition(transform);
            }

            public void Dispose()
            {
                _manager.Spheres.Remove(this);
            }
        }

        public static readonly CullingManager Hose = new CullingManager();

        public readonly List<Token> Spheres = new List<Token>();

        public Token AddSphere(Transform transform, float radius, ICullingEventHandler handler)
        {
            var token = new Token(this, transform, radius, handler);
            Spheres.Add(token);
            handler.CullingSphereStateChanged(true, 0);
            return token;
        }
    }
}
