/*
 * Keeps this object fixed to one end's coupler on the same car. After a 0.2 s delay it looks for
 * the coupler, trying up to five times with 0.5 s between tries, and logs an error once all tries
 * fail. From then on, Update copies the coupler's pose each frame, plus a position and rotation
 * offset. Until a coupler is found, the object stays where it is.
 */
using UnityEngine;
using RollingStock;
using Model;
using System.Collections;
using System.Collections.Generic;

namespace GP38Scripts
{
    public class CouplerAttachment : MonoBehaviour
    {
        [Header("Coupler Settings")]
        public Model.Car.End attachToEnd;
        public Vector3 positionOffset;
        public Vector3 rotationOffset;
        
        private Coupler targetCoupler;
        /// <summary>
        /// With these values the search gives up 0.2 + 5 × 0.5 = 2.7 s after Start, because it
        /// waits after each failed try, the fifth included.
        /// </summary>
        private int maxAttempts = 5;
        private float retryDelay = 0.5f;
        private float initialDelay = 0.2f;

        private void Start()
        {
            StartCoroutine(DelayedStart());
        }

        private IEnumerator DelayedStart()
        {
            yield return new WaitForSeconds(initialDelay);
            StartCoroutine(FindTargetCouplerWithRetries());
        }

        private void Update()
        {
            if (targetCoupler != null)
            {
                // TransformVector applies the coupler's rotation and scale to the offset, so the
                // offset is measured along the coupler's own axes.
                transform.position = targetCoupler.transform.position + targetCoupler.transform.TransformVector(positionOffset);
                // The offset rotation is multiplied on the right, so it turns the object about the
                // coupler's local axes.
                transform.rotation = targetCoupler.transform.rotation * Quaternion.Euler(rotationOffset);
            }
        }

        private IEnumerator FindTargetCouplerWithRetries()
        {
            int attempts = 0;
            while (targetCoupler == null && attempts < maxAttempts)
            {
                FindTargetCouplerBroad();
                if (targetCoupler != null)
                {
                    yield break;
                }
                attempts++;
                yield return new WaitForSeconds(retryDelay);
            }

            if (targetCoupler == null)
            {
                Debug.LogError("CouplerAttachment: Target coupler not found after multiple attempts. This script will not function correctly.");
            }
        }

        private void FindTargetCouplerBroad()
        {
            Transform root = FindCarRoot();
            if (root != null)
            {
                SearchForCoupler(root);
            }
        }

        /// <summary>
        /// Picks a search root in three steps: the nearest object, this one included, that holds a
        /// Car; otherwise the nearest one named "Body"; otherwise the object four levels up, or the
        /// top if there are fewer. It never returns null.
        /// </summary>
        private Transform FindCarRoot()
        {
            Transform current = transform;
            while (current != null)
            {
                if (current.GetComponent<Car>() != null)
                {
                    return current;
                }
                current = current.parent;
            }

            current = transform;
            while (current != null)
            {
                if (current.name == "Body")
                {
                    return current;
                }
                current = current.parent;
            }

            current = transform;
            for (int i = 0; i < 4 && current.parent != null; i++)
            {
                current = current.parent;
            }

            return current;
        }

        private void SearchForCoupler(Transform root)
        {
            // Includes inactive objects and the root itself. The first match in hierarchy order
            // wins, and the name test is case-sensitive.
            Transform[] potentialCouplers = root.GetComponentsInChildren<Transform>(true);
            
            foreach (Transform t in potentialCouplers)
            {
                if (t.name.Contains("Coupler"))
                {
                    Coupler c = t.GetComponent<Coupler>();
                    if (c != null && c.end == attachToEnd)
                    {
                        targetCoupler = c;
                        Debug.Log($"CouplerAttachment: Found target coupler for {attachToEnd} at {GetGameObjectPath(c.gameObject)}");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the path from the scene root, for example "Car/Body/CouplerA", for the log
        /// message only.
        /// </summary>
        private string GetGameObjectPath(GameObject obj)
        {
            string path = obj.name;
            Transform parent = obj.transform;
            while (parent.parent != null)
            {
                parent = parent.parent;
                path = parent.name + "/" + path;
            }
            return path;
        }
    }
}
