// Stand-in for the game: a scene object holding key/values shared by the whole game, known by its
// global object id (RollingStock.Controls.GlobalKeyValueObject).
using UnityEngine;

namespace RollingStock.Controls
{
    public class GlobalKeyValueObject : MonoBehaviour
    {
        public string globalObjectId;
    }
}
