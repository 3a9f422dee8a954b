using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using Serilog;
using UI.Console;
using UnityEngine.UI;


namespace GP38Scripts
{
    /// <summary>
    /// Watches the "UDEB" key on the car's KeyValueObject and, while it is true, holds the prime
    /// mover at notch 0 and posts one random message to the in-game console.
    /// </summary>
    public class UDEBController : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<UDEBController>();

        /// <summary>
        /// Every entry starts with "is in Emergency:" because the reporting mark and road number
        /// are prefixed when the message is built.
        /// </summary>
        private static readonly string[] EmergencyMessages = new[]
        {
            "is in Emergency: Whoops, looks like you didnt anticipate that stop.",
            "is in Emergency: Goin a little too fast there huh scooter?",
            "is in Emergency: THEY DIDN'T SAY HIGHBALL, THEY SAID STOP IT ALL!",
            "is in Emergency: Oh come on, you can do better than this",
            "is in Emergency: Who gave this guy an engineers licence?",
            "is in Emergency: You can't blame this one on the brakeman",
            "is in Emergency: Huh, who knew what that notch was for at the very end of the brake stand.",
            "is in Emergency: There better be a good reason for this.",
            "is in Emergency: You realize that the service zone should be sufficent for most stops",
            "is in Emergency: The milk is no longer on time.",
            "is in Emergency: I can hear the trainmaster from here",
            "is in Emergency: Keep this up and the trainmaster will roast you over an open fire",
            "is in Emergency: ...yikes...",
            "is in Emergency: Well if it doesn't come to a stop now, your out of luck.",
            "is in Emergency: The smell of burnt brake shoes is one you never forget.",
            "is in Emergency: The wheels are turning blue.",
            "is in Emergency: OUR TIMETABLE, ITS BROKEN!",
            "is in Emergency: Congrats, you have earned the nickname 'sparky'.",
            "is in Emergency: Looks like we need to hire for a new engineer if this keeps happening.",
            "is in Emergency: Whoever changed your role from passenger needs another drink.",
            "is in Emergency: Dispatcher wants to know why we stopped.",
            "is in Emergency: That's one way to test the brakes, I guess.",
            "is in Emergency: Smooth move, Captain Chaos.",
            "is in Emergency: Slow and steady... was not your plan, was it?",
            "is in Emergency: If stopping abruptly was an art, you'd be Picasso.",
            "is in Emergency: Every brake lever has its limits. You just found this one's.",
            "is in Emergency: At least you didn't derail... yet.",
            "is in Emergency: At least the freight doesn’t have feelings... right?",
            "is in Emergency: Mission accomplished! The train stopped... eventually.",
            "is in Emergency: This is why we can't have nice things.",
            "is in Emergency: Somewhere, a railfan is crying.",
            "is in Emergency: The brake shoes just filed for retirement.",
            "is in Emergency: Hope the passengers enjoy whiplash as a complimentary service.",
            "is in Emergency: Keep that up and we will never get there",
            "is in Emergency: Welcome to Jackass, My name is Johnny Knoxville",
            "is in Emergency: Car counts got a little short huh? Those darn green conductors",
            "is in Emergency: I now have tinnitus, thanks...",
            "is in Emergency: Hello, this is SignalFox, here to ask the real questions, Why is it called Undesired Emergency Brake Application?",
            "is in Emergency: You ever ride a scooter and slide the wheels with the brakes and they became flat, congrats, you just did it with a train!"
        };


        /// <summary>
        /// Whether this instance has applied the emergency state, kept apart from the key so that
        /// Activate and Deactivate run their effects only once per change.
        /// </summary>
        private bool isUDEBActive = false;
        /// <summary>
        /// Compared against the key every frame so that only a change of value triggers activation
        /// or deactivation.
        /// </summary>
        private bool lastKnownUDEBState = false; // To track the last known state

        private PrimeMover primeMover;
        private Car car;
        private KeyValueObject keyValueObject; // Reference to KeyValueObject
        private const string UDEBKey = "UDEB"; // Key for UDEB state
        private Coroutine holdNotchCoroutine;


        // Called when the script instance is being used
        private void Start()
        {
            // The lookups below try self, then children, then parents, and the first match wins.
            _logger.Verbose("UDEB Controller Active");

            // Get the PrimeMover component from the parent object
            primeMover = GetComponent<PrimeMover>() ?? GetComponentInChildren<PrimeMover>() ?? GetComponentInParent<PrimeMover>();

            if (primeMover == null)
            {
                _logger.Error($"PrimeMover component not found on {name}.");
            }

            // Get the Car component from the parent object
            car = GetComponent<Car>() ?? GetComponentInChildren<Car>() ?? GetComponentInParent<Car>();

            if (car == null)
            {
                _logger.Error($"UDEB Controller: Car component not found.");
            }

            // Get the KeyValueObject from the parent object
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();

            if (keyValueObject == null)
            {
                // If both car and KeyValueObject are missing, car is null here and this line
                // throws.
                _logger.Error($"UDEBController: KeyValueObject not found on {car.DisplayName}.");
            }
            else
            {
                // Load UDEB state from the KeyValueObject
                LoadUDEBState();
            }
        }

        // Check and update the UDEB state if the KeyValueObject has changed
        private void Update()
        {
            // Polls rather than observes, so an external write to the key is picked up on the next
            // frame.
            CheckAndUpdateUDEBState();
        }

        // React when the UDEB state in the KeyValueObject differs from the last known state
        private void CheckAndUpdateUDEBState()
        {
            if (keyValueObject != null)
            {
                bool newState = GetUDEBState(); // Retrieve the current state from KeyValueObject
                // Both fields must be set together, otherwise a stale lastKnownUDEBState would
                // re-run activation or deactivation every frame.
                if (newState != lastKnownUDEBState)
                {
                    // State has changed, update accordingly
                    if (newState)
                    {
                        ActivateUDEB();
                    }
                    else
                    {
                        DeactivateUDEB();
                    }

                    lastKnownUDEBState = newState; // Update the last known state
                }
            }
        }

        // Get the current UDEB state from the KeyValueObject
        private bool GetUDEBState()
        {
            if (keyValueObject != null)
            {
                // Use BoolValueOrDefault to retrieve the current UDEB state
                return keyValueObject[UDEBKey].BoolValueOrDefault(false);
            }
            return false; // Default to inactive if no KeyValueObject is present
        }

        // Activate UDEB and set the value in KeyValueObject
        public void ActivateUDEB()
        {
            // A repeat call while already active does nothing, so neither the message nor the
            // coroutine is duplicated.
            if (!isUDEBActive)
            {
                isUDEBActive = true;
                // Writing the key first means the next Update reads a value equal to
                // lastKnownUDEBState once that is updated by the caller.
                SetUDEBState(true);

                if (primeMover != null)
                {
                    // Drops to idle at once rather than waiting for the first coroutine tick.
                    primeMover.notch = 0;
                    // Stopping any earlier coroutine keeps only one hold loop running.
                    if (holdNotchCoroutine != null)
                    {
                        StopCoroutine(holdNotchCoroutine);
                    }
                    holdNotchCoroutine = StartCoroutine(HoldNotchAtZero());
                }


                if (car != null)
                {
                    // Select a random message
                    string randomMessage = EmergencyMessages[UnityEngine.Random.Range(0, EmergencyMessages.Length)];

                    // Construct the full message with car info
                    string fullMessage = $"{car.Ident.ReportingMark} {car.Ident.RoadNumber} {randomMessage}";

                    // Log it to the in-game console
                    UI.Console.Console.shared.AddLine(fullMessage);
                }
                // Uses car without the null check above, so a missing Car throws here.
                _logger.Information($"{car.DisplayName} PCS: Emergency. Move handle out of emergency to reset.");
            }
        }

        // Deactivate UDEB and set the value in KeyValueObject
        public void DeactivateUDEB()
        {
            if (isUDEBActive)
            {
                isUDEBActive = false;
                SetUDEBState(false);

                if (holdNotchCoroutine != null)
                {
                    StopCoroutine(holdNotchCoroutine);
                    holdNotchCoroutine = null;
                }

                // Same unchecked use of car as in ActivateUDEB.
                _logger.Information($"{car.DisplayName} PCS: reset.");
            }
        }

        // Repeatedly sets the notch to 0 while UDEB is active
        private IEnumerator HoldNotchAtZero()
        {
            // Ends by itself once isUDEBActive goes false, even if the coroutine is not stopped.
            while (isUDEBActive)
            {
                if (primeMover != null && primeMover.notch != 0)
                {
                    primeMover.notch = 0;
                }

                // Any notch the player sets is reverted within about 0.15 s.
                yield return new WaitForSeconds(0.15f);
            }
        }

        // Set the UDEB state in the KeyValueObject
        private void SetUDEBState(bool active)
        {
            if (keyValueObject != null)
            {
                keyValueObject[UDEBKey] = Value.Bool(active); // Save as a Bool value
            }
        }

        // Load UDEB state from the KeyValueObject
        private void LoadUDEBState()
        {
            if (keyValueObject != null)
            {
                // isUDEBActive is left false first so the guard in ActivateUDEB lets the
                // activation effects run on load.
                lastKnownUDEBState = GetUDEBState(); // Initialize last known state

                // Enable UDEB if loaded as active
                if (lastKnownUDEBState)
                {
                    ActivateUDEB();
                }
            }
        }

        private void OnDestroy()
        {
            if (holdNotchCoroutine != null)
            {
                StopCoroutine(holdNotchCoroutine);
            }
        }
    }
}
