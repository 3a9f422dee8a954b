/*
 * Names the three local axes, X, Y and Z, for choosing a rotation.
 */
using UnityEngine;

namespace GP38Scripts;

public enum RotationAxis {
    X,
    Y,
    Z
}
