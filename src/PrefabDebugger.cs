/*
 * Writes a diagnostic listing of asset-pack store contents and built-in game prefabs to the log.
 * PrintPrefabInfo is the only public entry: it logs both asset-pack store locations, then the
 * prefabs held by TrainController.Shared, then the track graph sizes from Graph.Shared. Store
 * access is wrapped per location, so one failing store does not stop the rest of the listing.
 * Almost all output is at Verbose level, so it appears only when the Serilog minimum level lets
 * Verbose through.
 */
using System.Linq;
using AssetPack.Common;
using AssetPack.Runtime;
using Model.Database;
using Model.Definition;
using Serilog;
using Track;
using UnityEngine;

public class PrefabDebugger : MonoBehaviour
{
    private static readonly Serilog.ILogger _logger = Log.ForContext<PrefabDebugger>();

    /// <summary>
    /// Start is empty, so this component prints nothing on its own; the listing runs only when
    /// PrintPrefabInfo is called.
    /// </summary>
    public void PrintPrefabInfo()
    {
        _logger.Verbose("PrefabDebugger: === PREFAB DEBUG INFO ===");

        PrintAssetPackPrefabs();
        PrintBuiltInPrefabs();
    }

    private void PrintAssetPackPrefabs()
    {
        _logger.Verbose("PrefabDebugger: === ASSET PACK PREFABS ===");

        // Try to access the AssetPackRuntimeStore directly
        var internalPath = AssetPackRuntimeStore.BasePathForLocation(AssetPackRuntimeStore.StoreLocation.Internal);
        // Both base paths are logged before any store is opened, so the log shows where each store
        // is expected even when opening it fails below.
        var externalPath = AssetPackRuntimeStore.BasePathForLocation(AssetPackRuntimeStore.StoreLocation.External);

        _logger.Verbose(
            "PrefabDebugger: Searching for prefabs in Internal: {InternalPath} External: {ExternalPath}",
            internalPath, externalPath);

        // Try to find and list catalog files
        TryPrintStoreContents(AssetPackRuntimeStore.StoreLocation.Internal);
        // Internal is tried before External, and a failure in the first is caught inside
        // TryPrintStoreContents, so the second still runs.
        TryPrintStoreContents(AssetPackRuntimeStore.StoreLocation.External);
    }

    private void PrintBuiltInPrefabs()
    {
        _logger.Verbose("PrefabDebugger: === BUILT-IN GAME PREFABS ===");

        // List TrainController prefabs
        var trainController = TrainController.Shared;
        // Each prefab and profile is checked separately, so a null one is left out of the log
        // without cutting the list short.
        if (trainController != null)
        {
            _logger.Verbose("PrefabDebugger: TrainController Prefabs:");
            if (trainController.couplerPrefab != null)
                _logger.Verbose("PrefabDebugger: Coupler Prefab: {PrefabName}", trainController.couplerPrefab.name);
            if (trainController.cutLeverPrefab != null)
                _logger.Verbose("PrefabDebugger: Cut Lever Prefab: {PrefabName}", trainController.cutLeverPrefab.name);
            if (trainController.anglecockPrefab != null)
                _logger.Verbose("PrefabDebugger: Anglecock Prefab: {PrefabName}", trainController.anglecockPrefab.name);
            if (trainController.oilPointPrefab != null)
                _logger.Verbose("PrefabDebugger: Oil Point Prefab: {PrefabName}", trainController.oilPointPrefab.name);
            if (trainController.locomotiveMapIconPrefab != null)
                _logger.Verbose("PrefabDebugger: Locomotive Map Icon Prefab: {PrefabName}",
                    trainController.locomotiveMapIconPrefab.name);
            if (trainController.rollingProfile != null)
                _logger.Verbose("PrefabDebugger: Rolling Profile: {ProfileName}", trainController.rollingProfile.name);
            if (trainController.wheelClackProfile != null)
                _logger.Verbose("PrefabDebugger: Wheel Clack Profile: {ProfileName}",
                    trainController.wheelClackProfile.name);

            // List PrefabStore contents if available
            var prefabStore = trainController.PrefabStore;
            // Only the presence of the PrefabStore is reported; none of its contents are
            // enumerated.
            if (prefabStore != null)
            {
                _logger.Verbose("PrefabDebugger: Prefab Store Contents:");
                _logger.Verbose(
                    "PrefabDebugger: (PrefabStore exists but detailed content inspection requires additional implementation)");
            }
        }
        else
        {
            _logger.Warning("PrefabDebugger: TrainController.Shared not found - cannot list built-in prefabs");
        }

        // List Track.Graph prefabs
        var trackGraph = Graph.Shared;
        // Unlike a missing TrainController, a missing graph is skipped without any log line.
        if (trackGraph != null)
        {
            _logger.Verbose("PrefabDebugger: Track Graph Prefabs/Objects:");
            // The LINQ Count() calls may walk the whole node and segment sequences, so their cost
            // grows with the size of the track.
            _logger.Verbose("PrefabDebugger: Track Nodes: {NodeCount}", trackGraph.Nodes.Count());
            _logger.Verbose("PrefabDebugger: Track Segments: {SegmentCount}", trackGraph.Segments.Count());
        }
    }

    private void TryPrintStoreContents(AssetPackRuntimeStore.StoreLocation location)
    {
        try
        {
            // The store is opened under a fixed name for each location; any failure in opening it,
            // reading its catalog or its container lands in the catch below. The using declaration
            // disposes of an opened store on success and on failure alike.
            using var store = new AssetPackRuntimeStore("test1", location);

            // The catalog is read before the container, so if reading it throws, the container is
            // never listed.
            var catalog = store.Catalog();

            _logger.Verbose("PrefabDebugger: Prefabs in {StoreLocation} store:", location);
            // Every catalog entry is logged with its key and its asset's name.
            foreach (var kvp in catalog.assets)
                _logger.Verbose("PrefabDebugger: Identifier: {AssetKey}, Name: {AssetName}", kvp.Key,
                    kvp.Value.name);

            var container = store.Container();
            // A null container, a null object list or an empty list all skip this section without
            // logging anything.
            if (container?.Objects != null && container.Objects.Count > 0)
            {
                _logger.Verbose("PrefabDebugger: Container Objects in {StoreLocation} store:", location);
                foreach (var obj in container.Objects)
                    _logger.Verbose("PrefabDebugger: Container Item: {ItemIdentifier}", obj.Identifier);
            }
        }
        catch (System.Exception ex)
        {
            // Only the exception message is logged, at Warning level, and the exception is not
            // rethrown.
            _logger.Warning("PrefabDebugger: Could not access {StoreLocation} store: {ErrorMessage}", location,
                ex.Message);
        }
    }

    private void Start()
    {
    }
}
