using UnityEngine;
using RollingStock.Controls;

namespace GP38Scripts.RRDebug
{
    /// <summary>
    /// Debug helper that writes the name and global object id of every GlobalKeyValueObject in the
    /// scene to the Unity log once at startup.
    /// </summary>
    public class SceneKeyValueLogger : MonoBehaviour
    {
        // This method is called when the script is first loaded or the scene starts
        private void Start()
        {
            // List all GlobalKeyValueObjects in the scene
            LogGlobalKeyValueObjects();
        }

        // Method to find and log all GlobalKeyValueObjects in the scene
        private void LogGlobalKeyValueObjects()
        {
            // Find all instances of GlobalKeyValueObject in the scene
            GlobalKeyValueObject[] objects = FindObjectsOfType<GlobalKeyValueObject>();

            // If no objects are found, log that information
            if (objects.Length == 0)
            {
                Debug.Log("No GlobalKeyValueObjects found in the scene.");
                return;
            }

            // Iterate through the objects and log their names and relevant info
            Debug.Log("Listing all GlobalKeyValueObjects in the scene:");

            foreach (GlobalKeyValueObject keyValueObject in objects)
            {
                // Log the object's name and its properties
                string objectName = keyValueObject.name;
                string globalObjectId = keyValueObject.globalObjectId;

                // Log the details to the console
                Debug.Log($"Object Name: {objectName}, Global Object ID: {globalObjectId}");
            }
        }
    }
}
