/*
 * Shows locomotive speed in mph on two digit quads and a decimal point while the "EngRun" value in
 * the car's store is true. Start sets up the components before the observer, because the observer
 * needs the store taken from the car. Each frame the locomotive's private _wheelVelocity is read
 * by reflection, made positive and converted from m/s to mph. Speeds below 10 show one decimal
 * place, and higher speeds show two whole digits capped at 99. When the engine stops, every quad
 * is given a transparent 1×1 texture.
 */
using UnityEngine;
using System;
using System.Reflection;
using Object = UnityEngine.Object;
using Model;

namespace GP38Scripts
{
    public class DigitalSpeedometer : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<DigitalSpeedometer>();
        public GameObject digit1;
        public GameObject digit2;
        public GameObject decimalPoint;
        /// <summary>
        /// Indexed by digit value, so entry 0 is the texture for 0. Indices are clamped to the
        /// array's last entry.
        /// </summary>
        public Texture[] numberTextures;
        public Texture decimalTexture;
        
        private Renderer digit1Renderer;
        private Renderer digit2Renderer;
        private Renderer decimalRenderer;
        private string carId;
        private Car attachedCar;
        private BaseLocomotive locomotive;
        private KeyValue.Runtime.KeyValueObject keyValueObject;
        private IDisposable engineRunObserver;
        private bool engineRunning = false;
        private Texture2D blankTexture;
        private Material digit1Material;
        private Material digit2Material;
        private Material decimalMaterial;
        /// <summary>
        /// Looked up once in InitializeComponents and then read every frame.
        /// </summary>
        private FieldInfo wheelVelocityField;

        void Start()
        {
            InitializeComponents();
            SetupKeyValueObserver();
        }

        private void InitializeComponents()
        {
            try
            {
                // Each early return leaves the later fields null. Update then does nothing,
                // because it needs both the locomotive and the field.
                attachedCar = GetComponentInParent<Car>();
                if (attachedCar == null)
                {
                    _logger.Error("DigitalSpeedometer: Is not attached to a Car!");
                    return;
                }
                
                locomotive = attachedCar as BaseLocomotive;
                if (locomotive == null)
                {
                    _logger.Error("DigitalSpeedometer: Is not attached to a BaseLocomotive!");
                    return;
                }

                carId = attachedCar.id;
                keyValueObject = attachedCar.KeyValueObject;

                // A reflection lookup of a private instance field declared on BaseLocomotive
                // itself.
                wheelVelocityField = typeof(BaseLocomotive).GetField("_wheelVelocity", BindingFlags.NonPublic | BindingFlags.Instance);
                if (wheelVelocityField == null)
                {
                    _logger.Error("DigitalSpeedometer: Could not find _wheelVelocity field in BaseLocomotive!");
                    return;
                }

                digit1Renderer = digit1.GetComponent<Renderer>();
                digit2Renderer = digit2.GetComponent<Renderer>();
                decimalRenderer = decimalPoint.GetComponent<Renderer>();

                // Reading .material gives each renderer its own material, so swapping textures
                // does not affect other objects that share it.
                digit1Material = digit1Renderer.material;
                digit2Material = digit2Renderer.material;
                decimalMaterial = decimalRenderer.material;

                // A 1×1 transparent texture; Apply uploads the pixel so ClearDisplay can use it.
                blankTexture = new Texture2D(1, 1);
                blankTexture.SetPixel(0, 0, Color.clear);
                blankTexture.Apply();
            }
            catch (Exception e)
            {
                _logger.Error(e, "DigitalSpeedometer: Error initializing DigitalSpeedometer");
            }
        }

        private void SetupKeyValueObserver()
        {
            if (keyValueObject == null) return;
            
            // The try/catch keeps a bad value from throwing out of the callback; a false value
            // blanks the display at once.
            engineRunObserver = keyValueObject.Observe("EngRun", (KeyValue.Runtime.Value value) => {
                try
                {
                    engineRunning = value.BoolValue;
                    if (!engineRunning)
                    {
                        ClearDisplay();
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "DigitalSpeedometer: Error in EngRun observer");
                }
            }, true);
        }

        void OnDestroy()
        {
            if (engineRunObserver != null)
            {
                engineRunObserver.Dispose();
            }
            
            if (blankTexture != null)
            {
                Object.Destroy(blankTexture);
            }

            // The per-renderer material copies made in InitializeComponents go with the component.
            if (digit1Material != null) Object.Destroy(digit1Material);
            if (digit2Material != null) Object.Destroy(digit2Material);
            if (decimalMaterial != null) Object.Destroy(decimalMaterial);
        }

        void Update()
        {
            try
            {
                // While the engine is off, the display keeps the blank set by the observer.
                if (locomotive == null || wheelVelocityField == null || !engineRunning) return;

                float rawWheelVelocity = GetWheelVelocity();
                // 2.23694 converts m/s to mph, and Abs makes reverse motion read positive; for
                // example, 4.47 m/s is about 10.0 mph.
                float speedMPH = Mathf.Abs(rawWheelVelocity * 2.23694f);
                
                UpdateSpeedometerDisplay(speedMPH);
            }
            catch (Exception e)
            {
                _logger.Error(e, "DigitalSpeedometer: Error in DigitalSpeedometer Update");
            }
        }

        private float GetWheelVelocity()
        {
            try
            {
                // Unboxing needs the field to hold a float; any other type throws, is logged, and
                // reads as 0.
                return (float)wheelVelocityField.GetValue(locomotive);
            }
            catch (Exception e)
            {
                _logger.Error(e, "DigitalSpeedometer: Error accessing wheel velocity");
                return 0;
            }
        }

        private void UpdateSpeedometerDisplay(float speed)
        {
            try
            {
                if (!engineRunning)
                {
                    ClearDisplay();
                    return;
                }

                // Below 10 the display reads whole.tenth; for example, 7.86 gives whole part 7 and
                // floor(0.86 × 10) = 8, so it shows "7.8".
                if (speed < 10)
                {
                    int wholePart = Mathf.FloorToInt(speed);
                    int decimalPart = Mathf.FloorToInt((speed - wholePart) * 10);

                    wholePart = Mathf.Clamp(wholePart, 0, numberTextures.Length - 1);
                    decimalPart = Mathf.Clamp(decimalPart, 0, numberTextures.Length - 1);

                    digit1Material.mainTexture = numberTextures[wholePart];
                    digit2Material.mainTexture = numberTextures[decimalPart];
                    decimalMaterial.mainTexture = decimalTexture;
                    decimalPoint.SetActive(true);
                }
                else
                {
                    // From 10 up it shows whole mph with no decimal point; for example, 57.9 gives
                    // 5 and 7, and 120 is capped at 99.
                    int speedInt = Mathf.Clamp(Mathf.FloorToInt(speed), 10, 99);
                    int digit1Val = speedInt / 10;
                    int digit2Val = speedInt % 10;

                    digit1Val = Mathf.Clamp(digit1Val, 0, numberTextures.Length - 1);
                    digit2Val = Mathf.Clamp(digit2Val, 0, numberTextures.Length - 1);

                    digit1Material.mainTexture = numberTextures[digit1Val];
                    digit2Material.mainTexture = numberTextures[digit2Val];
                    decimalPoint.SetActive(false);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "DigitalSpeedometer: Error updating speedometer display");
            }
        }

        /// <summary>
        /// Each part is checked separately, so clearing works even when InitializeComponents
        /// returned before creating the materials.
        /// </summary>
        private void ClearDisplay()
        {
            try
            {
                if (digit1Material != null) digit1Material.mainTexture = blankTexture;
                if (digit2Material != null) digit2Material.mainTexture = blankTexture;
                if (decimalMaterial != null) decimalMaterial.mainTexture = blankTexture;
                if (decimalPoint != null) decimalPoint.SetActive(false);
            }
            catch (Exception e)
            {
                _logger.Error(e, "DigitalSpeedometer: Error clearing speedometer display");
            }
        }
    }
}
