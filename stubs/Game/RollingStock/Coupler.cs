// Stand-in for the game: a car's coupler object (RollingStock.Coupler), built at a car end while the
// car is shown (see Model.EndGear).
using UnityEngine;

namespace RollingStock
{
    public class Coupler : MonoBehaviour
    {
    }
}
