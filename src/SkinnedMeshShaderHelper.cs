using Model;
using UnityEngine;

/// <summary>
/// Runs once in Start, so materials added or changed later are not rewritten.
/// </summary>
public class SkinnedMeshShaderHelper : MonoBehaviour
{
    private void Start()
    {
        // Get the shared helper instance
        var helper = CarShaderHelper.Instance;
        if (helper == null)
        {
            Debug.LogError("CarShaderHelper instance not found!");
            return;
        }

        // Grab the SkinnedMeshRenderer from the same GameObject
        var skinnedRenderer = GetComponent<SkinnedMeshRenderer>();
        if (skinnedRenderer == null)
        {
            Debug.LogError("No SkinnedMeshRenderer found on object!");
            return;
        }

        // Grab the materials used by this SkinnedMeshRenderer
        var meshMaterials = skinnedRenderer.sharedMaterials;
        for (var m = 0; m < meshMaterials.Length; m++)
        {
            var material = meshMaterials[m];
            if (material == null)
            {
                Debug.LogWarning($"Found null material at index {m} on {gameObject.name}");
                continue;
            }

            // Check if the material's shader name matches the target shader
            if (material.shader.name == "Railroader/Standard Car Shader (Shared)")
            {
                // Assign the shared shader and textures
                material.shader = helper.shader;
                material.SetTexture("_WearNoise", helper.noiseDirtTexture);
                material.SetTexture("_WearNormalNoise", helper.noiseNormalTexture);
            }
        }
    }
}
