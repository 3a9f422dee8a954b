/*
 * Rebuilds the sibling MUHoseManager's hose list when the object wakes, turning inspector-assigned
 * position transforms into one setup per hose kind. The list is cleared first, so any entries
 * already on the manager are replaced. A kind is added only when at least one of its two sides is
 * assigned. Every entry shares the same mesh prefab, gladhand prefab and hose profile.
 */
using UnityEngine;
using RollingStock;

namespace GP38Scripts.MUHose;

/// <summary>
/// GP38-specific MU hose configuration setup
/// Creates and configures MU hoses for GP38 locomotives
/// </summary>
[RequireComponent(typeof(MUHoseManager))]
public class GP38MUHoseSetup : MonoBehaviour
{
    /// <summary>
    /// Shared by all four hose kinds, so mainHoseProfile also shapes the non-brake-pipe hoses.
    /// </summary>
    [Header("References")]
    public HoseProfile mainHoseProfile;
    public MeshRenderer hoseMeshPrefab;
    public GameObject gladhandPrefab;

    /// <summary>
    /// Each kind has a left and right transform; if only one is set, the other side goes into the
    /// setup as null.
    /// </summary>
    [Header("Hose Positions")]
    public Transform mainBrakePipeLeft;
    public Transform mainBrakePipeRight;
    public Transform independentAppReleaseLeft;
    public Transform independentAppReleaseRight;
    public Transform actuatingLeft;
    public Transform actuatingRight;
    public Transform mainReservoirLeft;
    public Transform mainReservoirRight;

    private void Awake()
    {
        // Running in Awake fills the list before any Start method in the scene runs.
        SetupHoses();
    }

    private void SetupHoses()
    {
        // RequireComponent normally guarantees the manager; if it is still missing, the method
        // logs and leaves everything unchanged.
        var manager = GetComponent<MUHoseManager>();
        if (manager == null)
        {
            Debug.LogError("GP38MUHoseSetup: MUHoseManager component not found!");
            return;
        }

        // Clear existing setups
        manager.hoseSetups.Clear();

        // Main Brake Pipe
        if (mainBrakePipeLeft != null || mainBrakePipeRight != null)
        {
            // Entries are added in a fixed order, skipping absent kinds: if only actuatingRight is
            // set, the list holds a single Actuating entry with a null left side.
            manager.hoseSetups.Add(new MUHoseManager.HoseSetup
            {
                hoseType = MUHoseType.MainBrakePipe,
                leftPosition = mainBrakePipeLeft,
                rightPosition = mainBrakePipeRight,
                hoseMeshPrefab = hoseMeshPrefab,
                gladhandPrefab = gladhandPrefab,
                hoseProfile = mainHoseProfile
            });
        }

        // Independent Application & Release
        if (independentAppReleaseLeft != null || independentAppReleaseRight != null)
        {
            manager.hoseSetups.Add(new MUHoseManager.HoseSetup
            {
                hoseType = MUHoseType.IndependentApplicationRelease,
                leftPosition = independentAppReleaseLeft,
                rightPosition = independentAppReleaseRight,
                hoseMeshPrefab = hoseMeshPrefab,
                gladhandPrefab = gladhandPrefab,
                hoseProfile = mainHoseProfile
            });
        }

        // Actuating Hose
        if (actuatingLeft != null || actuatingRight != null)
        {
            manager.hoseSetups.Add(new MUHoseManager.HoseSetup
            {
                hoseType = MUHoseType.Actuating,
                leftPosition = actuatingLeft,
                rightPosition = actuatingRight,
                hoseMeshPrefab = hoseMeshPrefab,
                gladhandPrefab = gladhandPrefab,
                hoseProfile = mainHoseProfile
            });
        }

        // Main Reservoir
        if (mainReservoirLeft != null || mainReservoirRight != null)
        {
            manager.hoseSetups.Add(new MUHoseManager.HoseSetup
            {
                hoseType = MUHoseType.MainReservoir,
                leftPosition = mainReservoirLeft,
                rightPosition = mainReservoirRight,
                hoseMeshPrefab = hoseMeshPrefab,
                gladhandPrefab = gladhandPrefab,
                hoseProfile = mainHoseProfile
            });
        }
    }
}
