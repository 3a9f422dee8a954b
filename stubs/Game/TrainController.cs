// Stand-in for the game: the train controller, holding the player's selected car and the shared
// prefabs.
using Model;
using Model.Database;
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
    }
}
