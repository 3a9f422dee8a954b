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
            // Reading or assigning Renderer.material gives this renderer its own material
            // instance, so switching here never touches other objects sharing the panel material.
            _renderer.material = isLit ? litMaterial : defaultMaterial;
            _logger.Verbose("GaugePanelChanger: Gauge panel '{GameObjectName}' material changed to '{MaterialName}'",
                gameObject.name, _renderer.material.name);
        }
    }
}
