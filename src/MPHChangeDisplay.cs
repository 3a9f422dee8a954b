/*
 * Drives a cab digital readout that updates once a second in one of three modes chosen by a button
 * key. Mode 0 shows the change in speedometer speed per minute, mode 1 counts feet travelled, and
 * mode 2 shows a frozen feet count. Start sets up the renderers, textures, key observers and the
 * speedometer found for this car, and starts the display loop only if all of that succeeds. The
 * mode and the frozen count are saved in the car's key-value store and read back at start. While
 * the "EngRun" key is false, every tick blanks the display.
 */
using UnityEngine;
using KeyValue.Runtime;
using System;
using RollingStock;
using Model;
using Serilog;

public class MPHChangeDisplay : MonoBehaviour
{
    private static readonly Serilog.ILogger _logger = Log.ForContext<MPHChangeDisplay>();
    [Tooltip("Control Button Keyvalue")]
    public string controlButton = "digitalsbutton";
    [Tooltip("Unique KeyValues for State Saving")]
    public string digitalsMode = "digitalsMode";
    public string digitalsFeet = "digitalsFeet";

    /// <summary>
    /// In MPH mode digitTens, digitOnes and digitTenths show tens, ones and tenths. In feet mode
    /// the same three show thousands, hundreds and tens, and digitHundreds, visible only then,
    /// shows the ones.
    /// </summary>
    public GameObject digitTens;
    public GameObject digitOnes;
    public GameObject digitTenths;
    public GameObject digitHundreds;
    public GameObject negativeSign;

    /// <summary>
    /// Indexed directly by digit value, so it needs textures for 0 to 9 in that order.
    /// </summary>
    public Texture[] numberTextures;
    public Texture negativeTexture;
    public GameObject decimalPoint;

    private IGauge speedometer;
    private Renderer tensRenderer;
    private Renderer onesRenderer;
    private Renderer tenthsRenderer;
    private Renderer hundredsRenderer;
    private Renderer negativeRenderer;

    /// <summary>
    /// previousSpeed is the speedometer reading from the last mode-0 tick; traveledFeet accumulates
    /// in mode 1, and savedFeet holds the figure frozen for mode 2.
    /// </summary>
    private float previousSpeed = 0f;
    private float traveledFeet = 0f;
    private int currentMode = 0;
    private int savedFeet = 0;
    private bool engineRunning = false;
    private bool isInitialized = false;

    private Material tensMaterial;
    private Material onesMaterial;
    private Material tenthsMaterial;
    private Material hundredsMaterial;
    private Material negativeMaterial;

    private Car attachedCar;
    private KeyValueObject keyValueObject;
    private IDisposable buttonObserver;
    private IDisposable engineRunObserver;

    private string carId;

    private Texture2D blankTexture;

    private void Start()
    {
        // A setup failure is logged and never retried, so the display then stays as it is.
        isInitialized = InitializeComponents();
        if (isInitialized)
        {
            StartCoroutine(UpdateDisplay());
        }
        else
        {
            _logger.Error("MPHChangeDisplay: Failed to initialize MPHChangeDisplay");
        }
    }

    private bool InitializeComponents()
    {
        try
        {
            attachedCar = GetComponentInParent<Car>();
            if (attachedCar == null)
            {
                _logger.Error("MPHChangeDisplay: Not attached to a Car");
                return false;
            }

            carId = attachedCar.id;
            keyValueObject = attachedCar.KeyValueObject;
            if (keyValueObject == null)
            {
                _logger.Error("MPHChangeDisplay: KeyValueObject not found for Car with ID: {CarId}", carId);
                return false;
            }

            // Initialize engineRunning from KeyValueObject
            engineRunning = keyValueObject["EngRun"].BoolValueOrDefault(false);

            // Setup observers
            buttonObserver = keyValueObject.Observe(controlButton, OnButtonPressed, true);
            engineRunObserver = keyValueObject.Observe("EngRun", OnEngineRunChanged, true);

            // The observers above are subscribed before the renderers exist. Any clear they fire
            // during setup sees isInitialized still false and returns, because the flag is set
            // only from this method's result.
            tensRenderer = digitTens?.GetComponent<Renderer>();
            onesRenderer = digitOnes?.GetComponent<Renderer>();
            tenthsRenderer = digitTenths?.GetComponent<Renderer>();
            hundredsRenderer = digitHundreds?.GetComponent<Renderer>();
            negativeRenderer = negativeSign?.GetComponent<Renderer>();

            if (tensRenderer == null || onesRenderer == null || tenthsRenderer == null || hundredsRenderer == null || negativeRenderer == null)
            {
                _logger.Error("MPHChangeDisplay: One or more renderers not found");
                return false;
            }

            // Reading .material gives each renderer its own material copy, so setting mainTexture
            // changes only that digit.
            tensMaterial = tensRenderer.material;
            onesMaterial = onesRenderer.material;
            tenthsMaterial = tenthsRenderer.material;
            hundredsMaterial = hundredsRenderer.material;
            negativeMaterial = negativeRenderer.material;

            // Create blank texture for clearing display
            blankTexture = new Texture2D(1, 1);
            // A 1x1 fully transparent texture: assigning it blanks a digit while its object stays
            // active.
            blankTexture.SetPixel(0, 0, Color.clear);
            blankTexture.Apply();

            speedometer = FindGaugeForCurrentLocomotive("speedometer");
            if (speedometer == null)
            {
                _logger.Error("MPHChangeDisplay: Speedometer gauge not found for Car with ID: {CarId}", carId);
                return false;
            }

            // Initialize from saved state
            currentMode = (int)keyValueObject[digitalsMode];
            savedFeet = (int)keyValueObject[digitalsFeet];
            // Seeding previousSpeed stops the first mode-0 tick from measuring the change against
            // zero.
            previousSpeed = speedometer.Value;

            _logger.Information("MPHChangeDisplay: Initialized for car {CarId}, initial EngRun state: {EngineRunning}",
                carId, engineRunning);

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("MPHChangeDisplay: Error initializing: {ErrorMessage}", ex.Message);
            return false;
        }
    }

    private void OnDestroy()
    {
        if (buttonObserver != null)
        {
            buttonObserver.Dispose();
        }
        if (engineRunObserver != null)
        {
            engineRunObserver.Dispose();
        }
        if (blankTexture != null)
        {
            Destroy(blankTexture);
        }
        // The per-renderer material instances made in InitializeComponents go with the component.
        foreach (var material in new[] { tensMaterial, onesMaterial, tenthsMaterial, hundredsMaterial, negativeMaterial })
        {
            if (material != null) Destroy(material);
        }
    }

    /// <summary>
    /// A null value counts as engine off, and any engine-off value blanks the display at once
    /// instead of waiting for the next tick.
    /// </summary>
    private void OnEngineRunChanged(Value value)
    {
        try
        {
            // Handle null case by defaulting to false
            if (value.IsNull)
            {
                engineRunning = false;
            }
            else
            {
                engineRunning = value.BoolValue;
            }

            if (!engineRunning)
            {
                ClearDisplay();
            }
        }
        catch (Exception ex)
        {
            _logger.Error("MPHChangeDisplay: Error in OnEngineRunChanged: {ErrorMessage}", ex.Message);
        }
    }

    /// <summary>
    /// Does nothing until setup has succeeded. It blanks all five digit materials and hides the
    /// sign, the decimal point and the extra digit; the other digit objects stay active.
    /// </summary>
    private void ClearDisplay()
    {
        try
        {
            if (!isInitialized) return;

            // Clear the textures
            if (tensMaterial != null) tensMaterial.mainTexture = blankTexture;
            if (onesMaterial != null) onesMaterial.mainTexture = blankTexture;
            if (tenthsMaterial != null) tenthsMaterial.mainTexture = blankTexture;
            if (hundredsMaterial != null) hundredsMaterial.mainTexture = blankTexture;
            if (negativeMaterial != null) negativeMaterial.mainTexture = blankTexture;

            // Hide additional elements
            if (negativeSign) negativeSign.SetActive(false);
            if (decimalPoint) decimalPoint.SetActive(false);
            if (hundredsRenderer) hundredsRenderer.gameObject.SetActive(false);
        }
        catch (Exception ex)
        {
            _logger.Error("MPHChangeDisplay: Error clearing display: {ErrorMessage}", ex.Message);
        }
    }

    private void OnButtonPressed(Value value)
    {
        try
        {
            // Only a true value counts, so if the false written back below is reported here, it
            // returns at once.
            if (!value.BoolValue) return;

            // Cycles 0 to 1 to 2 and back to 0. Entering mode 1 restarts the count at zero, and
            // entering mode 2 freezes the truncated count, so 1234.7 feet is saved as 1234.
            currentMode = (currentMode + 1) % 3;

            if (currentMode == 1)
            {
                traveledFeet = 0;
            }
            else if (currentMode == 2)
            {
                savedFeet = (int)traveledFeet;
            }

            // Save state
            keyValueObject[digitalsMode] = currentMode;
            keyValueObject[digitalsFeet] = savedFeet;
            keyValueObject[controlButton] = false;
        }
        catch (Exception ex)
        {
            _logger.Error("MPHChangeDisplay: Error in OnButtonPressed: {ErrorMessage}", ex.Message);
        }
    }

    /// <summary>
    /// Ticks once a second. A speed difference between two ticks is therefore per second, and mph
    /// times the feet-per-second factor is the distance covered in one tick.
    /// </summary>
    private System.Collections.IEnumerator UpdateDisplay()
    {
        while (true)
        {
            yield return new WaitForSeconds(1);

            if (!isInitialized || speedometer == null || keyValueObject == null)
                continue;

            // Explicit engine stop check
            if (!engineRunning)
            {
                ClearDisplay();
                continue;
            }

            switch (currentMode)
            {
                case 0:
                    float currentSpeed = speedometer.Value;
                    float speedChangePerSecond = currentSpeed - previousSpeed;
                    // A rise from 20 to 21 mph in one tick is 1 mph per second, shown as 60.0.
                    float mphChangePerMinute = speedChangePerSecond * 60;
                    UpdateMPHDisplay(mphChangePerMinute);
                    // previousSpeed advances only in mode 0, so after mode 0 is left the stored
                    // reading is not updated.
                    previousSpeed = currentSpeed;
                    break;

                case 1:
                    // 1.46667 converts mph to feet per second (5280 / 3600), so at 30 mph each
                    // tick adds 44 feet.
                    float speedInFeetPerSecond = speedometer.Value * 1.46667f;
                    traveledFeet += speedInFeetPerSecond;
                    UpdateFeetDisplay((int)traveledFeet);
                    break;

                case 2:
                    UpdateFeetDisplay(savedFeet);
                    break;
            }
        }
    }

    private void UpdateMPHDisplay(float mphChangePerMinute)
    {
        try
        {
            if (!engineRunning)
            {
                ClearDisplay();
                return;
            }

            ShowDecimalPoint(true);

            // Magnitudes above 99.9 are capped, so 150 or -150 shows 99.9, with the minus kept for
            // -150.
            bool overLimit = mphChangePerMinute > 99.9f || mphChangePerMinute < -99.9f;
            bool isNegative = mphChangePerMinute < 0;

            float displayValue = Mathf.Abs(mphChangePerMinute);

            // Ensure the display value stays within 99.9
            if (overLimit)
            {
                displayValue = Mathf.Min(99.9f, displayValue);
            }

            // For -12.34 the digits are tens 1, ones 2 and tenths 3, with the minus shown, reading
            // -12.3; the fraction is truncated, not rounded.
            int digit3 = Mathf.FloorToInt(displayValue) / 10;
            int digit2 = Mathf.FloorToInt(displayValue) % 10;
            int digit1 = Mathf.FloorToInt((displayValue - Mathf.Floor(displayValue)) * 10);

            if (tensMaterial != null) tensMaterial.mainTexture = numberTextures[digit3];
            if (onesMaterial != null) onesMaterial.mainTexture = numberTextures[digit2];
            if (tenthsMaterial != null) tenthsMaterial.mainTexture = numberTextures[digit1];

            // The extra digit is hidden in this mode; it is used only for feet.
            if (hundredsRenderer != null) hundredsRenderer.gameObject.SetActive(false);

            // Always update negative sign visibility, even at zero
            if (negativeSign != null)
                negativeSign.SetActive(isNegative);

            // Zero counts as not negative, so a reading of 0.0 hides the sign.
            if (isNegative && negativeMaterial != null)
            {
                negativeMaterial.mainTexture = negativeTexture;
            }
        }
        catch (Exception ex)
        {
            _logger.Error("MPHChangeDisplay: Error updating MPH display: {ErrorMessage}", ex.Message);
        }
    }

    private void UpdateFeetDisplay(int feet)
    {
        try
        {
            if (!engineRunning)
            {
                ClearDisplay();
                return;
            }

            ShowDecimalPoint(false);

            // Only the last four digits show: 1234 reads 1, 2, 3, 4 across the tens, ones, tenths
            // and hundreds objects, and 12345 reads 2345.
            int digit4 = (feet / 1000) % 10;
            int digit3 = (feet / 100) % 10;
            int digit2 = (feet / 10) % 10;
            int digit1 = feet % 10;

            if (tensMaterial != null) tensMaterial.mainTexture = numberTextures[digit4];
            if (onesMaterial != null) onesMaterial.mainTexture = numberTextures[digit3];
            if (tenthsMaterial != null) tenthsMaterial.mainTexture = numberTextures[digit2];
            if (hundredsMaterial != null) hundredsMaterial.mainTexture = numberTextures[digit1];

            if (hundredsRenderer != null) hundredsRenderer.gameObject.SetActive(true);
            if (negativeSign != null)
                negativeSign.SetActive(false);
        }
        catch (Exception ex)
        {
            _logger.Error("MPHChangeDisplay: Error updating feet display: {ErrorMessage}", ex.Message);
        }
    }

    private void ShowDecimalPoint(bool show)
    {
        if (decimalPoint != null)
        {
            // The point appears only while the engine runs, whatever the caller asks.
            decimalPoint.SetActive(show && engineRunning);
        }
    }

    /// <summary>
    /// Scans every cab controls hookup in the scene and returns the speedometer of the first one
    /// whose parent Car has this car's id. Only the name "speedometer" is recognised; any other
    /// name, or no match, gives null.
    /// </summary>
    private IGauge FindGaugeForCurrentLocomotive(string gaugeName)
    {
        var controlsInstances = FindObjectsOfType<LocomotiveCabControlsHookup>();

        foreach (var controls in controlsInstances)
        {
            var controlsCarId = controls.GetComponentInParent<Car>()?.id;
            if (controlsCarId != carId) continue;

            if (gaugeName == "speedometer" && controls.speedometer != null)
            {
                return controls.speedometer;
            }
        }

        return null;
    }
}
