/*
 * Lists the four kinds of multiple-unit hose this code distinguishes.
 */
using UnityEngine;
using Serilog;

namespace GP38Scripts.MUHose;

public enum MUHoseType
{
    MainBrakePipe,
    IndependentApplicationRelease,
    Actuating,
    MainReservoir
}
