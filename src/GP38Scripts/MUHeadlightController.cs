/*
 * Drives this locomotive's headlights from MU headlight settings kept in its key-value object.
 * MUHLS picks the mode, HLSF and HLSR hold the front and rear states, and the result is written to
 * "headlight" as front + rear * 4. Awake resolves the parent components, seeds missing keys and
 * registers an observer per key; each observer caches its value and recomputes. Update also
 * recomputes every half second, so changes on other consist members reach this one. In modes 1 and
 * 2 this loco lights one end and pushes states to MU-enabled consist members in mode 3. In mode 3
 * it copies from the first consist member in mode 1 or 2.
 */
using KeyValue.Runtime;
using Model;
using Model.Physics;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using Track;
using UnityEngine;

namespace GP38Scripts
{
    public class MUHeadlightController : MonoBehaviour
    {
        private KeyValueObject keyValueObject;
        private BaseLocomotive locomotive;
        private LocomotiveAirSystem locomotiveAirSystem;
        private Graph graph;
        /// <summary>
        /// Time.time of the last periodic recompute. Starting at 0 means the first poll fires once
        /// Time.time reaches 0.5.
        /// </summary>
        private float lastUpdateTime = 0f;
        /// <summary>
        /// Cached copies of MUHLS, HLSF and HLSR. They change only through the observer callbacks
        /// and MUHLS initialization.
        /// </summary>
        private int currentMUHLSState = 0;
        private int frontHeadlightState = 0;
        private int rearHeadlightState = 0;

        private const string MUHLSKey = "MUHLS";
        private const string HLSFKey = "HLSF";
        private const string HLSRKey = "HLSR";
        private const string HeadlightKey = "headlight";
        /// <summary>
        /// Seconds between polling recomputes in Update.
        /// </summary>
        private const float UpdateInterval = 0.5f; // 500ms

        private void Awake()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            locomotive = GetComponentInParent<BaseLocomotive>();
            locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();
            graph = Graph.Shared;

            if (keyValueObject == null || locomotive == null || locomotiveAirSystem == null)
            {
                Debug.LogError("MUHeadlightController requires KeyValueObject, BaseLocomotive, and LocomotiveAirSystem components in parent");
                // Leaves without seeding keys or registering observers.
                return;
            }

            // Keys are seeded before the observers are registered.
            InitializeMUHLSState();
            InitializeHeadlightStates();

            // Observe keyValueObject changes
            keyValueObject.Observe(MUHLSKey, OnMUHLSChanged, true);
            keyValueObject.Observe(HLSFKey, OnHLSFChanged, true);
            keyValueObject.Observe(HLSRKey, OnHLSRChanged, true);
        }

        private void Update()
        {
            if (Time.time - lastUpdateTime >= UpdateInterval)
            {
                lastUpdateTime = Time.time;
                UpdateHeadlightStates();
            }
        }

        private void InitializeMUHLSState()
        {
            // A missing MUHLS is written as 0 through SetMUHLSState. An existing one is copied
            // into the cache directly.
            if (!keyValueObject.Dictionary.ContainsKey(MUHLSKey))
            {
                SetMUHLSState(0); // Default to Independent
            }
            else
            {
                currentMUHLSState = keyValueObject[MUHLSKey].IntValue;
            }
        }

        /// <summary>
        /// Only absent keys are written here. The cached front and rear fields are filled by the
        /// observers, not by this method.
        /// </summary>
        private void InitializeHeadlightStates()
        {
            if (!keyValueObject.Dictionary.ContainsKey(HLSFKey))
            {
                SetFrontHeadlightState(0); // Default to All Off
            }
            if (!keyValueObject.Dictionary.ContainsKey(HLSRKey))
            {
                SetRearHeadlightState(0); // Default to All Off
            }
        }

        private void OnMUHLSChanged(Value value)
        {
            // Values that are not ints are ignored, keeping the previous cached mode.
            if (value.Type == KeyValue.Runtime.ValueType.Int)
            {
                currentMUHLSState = value.IntValue;
                UpdateHeadlightStates();
            }
        }

        private void OnHLSFChanged(Value value)
        {
            if (value.Type == KeyValue.Runtime.ValueType.Int)
            {
                frontHeadlightState = value.IntValue;
                UpdateHeadlightStates();
            }
        }

        private void OnHLSRChanged(Value value)
        {
            if (value.Type == KeyValue.Runtime.ValueType.Int)
            {
                rearHeadlightState = value.IntValue;
                UpdateHeadlightStates();
            }
        }

        private void UpdateHeadlightStates()
        {
            // Any MUHLS value outside 0–3 matches no case, and the headlight key is left as it
            // was.
            switch (currentMUHLSState)
            {
                case 0: // Independent
                    SetHeadlightState(frontHeadlightState, rearHeadlightState);
                    break;
                case 1: // Facing Fwd
                    // Facing Fwd lights only this loco's front end. For example, front state 2
                    // gives a headlight value of 2 + 0 * 4 = 2.
                    SetHeadlightState(frontHeadlightState, 0);
                    UpdateControlledLocomotives();
                    break;
                case 2: // Facing Rear
                    SetHeadlightState(0, rearHeadlightState);
                    UpdateControlledLocomotives();
                    break;
                case 3: // Controlled
                    // In Controlled mode this loco's own HLSF and HLSR are ignored.
                    UpdateControlledLocomotive();
                    break;
            }
        }

        private void UpdateControlledLocomotives()
        {
            var consist = GetConsist();
            // List position drives the ahead/behind tests below. IndexOf returns -1 if this loco
            // is not in the list.
            int currentLocoIndex = consist.IndexOf(locomotive);
            // A loco whose FrontIsA is false counts as front-facing. Together with list order,
            // this decides which neighbours lie ahead.
            bool isCurrentLocoFront = !locomotive.FrontIsA;

            for (int i = 0; i < consist.Count; i++)
            {
                var otherLoco = consist[i];
                if (otherLoco != locomotive && IsControlledLocomotive(otherLoco))
                {
                    bool isOtherLocoFront = !otherLoco.FrontIsA;
                    int headlightState = 0;

                    if (currentMUHLSState == 1) // Facing Fwd
                    {
                        // Example: this loco is front-facing at index 1. A controlled loco at
                        // index 0 gets frontHeadlightState; one at index 2 gets 0.
                        if ((isCurrentLocoFront && i < currentLocoIndex) || (!isCurrentLocoFront && i > currentLocoIndex))
                        {
                            headlightState = isCurrentLocoFront ? frontHeadlightState : rearHeadlightState;
                        }
                    }
                    else if (currentMUHLSState == 2) // Facing Rear
                    {
                        if ((isCurrentLocoFront && i > currentLocoIndex) || (!isCurrentLocoFront && i < currentLocoIndex))
                        {
                            headlightState = isCurrentLocoFront ? rearHeadlightState : frontHeadlightState;
                        }
                    }

                    // The other loco lights only the end matching its own orientation, and its
                    // opposite end is set to 0.
                    if (isOtherLocoFront)
                    {
                        SetLocoHeadlightState(otherLoco, headlightState, 0);
                    }
                    else
                    {
                        SetLocoHeadlightState(otherLoco, 0, headlightState);
                    }
                }
            }
        }

        private void UpdateControlledLocomotive()
        {
            // The first loco in consist order whose MUHLS is 1 or 2, or null if none.
            var controllingLoco = FindControllingLocomotive();
            if (controllingLoco != null)
            {
                var consist = GetConsist();
                int controllingLocoIndex = consist.IndexOf(controllingLoco);
                int currentLocoIndex = consist.IndexOf(locomotive);

                // Reads the controlling loco's key-value entries directly rather than any cached
                // fields.
                int controllingLocoMUState = controllingLoco.KeyValueObject[MUHLSKey].IntValue;
                int controllingFrontState = controllingLoco.KeyValueObject[HLSFKey].IntValue;
                int controllingRearState = controllingLoco.KeyValueObject[HLSRKey].IntValue;

                bool isCurrentLocoFront = !locomotive.FrontIsA;
                bool isControllingLocoFront = !controllingLoco.FrontIsA;

                int headlightState = 0;

                if (controllingLocoMUState == 1) // Facing Fwd
                {
                    // Example: the controlling loco has FrontIsA false at index 2 and this loco is
                    // at index 0. Since 0 < 2, this loco takes the controller's HLSF value.
                    if ((isControllingLocoFront && currentLocoIndex < controllingLocoIndex) || (!isControllingLocoFront && currentLocoIndex > controllingLocoIndex))
                    {
                        headlightState = isControllingLocoFront ? controllingFrontState : controllingRearState;
                    }
                }
                else if (controllingLocoMUState == 2) // Facing Rear
                {
                    if ((isControllingLocoFront && currentLocoIndex > controllingLocoIndex) || (!isControllingLocoFront && currentLocoIndex < controllingLocoIndex))
                    {
                        headlightState = isControllingLocoFront ? controllingRearState : controllingFrontState;
                    }
                }

                if (isCurrentLocoFront)
                {
                    SetHeadlightState(headlightState, 0);
                }
                else
                {
                    SetHeadlightState(0, headlightState);
                }
            }
            else
            {
                // With no controlling loco in the consist, both ends go off.
                SetHeadlightState(0, 0);
            }
        }

        private List<BaseLocomotive> GetConsist()
        {
            // With no set, the consist is just this loco, so the loops find no other member.
            if (locomotive.set == null)
            {
                return new List<BaseLocomotive> { locomotive };
            }
            // Keeps only locomotives, in set order. The index comparisons above rely on that
            // order.
            return locomotive.set.Cars.Where(car => car is BaseLocomotive).Cast<BaseLocomotive>().ToList();
        }

        private bool IsControllingLocomotive(BaseLocomotive loco)
        {
            int muhlsValue = loco.KeyValueObject[MUHLSKey].IntValue;
            // Modes 1 and 2 count as controlling.
            return muhlsValue == 1 || muhlsValue == 2;
        }

        private bool IsControlledLocomotive(BaseLocomotive loco)
        {
            return loco.KeyValueObject[MUHLSKey].IntValue == 3;
        }

        private BaseLocomotive FindControllingLocomotive()
        {
            return GetConsist().FirstOrDefault(IsControllingLocomotive);
        }

        private void SetLocoHeadlightState(BaseLocomotive loco, int frontState, int rearState)
        {
            // Uses the other loco's own air system. The headlight is written only on locos with MU
            // enabled.
            var locomotiveAirSystem = loco.GetComponent<LocomotiveAirSystem>();
            if (locomotiveAirSystem != null && locomotiveAirSystem.IsMuEnabled)
            {
                int headlightState = HeadlightStateToInt(frontState, rearState);
                // Writes only when the value differs, so the half-second polls do not rewrite
                // unchanged values.
                if (loco.KeyValueObject[HeadlightKey].IntValue != headlightState)
                {
                    loco.KeyValueObject[HeadlightKey] = Value.Int(headlightState);
                }
            }
        }

        private void SetHeadlightState(int frontState, int rearState)
        {
            int headlightState = HeadlightStateToInt(frontState, rearState);
            if (keyValueObject[HeadlightKey].IntValue != headlightState)
            {
                keyValueObject[HeadlightKey] = Value.Int(headlightState);
            }
        }

        private int HeadlightStateToInt(int frontState, int rearState)
        {
            // Example: front 3 and rear 1 give 3 + 1 * 4 = 7. Pairs map to distinct ints while
            // front stays within 0–3.
            return frontState + rearState * 4;
        }

        /// <summary>
        /// These setters only write the key; the cached fields follow through the observers.
        /// </summary>
        public void SetMUHLSState(int state)
        {
            keyValueObject[MUHLSKey] = Value.Int(state);
        }

        public void SetFrontHeadlightState(int state)
        {
            keyValueObject[HLSFKey] = Value.Int(state);
        }

        public void SetRearHeadlightState(int state)
        {
            keyValueObject[HLSRKey] = Value.Int(state);
        }
    }
}
