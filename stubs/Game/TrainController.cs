// Stand-in for the game: the train controller, holding the player's selected car and the shared
// prefabs.
using System.Collections.Generic;
using System.Threading.Tasks;
using Model;
using Model.Database;
using RollingStock;
using UnityEngine;

public class TrainController : MonoBehaviour
{
    private static TrainController _shared;

    public static TrainController Shared => _shared;

    public Car SelectedCar;
    public GameObject couplerPrefab;
    public GameObject cutLeverPrefab;
    public GameObject anglecockPrefab;
    public GameObject oilPointPrefab;
    public GameObject locomotiveMapIconPrefab;
    public Object rollingProfile;
    public Object wheelClackProfile;
    public PrefabStore PrefabStore;

    public BaseLocomotive SelectedLocomotive => SelectedCar as BaseLocomotive;

    private void Awake()
    {
        _shared = this;
    }
}

namespace Model.Database
{
    /// <summary>The game's store of loaded prefabs.</summary>
    public class PrefabStore
    {
        /// <summary>Truck prefabs by identifier, as the game's asset packs provide them.</summary>
        public readonly Dictionary<string, Wheelset> Trucks = new Dictionary<string, Wheelset>();

        /// <summary>Loads the truck prefab of that identifier; the task fails for an unknown one.</summary>
        public Task<Wheelset> TruckPrefabForId(string identifier) =>
            Trucks.TryGetValue(identifier, out var truck)
                ? Task.FromResult(truck)
                : Task.FromException<Wheelset>(new KeyNotFoundException($"No truck '{identifier}'"));
    }
}
