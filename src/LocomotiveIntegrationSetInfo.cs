/*
 * Logs diagnostic details about the integration set that a diesel locomotive belongs to. On Start
 * it finds the DieselLocomotive among this object's parents and takes that locomotive's set. If
 * both are found, it logs the diesel locomotives in the set with their ids and display names, then
 * each car's segment, distance and end. UpdateIntegrationSetInfo repeats the logging from the
 * fields cached in Start.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Model;
using Model.Physics;
using Track;
using Serilog;

public class LocomotiveIntegrationSetInfo : MonoBehaviour
{
    private static readonly Serilog.ILogger _logger = Log.ForContext<LocomotiveIntegrationSetInfo>();
    private DieselLocomotive parentLocomotive;
    private IntegrationSet integrationSet;

    void Start()
    {
        parentLocomotive = GetComponentInParent<DieselLocomotive>();
        // If either lookup fails, an error is logged and Start returns before printing, leaving
        // integrationSet unassigned.
        if (parentLocomotive == null)
        {
            _logger.Error("LocomotiveIntegrationSetInfo: This script must be attached to a child of a DieselLocomotive object");
            return;
        }

        integrationSet = parentLocomotive.set;
        if (integrationSet == null)
        {
            _logger.Error("LocomotiveIntegrationSetInfo: Unable to find IntegrationSet for the locomotive");
            return;
        }
        PrintIntegrationSetInfo();
    }

    void PrintIntegrationSetInfo()
    {
        PrintLocomotivesInSet();
        PrintLocations();
    }

    void PrintLocomotivesInSet()
    {
        List<DieselLocomotive> locomotives = new List<DieselLocomotive>();
        // Cars that are not DieselLocomotive are skipped, so this list's count and indices cover
        // only diesels and can differ from the indices in the location log.
        foreach (Car car in integrationSet.Cars)
        {
            if (car is DieselLocomotive locomotive)
            {
                locomotives.Add(locomotive);
            }
        }

        _logger.Information("LocomotiveIntegrationSetInfo: Locomotives in the IntegrationSet ({Count}):", locomotives.Count);
        for (int i = 0; i < locomotives.Count; i++)
        {
            DieselLocomotive loco = locomotives[i];
            _logger.Information("LocomotiveIntegrationSetInfo:   [{Index}] ID: {LocoId}, Display Name: {DisplayName}", i, loco.id, loco.DisplayName);
        }
    }

    void PrintLocations()
    {
        _logger.Information("LocomotiveIntegrationSetInfo: Locations of cars in the IntegrationSet:");
        List<Location> locations = new List<Location>();
        foreach (Car car in integrationSet.Cars)
        {
            // One entry is added per car in the set's order, so index i in the log matches the
            // i-th car of integrationSet.Cars, diesel or not.
            locations.Add(car.LocationF);
        }

        for (int i = 0; i < locations.Count; i++)
        {
            Location loc = locations[i];
            _logger.Information("LocomotiveIntegrationSetInfo:   [{Index}] Segment: {SegmentId}, Distance: {Distance:F2}, End: {End}",
                i, loc.segment.id, loc.Distance, loc.end);
        }
    }

    // Manually refreshes the info
    public void UpdateIntegrationSetInfo()
    {
        // Uses the integrationSet reference cached in Start rather than reading
        // parentLocomotive.set again.
        PrintIntegrationSetInfo();
    }
}
