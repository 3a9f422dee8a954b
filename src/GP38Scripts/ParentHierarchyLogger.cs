/*
 * Waits five seconds after Start, then logs each direct child of this object with the type name of
 * every component on it. It writes one entry per child and one per component.
 */
using System.Collections;
using UnityEngine;
using Serilog;

namespace GP38Scripts
{
    public class ParentHierarchyLogger : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<ParentHierarchyLogger>();

        private void Start()
        {
            StartCoroutine(InspectChildrenAfterDelay(5f)); // 5 seconds delay
        }

        private IEnumerator InspectChildrenAfterDelay(float delayInSeconds)
        {
            // The coroutine resumes here once, so the inspection runs a single time.
            yield return new WaitForSeconds(delayInSeconds);
            InspectAllChildren();
        }

        private void InspectAllChildren()
        {
            _logger.Information("ParentHierarchyLogger: Inspecting children of {GameObjectName} after delay", gameObject.name);
            // Enumerating a Transform yields only direct children, not deeper descendants.
            foreach (Transform child in transform)
            {
                _logger.Information("ParentHierarchyLogger: Child: {ChildName} - Components:", child.gameObject.name);
                foreach (Component component in child.GetComponents<Component>())
                {
                    _logger.Information("ParentHierarchyLogger:   {ComponentType}", component.GetType().ToString());
                }
            }
        }
    }
}
