/*
 * Drives a three-digit brake-pressure readout and a dot-matrix message display on a car, and
 * manages a link to a rear car in the same set. Start takes the car and its key-value object,
 * registers observers on the "connect", emergency and "DispTest" keys, restores a saved link, and
 * begins loading a prefab that is spawned on the rear car's free coupler. The link is saved as
 * "HOTCON" plus the rear car's display name in "hotrearcar". The spawned device is removed while
 * the rear car is hidden and respawned when it shows again. Each frame Update redraws the digits,
 * sets a movement flag and holds the rear brake line at zero while either emergency key is true.
 */
using UnityEngine;
using KeyValue.Runtime;
using System.Linq;
using Game;
using RollingStock;
using Serilog;
using System;
using System.Collections;
using System.Threading;
using AssetPack.Runtime;
using Helpers;
using Effects;

namespace GP38Scripts.DotMatrix
{
    public class HOTDLogic : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<HOTDLogic>();

        /// <summary>
        /// The digit objects are filled as tens, units and tenths of the pressure value, in that
        /// order; decimalPoint sits between the second and third.
        /// </summary>
        public GameObject digit1;
        public GameObject digit2;
        public GameObject digit3;
        public GameObject decimalPoint;

        /// <summary>
        /// Indexed by digit value 0 to 9, so it needs ten entries; a digit past the array's end
        /// leaves all digits unchanged for that frame.
        /// </summary>
        public Texture[] numberTextures;
        public Texture decimalTexture;

        private Renderer digit1Renderer;
        private Renderer digit2Renderer;
        private Renderer digit3Renderer;
        private Renderer decimalRenderer;

        private string carId;
        private Model.Car attachedCar;
        private Model.Car rearCar;
        private bool isConnectedToRear = false;
        /// <summary>
        /// -1 means test mode is off; 0 to 13 is the position in testNames of the readout now
        /// shown.
        /// </summary>
        private int currentTestIndex = -1;
        private DotMatrixDisplay display;
        private KeyValueObject keyValueObject;
        private IDisposable connectObserver;
        private IDisposable emergencyToggleObserver;
        private IDisposable emergencyOverrideObserver;
        private Texture2D blankTexture;
        private IDisposable _scheduleHandle;
        private IDisposable dispTestObserver;
        private Coroutine activeTestCoroutine;

        // Prefab Settings
        [Header("Prefab Settings")]
        public string prefabId = "eotdevice";
        /// <summary>
        /// Stays null until the asynchronous load finishes, and both attach coroutines poll its
        /// Asset until then.
        /// </summary>
        private LoadedAssetReference<GameObject> prefabReference;
        private CancellationTokenSource loadCancellation;
        private GameObject spawnedDevice;

        /// <summary>
        /// The order must match the case numbers in GetTestData, and the array length sets where
        /// the test cycle wraps and ends.
        /// </summary>
        private string[] testNames = new string[]
        {
            "Current Time",
            "Locomotive ID",
            "Locomotive Grade",
            "Locomotive Mileage",
            "Locomotive Condition",
            "Track Curvature",
            "Tractive Effort",
            "Locomotive Speed",
            "Rear Car Data. Rear Car Type",
            "Rear Car ID",
            "Rear Car Condition",
            "Rear Car Length",
            "Rear Car Speed",
            "Rear Car Grade"
        };

        /// <summary>
        /// Holds the last "DispTest" value so that only a false-to-true change starts a test step.
        /// </summary>
        private bool previousDispTestValue = false;

        /// <summary>
        /// InitializeComponents must run first, because it sets keyValueObject and display, which
        /// the observer setups and the restore depend on. RestoreConnectionState runs before
        /// LoadDevicePrefab, so a restored link normally waits in WaitForPrefabAndAttachDevice for
        /// the asset.
        /// </summary>
        void Start()
        {
            InitializeComponents();
            SetupKeyValueObserver();
            SetupEmergencyToggleObserver();
            RestoreConnectionState();
            HvmSet();
            LoadDevicePrefab(); 
            SetupDisplayTestObserver();
        }

        /// <summary>
        /// Declared async void, so errors cannot reach the caller; the catch block logs them
        /// instead. Any earlier cancellation source is cancelled and disposed before a new one is
        /// made.
        /// </summary>
        private async void LoadDevicePrefab()
        {
            try
            {
                if (loadCancellation != null)
                {
                    loadCancellation.Cancel();
                    loadCancellation.Dispose();
                }
                
                loadCancellation = new CancellationTokenSource();
                prefabReference = await SceneryAssetManager.Shared.LoadScenery(prefabId);
                _logger.Information("HOTDLogic: Successfully loaded EOT device prefab");
            }
            catch (Exception e)
            {
                _logger.Error(e, "HOTDLogic: Failed to load EOT device prefab");
            }
        }

        /// <summary>
        /// Each failed check returns early and leaves the later fields null. With no car,
        /// keyValueObject stays null and every observer setup skips itself.
        /// </summary>
        void InitializeComponents()
        {
            attachedCar = GetComponentInParent<Model.Car>();
            if (attachedCar == null)
            {
                _logger.Error("HOTDLogic: DigitalBrakePipeDisplay is not attached to a Car!");
                return;
            }

            display = GetComponentInChildren<DotMatrixDisplay>();
            if (display == null)
            {
                _logger.Error("HOTDLogic: Cannot find DotMatrixDisplay component for DigitalBrakePipeDisplay");
                return;
            }

            carId = attachedCar.id;
            keyValueObject = attachedCar.KeyValueObject;

            if (!ValidateRenderers())
            {
                _logger.Error("HOTDLogic: Missing required digit renderers!");
                return;
            }

            // A 1x1 transparent texture that ClearDisplay places on all four renderers to blank
            // the readout.
            blankTexture = new Texture2D(1, 1);
            blankTexture.SetPixel(0, 0, Color.clear);
            blankTexture.Apply();
        }

        /// <summary>
        /// Also caches the four renderers. Update calls it every frame and skips all of that
        /// frame's work when it returns false.
        /// </summary>
        bool ValidateRenderers()
        {
            if (digit1 == null || digit2 == null || digit3 == null || decimalPoint == null)
                return false;

            digit1Renderer = digit1.GetComponent<Renderer>();
            digit2Renderer = digit2.GetComponent<Renderer>();
            digit3Renderer = digit3.GetComponent<Renderer>();
            decimalRenderer = decimalPoint.GetComponent<Renderer>();

            return digit1Renderer != null && digit2Renderer != null && 
                   digit3Renderer != null && decimalRenderer != null;
        }

        void SetupKeyValueObserver()
        {
            if (keyValueObject == null) return;

            // Only a true value acts, and each one flips the link state, so a write of true both
            // connects and disconnects. A false write does nothing.
            connectObserver = keyValueObject.Observe("connect", value =>
            {
                if (value.BoolValue)
                {
                    ToggleConnection();
                }
            }, true);
        }

        /// <summary>
        /// Rebuilds a saved link only when a rear car name is stored and "HOTCON" is true. The car
        /// is found by its display name among the cars of this car's set.
        /// </summary>
        void RestoreConnectionState()
        {
            if (keyValueObject == null) return;

            var savedRearCar = keyValueObject["hotrearcar"];
            var wasConnected = keyValueObject["HOTCON"];
            
            if (!savedRearCar.IsNull && wasConnected.BoolValue)
            {
                // A missing set or car list gives an empty list, so no car matches and the saved
                // link is cleared through DisconnectDevice.
                var cars = attachedCar.set?.Cars?.ToList() ?? new System.Collections.Generic.List<Model.Car>();
                rearCar = cars.FirstOrDefault(c => c.DisplayName == savedRearCar.StringValue);
                
                if (rearCar != null)
                {
                    isConnectedToRear = true;
                    
                    // Subscribed even when the car is hidden, so the device is spawned once the
                    // car becomes visible.
                    rearCar.OnVisibleDidChange += HandleVisibilityChange;
                    
                    if (rearCar.IsVisible)
                    {
                        StartCoroutine(WaitForPrefabAndAttachDevice());
                    }
                    else
                    {
                        _logger.Verbose("HOTDLogic: Restored rear car {RearCarDisplayName} is not visible, waiting for visibility change", rearCar.DisplayName);
                    }
                }
                else
                {
                    DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Polls every 0.1 s until the prefab asset exists, then attaches. Afterwards it reapplies
        /// the emergency state if either emergency key has ever been written.
        /// </summary>
        private IEnumerator WaitForPrefabAndAttachDevice()
        {
            while (prefabReference?.Asset == null)
            {
                yield return new WaitForSeconds(0.1f);
            }
    
            AttachDeviceToRearCoupler();
            
            var emergencyToggleValue = keyValueObject["hotdemergsw"];
            if (!emergencyToggleValue.IsNull || !keyValueObject["hotdemergOR"].IsNull)
            {
                HandleEmergencyToggle(GetEmergencyState());
            }
        }

        /// <summary>
        /// When unlinked, this searches for the rear car, saves the link, subscribes to its
        /// visibility and shows either EMERG or armed. When linked, it unsubscribes before
        /// DisconnectDevice clears rearCar, because the handler could not be removed afterwards.
        /// </summary>
        private void ToggleConnection()
        {
            if (!isConnectedToRear)
            {
                rearCar = FindRearCar();
                if (rearCar != null && rearCar != attachedCar)
                {
                    isConnectedToRear = true;
                    display.EnqueueMessage("Rear car " + rearCar.DisplayName, false, false, 1f, true, true, 10f, 1, true, 0.25f);
                    keyValueObject.SetBool("HOTCON", true);
                    // Stored by display name, and RestoreConnectionState looks the car up by that
                    // name, so two cars in a set with the same display name would resolve to the
                    // first.
                    keyValueObject["hotrearcar"] = Value.String(rearCar.DisplayName);
                    
                    rearCar.OnVisibleDidChange += HandleVisibilityChange;
                    
                    bool isEmergencyActive = GetEmergencyState();
                    if (isEmergencyActive)
                    {
                        HandleEmergencyToggle(true);
                    }
                    else
                    {
                        ShowArmedMessage();
                    }
                    
                    if (rearCar.IsVisible)
                    {
                        StartCoroutine(WaitForCouplerAndAttachDevice());
                    }
                    else
                    {
                        _logger.Verbose("HOTDLogic: Rear car {RearCarDisplayName} is not visible, waiting for visibility change to attach EOT device", rearCar.DisplayName);
                    }
                }
            }
            else
            {
                if (rearCar != null)
                {
                    rearCar.OnVisibleDidChange -= HandleVisibilityChange;
                }
                DisconnectDevice();
            }
        }

        /// <summary>
        /// Removes the spawned device, clears both saved keys and shows "NO COMMS". Unsubscribing
        /// from visibility is left to the caller.
        /// </summary>
        private void DisconnectDevice()
        {
            DestroyDevice();
            
            keyValueObject["hotrearcar"] = Value.Null();
            rearCar = null;
            isConnectedToRear = false;
            display.EnqueueMessage("NO COMMS", false, true, 2.0f, false, true, 2f, 1, true, 2f);
            keyValueObject.SetBool("HOTCON", false);
            
        }

        private void ShowArmedMessage()
        {
            display.EnqueueMessage("armed", false, false, 1f, false, false, -1f, 1, false, 1f);
        }

        /// <summary>
        /// The first loop runs at most once: with no rear car, or a hidden one, the coroutine ends
        /// at once and HandleVisibilityChange starts it again later.
        /// </summary>
        private IEnumerator WaitForCouplerAndAttachDevice()
        {
            while (rearCar == null || !rearCar.IsVisible)
            {
                yield break; 
            }
            
            while (prefabReference?.Asset == null)
            {
                yield return new WaitForSeconds(0.1f);
            }
            // A disconnect while waiting clears rearCar; nothing is attached then.
            if (rearCar == null) yield break;
            
            // End A is used when it is free, otherwise end B. For example, if end A is coupled to
            // the train and B is open, endAUncoupled is false and B's coupler is chosen.
            bool endAUncoupled = !rearCar.EndGearA.IsCoupled;
            var coupler = endAUncoupled ? rearCar.EndGearA.Coupler : rearCar.EndGearB.Coupler;
            
            // Waits up to 5 s of frame time for the coupler object to appear. It gives up early if
            // the rear car is cleared or hidden.
            float timeout = 5.0f;
            float elapsed = 0f;
            while (coupler == null && elapsed < timeout && rearCar != null && rearCar.IsVisible)
            {
                elapsed += Time.deltaTime;
                coupler = endAUncoupled ? rearCar.EndGearA.Coupler : rearCar.EndGearB.Coupler;
                yield return null;
            }
            
            if (coupler != null && rearCar != null && rearCar.IsVisible)
            {
                AttachDeviceToRearCoupler();
                _logger.Verbose("HOTDLogic: EOT device respawned on {RearCarDisplayName}", rearCar.DisplayName);
            }
        }

        /// <summary>
        /// Hiding the rear car destroys only the device; the link, the saved keys and the
        /// subscription stay, so the device is spawned again when the car becomes visible.
        /// </summary>
        private void HandleVisibilityChange(bool isVisible)
        {
            if (!isConnectedToRear || rearCar == null) return;
            if (isVisible && rearCar.IsVisible)
            {
                if (spawnedDevice == null)
                {
                    StartCoroutine(WaitForCouplerAndAttachDevice());
                }
            }
            else
            {
                if (spawnedDevice != null)
                {
                    UnityEngine.Object.Destroy(spawnedDevice);
                    spawnedDevice = null;
                    _logger.Verbose("HOTDLogic: EOT device temporarily removed due to culling on {RearCarDisplayName}", rearCar.DisplayName);
                }
            }
        }

        /// <summary>
        /// Uses the same end choice as WaitForCouplerAndAttachDevice. Before spawning, it checks
        /// for an existing device on that coupler, which keeps two overlapping attach calls from
        /// creating two devices.
        /// </summary>
        private void AttachDeviceToRearCoupler()
        {
            if (prefabReference?.Asset == null || rearCar == null) return;
            
            bool endAUncoupled = !rearCar.EndGearA.IsCoupled;
            bool endBUncoupled = !rearCar.EndGearB.IsCoupled;
            
            var coupler = endAUncoupled ? rearCar.EndGearA.Coupler : rearCar.EndGearB.Coupler;
            
            if (coupler == null)
            {
                _logger.Error("HOTDLogic: Could not find appropriate coupler for EOT device");
                return;
            }
            
            var existingDevice = FindExistingEOTDevice(coupler.transform);
            if (existingDevice != null)
            {
                _logger.Information("HOTDLogic: EOT device already exists on rear coupler - skipping spawn");
                return;
            }
    
            spawnedDevice = UnityEngine.Object.Instantiate(prefabReference.Asset,
                coupler.transform.position,
                coupler.transform.rotation);
            
            // Passing true keeps the world pose taken from the coupler, and from then on the
            // device moves with the coupler.
            spawnedDevice.transform.SetParent(coupler.transform, true);
            _logger.Information("HOTDLogic: Attached EOT device to {CouplerEnd} end coupler of {RearCarDisplayName}", 
                endAUncoupled ? "A" : "B", rearCar.DisplayName);
        }

        /// <summary>
        /// Only direct children of the coupler are checked. A child counts if its name contains
        /// "eotdevice" in any letter case or if it has the EOTDevice tag.
        /// </summary>
        private GameObject FindExistingEOTDevice(Transform coupler)
        {
            foreach (Transform child in coupler)
            {
                if (child.name.Contains("eotdevice", StringComparison.OrdinalIgnoreCase) || 
                    child.CompareTag("EOTDevice"))
                {
                    return child.gameObject;
                }
            }
            return null;
        }

        private void DestroyDevice()
        {
            if (spawnedDevice != null)
            {
                UnityEngine.Object.Destroy(spawnedDevice);
                spawnedDevice = null;
                _logger.Information("HOTDLogic: Destroyed EOT device");
            }
        }

        /// <summary>
        /// A candidate is any other car in the set with exactly one coupled end. With the
        /// locomotive at one end of a coupled line, the middle cars have both ends coupled, so only
        /// the far end car qualifies. With the locomotive in the middle, both end cars qualify and
        /// the search fails.
        /// </summary>
        Model.Car FindRearCar()
        {
            var cars = attachedCar.set?.Cars?.Where(c => c != attachedCar).ToList();
            if (cars == null || !cars.Any()) return null;
            
            var carsConnectedToRear = new System.Collections.Generic.List<Model.Car>();
            
            foreach (var car in cars)
            {
                bool aUncoupled = !car.EndGearA.IsCoupled;
                bool bUncoupled = !car.EndGearB.IsCoupled;
                
                // This is an exclusive or: it excludes cars with both ends coupled, and lone cars
                // with both ends free.
                if ((aUncoupled && !bUncoupled) || (!aUncoupled && bUncoupled))
                {
                    carsConnectedToRear.Add(car);
                }
            }
            
            // Zero candidates and two or more are handled alike: a warning is logged, an error
            // scrolls on the display, and null is returned.
            if (carsConnectedToRear.Count == 1)
            {
                _logger.Information("HOTDLogic: Found rear car: {RearCarDisplayName}", carsConnectedToRear[0].DisplayName);
                return carsConnectedToRear[0];
            }
            else
            {
                _logger.Warning("HOTDLogic: Found {RearCarCount} potential rear cars", carsConnectedToRear.Count);
                display.EnqueueMessage("#ERROR# Cannot determine rear car - uncouple one end of the locomotive and attempt connection again", true, false, 1f, true, true, -1f, 3, false, 1f);
            }
            
            return null;
        }

        /// <summary>
        /// Disposes every observer, unsubscribes from the rear car, stops a running test readout,
        /// and destroys the blank texture and any spawned device. It then cancels the prefab load
        /// and releases the prefab reference and the clock schedule.
        /// </summary>
        void OnDestroy()
        {
            connectObserver?.Dispose();
            emergencyToggleObserver?.Dispose();
            emergencyOverrideObserver?.Dispose();
            dispTestObserver?.Dispose();
            
            if (rearCar != null)
            {
                rearCar.OnVisibleDidChange -= HandleVisibilityChange;
            }
            
            if (activeTestCoroutine != null)
            {
                StopCoroutine(activeTestCoroutine);
                activeTestCoroutine = null;
            }
            
            if (blankTexture != null)
            {
                UnityEngine.Object.Destroy(blankTexture);
            }
            
            DestroyDevice();
            loadCancellation?.Cancel();
            loadCancellation?.Dispose();
            prefabReference?.Dispose();
            _scheduleHandle?.Dispose();
            _scheduleHandle = null;
        }

        /// <summary>
        /// The pressure is read and drawn before UpdateEmergencyBraking zeroes the rear brake line
        /// for this frame.
        /// </summary>
        void Update()
        {
            if (!ValidateRenderers()) return;

            float pressure = GetCurrentPressure();
            UpdatePressureDisplay(pressure);
            DetectMovement();
            UpdateEmergencyBraking();
        }
        /// <summary>
        /// Shows the rear car's brake line while linked and that car still belongs to a set,
        /// otherwise the car's own brake line, and 0 when there is no car.
        /// </summary>
        float GetCurrentPressure()
        {
            if (isConnectedToRear && rearCar != null && rearCar.set != null)
            {
                return rearCar.air.BrakeLine.Pressure;
            }
            else if (attachedCar != null)
            {
                return attachedCar.air.BrakeLine.Pressure;
            }
            return 0f;
        }
        /// <summary>
        /// Uses two thresholds: the flag turns true above 0.1 mph and false below 0.05 mph. A speed
        /// of 0.07 mph leaves "EOTMOV" unchanged, which keeps the flag from flickering near a stop.
        /// </summary>
        void DetectMovement()
        {
            if (rearCar == null || !isConnectedToRear) return;

            float currentVelocityMph = rearCar.VelocityMphAbs;
            
            if (currentVelocityMph > 0.1f) 
            {
                keyValueObject["EOTMOV"] = Value.Bool(true);
            }
            else if (currentVelocityMph < 0.05f)
            {
                keyValueObject["EOTMOV"] = Value.Bool(false);
            }
        }
        /// <summary>
        /// Both emergency keys share one handler, which reads the combined state from both keys.
        /// Changes while unlinked are ignored until a connect or restore applies them.
        /// </summary>
        void SetupEmergencyToggleObserver()
        {
            if (keyValueObject == null) return;

            emergencyToggleObserver = keyValueObject.Observe("hotdemergsw", value =>
            {
                if (rearCar != null && isConnectedToRear)
                {
                    bool isToggleActive = GetEmergencyState();
                    HandleEmergencyToggle(isToggleActive);
                }
            }, true);

            emergencyOverrideObserver = keyValueObject.Observe("hotdemergOR", value =>
            {
                if (rearCar != null && isConnectedToRear)
                {
                    bool isToggleActive = GetEmergencyState();
                    HandleEmergencyToggle(isToggleActive);
                }
            }, true);
        }
        /// <summary>
        /// A key that was never written counts as false. Either key being true makes the state
        /// active.
        /// </summary>
        bool GetEmergencyState()
        {
            var toggleValue = keyValueObject["hotdemergsw"];
            bool isToggleActive = !toggleValue.IsNull && toggleValue.BoolValue;
            
            var overrideValue = keyValueObject["hotdemergOR"];
            bool isOverrideActive = !overrideValue.IsNull && overrideValue.BoolValue;
            
            return isToggleActive || isOverrideActive;
        }
        /// <summary>
        /// Turning the state on zeroes the rear brake line once and shows EMERG. Turning it off
        /// only shows armed and sets no pressure.
        /// </summary>
        void HandleEmergencyToggle(bool isActive)
        {
            if (rearCar == null) return;

            if (isActive)
            {
                rearCar.air.BrakeLine.Pressure = 0f;
                display.EnqueueMessage("EMERG", false, true, 2.0f, true, false, 5f, 1, false, 1f);
            }
            else
            {
                ShowArmedMessage();
            }
        }
        /// <summary>
        /// Runs every frame, so the rear brake line is held at zero for as long as either emergency
        /// key stays true.
        /// </summary>
        void UpdateEmergencyBraking()
        {
            if (rearCar == null) return;

            bool isEmergencyActive = GetEmergencyState();
            if (isEmergencyActive)
            {
                rearCar.air.BrakeLine.Pressure = 0f;
            }
        }
        /// <summary>
        /// The digits are blanked only when a rear car is held without a link. In every other case
        /// the pressure is drawn.
        /// </summary>
        void UpdatePressureDisplay(float pressure)
        {
            if (!isConnectedToRear && rearCar != null)
            {
                ClearDisplay();
                return;
            }

            // Clamping keeps tens in 0 to 9. For example, 72.46 gives tens 7, units 2 and tenths
            // 4, drawn as 72.4. A value of 120 is drawn as 99.9.
            pressure = Mathf.Clamp(pressure, 0f, 99.9f);
            
            int tens = Mathf.FloorToInt(pressure / 10f);
            int units = Mathf.FloorToInt(pressure % 10f);
            int tenths = Mathf.FloorToInt(pressure * 10f % 10f);
            
            if (numberTextures != null && tens >= 0 && tens < numberTextures.Length &&
                units >= 0 && units < numberTextures.Length &&
                tenths >= 0 && tenths < numberTextures.Length)
            {
                digit1Renderer.material.mainTexture = numberTextures[tens];
                digit2Renderer.material.mainTexture = numberTextures[units];
                digit3Renderer.material.mainTexture = numberTextures[tenths];
                decimalRenderer.material.mainTexture = decimalTexture;
                decimalPoint.SetActive(true);
            }
        }

        /// <summary>
        /// Hands HvmOn to ClockDriver.Schedule with the arguments 18 and 6. The returned handle is
        /// disposed in OnDestroy.
        /// </summary>
        void HvmSet()
        {
            _scheduleHandle = ClockDriver.Instance.Schedule(18f, 6f, HvmOn);
        }

        /// <summary>
        /// Writes the boolean passed by the clock callback to the "HVM" key.
        /// </summary>
        void HvmOn(bool on)
        {
            keyValueObject.SetBool("HVM", on);
        }

        void ClearDisplay()
        {
            // Does nothing when no number textures are assigned, and leaves the current digits in
            // place.
            if (numberTextures == null || numberTextures.Length == 0) return;
            digit1Renderer.material.mainTexture = blankTexture;
            digit2Renderer.material.mainTexture = blankTexture;
            digit3Renderer.material.mainTexture = blankTexture;
            decimalRenderer.material.mainTexture = blankTexture;
            decimalPoint.SetActive(false);
        }

        void SetupDisplayTestObserver()
        {
            if (keyValueObject == null) return;

            // Stays active for the whole life of the component. Holding "DispTest" true does not
            // repeat steps; it must go back to false before the next press counts.
            dispTestObserver = keyValueObject.Observe("DispTest", value =>
            {
                bool currentValue = value.BoolValue;
                
                if (currentValue && !previousDispTestValue)
                {
                    TestDisplay();
                }
                
                previousDispTestValue = currentValue;
            }, true);
        }

        /// <summary>
        /// The first press shows "DIS TEST" and starts readout 0. Each later press stops the
        /// running readout and moves to the next one. There are 14 titles, so the 15th press wraps
        /// the index to 0 and leaves test mode instead of starting a readout.
        /// </summary>
        public void TestDisplay()
        {
            if (currentTestIndex >= 0)
            {
                if (activeTestCoroutine != null)
                {
                    StopCoroutine(activeTestCoroutine);
                    activeTestCoroutine = null;
                }
                
                currentTestIndex = (currentTestIndex + 1) % testNames.Length;
                
                if (currentTestIndex == 0)
                {
                    ExitTestMode();
                    return;
                }
            }
            else
            {
                display.EnqueueMessage("DIS TEST", false, false, 1f, true, true, 2f, 1, false, 1f);
                currentTestIndex = 0;
            }
            
            activeTestCoroutine = StartCoroutine(ShowTestData(currentTestIndex));
        }

        /// <summary>
        /// Sets the index back to -1, so the next press starts a new test.
        /// </summary>
        private void ExitTestMode()
        {
            display.EnqueueMessage("TEST COMPLETE", false, false, 1f, false, true, 2f, 1, false, 1f);
            currentTestIndex = -1;
            StartCoroutine(RestorePreviousDisplayState());
        }

        /// <summary>
        /// Waits 2.5 s, which lets "TEST COMPLETE" show first. It then restores the display in
        /// priority order: EMERG, then armed when linked, otherwise READY.
        /// </summary>
        private IEnumerator RestorePreviousDisplayState()
        {
            yield return new WaitForSeconds(2.5f);
            bool isEmergencyActive = GetEmergencyState();
            if (isEmergencyActive)
            {
                display.EnqueueMessage("EMERG", false, true, 2.0f, true, false, -1f, 1, false, 1f);
            }
            else if (isConnectedToRear && rearCar != null)
            {
                ShowArmedMessage();
            }
            else
            {
                display.EnqueueMessage("READY", false, false, 1f, false, false, 2f, 1, false, 1f);
            }
        }

        private IEnumerator ShowTestData(int testIndex)
        {
            // The first readout lets "DIS TEST" finish its 2 s before the title clears it.
            if (testIndex == 0) yield return new WaitForSeconds(2f);
            display.EnqueueMessage(testNames[testIndex] + ":", true, false, 1f, false, true, -1f, 1, false, 1f);
            // The title's scroll time, taken as 6 units per character plus the display width, over
            // the scroll speed. For example, "Rear Car ID" has 11 characters, so with a width of
            // 64 and a speed of 20 the wait is (66 + 64) / 20 = 6.5 s, plus 0.5 s.
            float scrollTime = (testNames[testIndex].Length * 6f + display.width) / display.scrollSpeed;
            yield return new WaitForSeconds(scrollTime + 0.5f);

            // Refreshes the value every 0.5 s and never ends by itself. TestDisplay or OnDestroy
            // stops it through activeTestCoroutine.
            while (true)
            {
                string data = GetTestData(testIndex);
                display.EnqueueMessage(data, false, false, 1f, false, true, 0.5f, 1, false, 1f);
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Readouts 0 to 7 come from this car. Readouts 8 to 13 need a linked rear car and show
        /// "N/A" without one.
        /// </summary>
        private string GetTestData(int testIndex)
        {
            if (attachedCar == null) return "NO DATA";

            switch (testIndex)
            {
                case 0: // Current Time
                    return Game.TimeWeather.Now.TimeString();
                
                case 1: // Locomotive ID - Loco Road Numbers
                    return attachedCar.DisplayName;
                    
                case 2: // Loco Grade Info
                    return GetGradeDirectionForCar(attachedCar) + GetGradeStringForCar(attachedCar);
                    
                case 3: // Loco Mileage Info
                    return $"{attachedCar.OdometerActual:F2}";
                    
                case 4: // Loco Physical Condition
                    // P0 multiplies by 100 and rounds to a whole number, so 0.853 reads as 85
                    // percent.
                    return $"{attachedCar.Condition:P0}";
                    
                case 5: // Degree of Track Curvature
                    return $"{attachedCar.CurrentTrackCurvature:F2}";
                    
                case 6: // Tractive Effort
                    return $"{attachedCar.TractiveEffort:F0}";
                    
                case 7: // Loco Speed Info
                    return $"{attachedCar.VelocityMphAbs:0.00} MPH";
                    
                default:
                    if (rearCar == null) return "N/A";
                    
                    switch (testIndex)
                    {
                        case 8: // Rear Car Data. Rear Car Type
                            return rearCar.SortName;
                            
                        case 9: // Rear Car ID - Physical Rear Car Road Number
                            return rearCar.DisplayName;
                            
                        case 10: // Rear Car Condition
                            return $"{rearCar.Condition:P0}";
                            
                        case 11: // Rear Car Length - Foot Measurement
                            // Multiplies by 3.28084 to turn meters into feet. For example, a
                            // length of 12.5 gives 41.0FT.
                            return $"{(rearCar != null ? rearCar.carLength : attachedCar.carLength) * 3.28084f:F1}FT";
                            
                        case 12: // Rear Car Speed
                            return $"{rearCar.VelocityMphAbs:0.00} MPH";

                        case 13: // Rear Car Grade
                            return GetGradeDirectionForCar(rearCar) + GetGradeStringForCar(rearCar);
                            
                        default:
                            return "ERROR";
                    }
            }
        }

        /// <summary>
        /// The grade is taken at the car's A-end wheel bounds; a null car gives 0.
        /// </summary>
        public static float GetGradeForCar(Model.Car car)
        {
            if (car == null) return 0;
            return Track.Graph.Shared.GradeAtLocation(car.WheelBoundsA);
        }

        /// <summary>
        /// Shows only the magnitude to two decimals, because GetGradeDirectionForCar supplies the
        /// sign. A grade of -1.234 becomes "1.23%".
        /// </summary>
        public static string GetGradeStringForCar(Model.Car car)
        {
            float grade = GetGradeForCar(car);
            return $"{Mathf.Abs(grade):F2}%";
        }

        public static string GetGradeDirectionForCar(Model.Car car)
        {
            if (car == null) return "";
            
            float grade = Track.Graph.Shared.GradeAtLocation(car.WheelBoundsA);
            // Grades below 0.1 in magnitude get no sign, although GetGradeStringForCar still shows
            // them, for example "0.05%".
            if (Mathf.Abs(grade) < 0.1f) return "";
            
            // Returns "-" when the grade and the product of velocity and orientation have matching
            // signs, and "+" otherwise. For example, a grade of 1.5 with a positive product gives
            // "-". A stopped car has a product of 0, so a grade of 2.0 gives "+" and a grade of
            // -2.0 gives "-".
            bool isMovingTowardB = car.velocity * car.Orientation > 0;
            return ((grade > 0 && isMovingTowardB) || (grade < 0 && !isMovingTowardB)) ? "-" : "+";
        }
    }
}
