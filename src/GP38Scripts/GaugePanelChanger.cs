using Serilog;
using UnityEngine;

namespace GP38Scripts;

public class GaugePanelChanger : MonoBehaviour
{
    private static readonly Serilog.ILogger _logger = Log.ForContext<GaugePanelChanger>();
    public Material litMaterial;

    public Material defaultMaterial;
    private Renderer _renderer;

    private void Awake()
    {
        _renderer = GetComponent<Renderer>();
        if (_renderer == null)
            _logger.Error("GaugePanelChanger: No Renderer component found on {GameObjectName}",
                gameObject.name);
    }

    public void SetLit(bool isLit)
    {
        if (_renderer != null)
        {
            // Assigning Renderer.material changes only this renderer. The name is read from
            // sharedMaterial, since reading material would copy it on every call.
            _renderer.material = isLit ? litMaterial : defaultMaterial;
            _logger.Verbose("GaugePanelChanger: Gauge panel '{GameObjectName}' material changed to '{MaterialName}'",
                gameObject.name, _renderer.sharedMaterial.name);
        }
    }
}
