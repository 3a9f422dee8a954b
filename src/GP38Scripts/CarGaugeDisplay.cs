/*
 * Drives a three-digit numeric display on a car, showing one chosen reading to one decimal place.
 * Start finds the parent car and, when that car is a locomotive, its locomotive air system; it
 * also caches a renderer for each digit and for the decimal point. Each frame, Update picks the
 * value named by displayType and swaps each digit's texture to match.
 */
using UnityEngine;
using Model;
using Model.Physics;

namespace GP38Scripts
{
    public class CarGaugeDisplay : MonoBehaviour
    {
        public GameObject digit1;
        public GameObject digit2;
        public GameObject digit3;
        public GameObject decimalPoint;

        public Texture[] numberTextures;
        public Texture decimalTexture;

        public DisplayType displayType;

        private Renderer digit1Renderer;
        private Renderer digit2Renderer;
        private Renderer digit3Renderer;
        private Renderer decimalRenderer;

        private Car attachedCar;
        private BaseLocomotive attachedLocomotive;
        private LocomotiveAirSystem locoAir;

        void Start()
        {
            InitializeComponents();
        }

        void InitializeComponents()
        {
            attachedCar = GetComponentInParent<Model.Car>();
            if (attachedCar == null)
            {
                Debug.LogError("CarGaugeDisplay is not attached to a Car!");
                return;
            }


            // The cast gives null for cars that are not locomotives, which leaves locoAir null, so
            // the two reservoir readings show 0 on such cars.
            attachedLocomotive = attachedCar as BaseLocomotive;
            if (attachedLocomotive != null)
            {
                locoAir = attachedLocomotive.air as LocomotiveAirSystem;
            }


            // The renderers are cached once here so that Update does not look them up every frame.
            digit1Renderer = digit1.GetComponent<Renderer>();
            digit2Renderer = digit2.GetComponent<Renderer>();
            digit3Renderer = digit3.GetComponent<Renderer>();
            decimalRenderer = decimalPoint.GetComponent<Renderer>();
        }

        void Update()
        {
            // Update does nothing when Start found no car.
            if (attachedCar == null) return;

            float displayValue = GetValueForDisplay();
            UpdateDisplay(displayValue);
        }

        float GetValueForDisplay()
        {
            switch (displayType)
            {
                case DisplayType.AbsVelocity:
                    return attachedCar.VelocityMphAbs;
                case DisplayType.BrakePipe:
                    return attachedCar.air.BrakeLine.Pressure;
                case DisplayType.BrakeCylinder:
                    return attachedCar.air.BrakeCylinder.Pressure;
                case DisplayType.MainReservoir:
                    return locoAir != null ? locoAir.MainReservoir.Pressure : 0.0f;
                case DisplayType.EqualizingReservoir:
                    return locoAir != null ? locoAir.trainBrakePressure : 0.0f;
                default:
                    return 0;
            }
        }

        void UpdateDisplay(float value)
        {
            // Clamping to 0–99.9 keeps every digit index within 0–9, so numberTextures needs ten
            // entries ordered from 0 through 9.
            value = Mathf.Clamp(value, 0, 99.9f);

            // Digits are truncated, not rounded. For 45.67: 45.67 / 10 gives 4, 45.67 % 10 = 5.67
            // gives 5, and 456.7 % 10 = 6.7 gives 6, so the display shows 45.6.
            int digit1Value = Mathf.FloorToInt(value / 10);
            int digit2Value = Mathf.FloorToInt(value % 10);
            int digit3Value = Mathf.FloorToInt((value * 10) % 10);

            digit1Renderer.material.mainTexture = numberTextures[digit1Value];
            digit2Renderer.material.mainTexture = numberTextures[digit2Value];
            digit3Renderer.material.mainTexture = numberTextures[digit3Value];
            decimalRenderer.material.mainTexture = decimalTexture;
        }

        void OnDestroy()
        {
            // Each renderer and its material is checked before clearing, because either may
            // already be gone during teardown.
            if (digit1Renderer != null && digit1Renderer.material != null)
            {
                digit1Renderer.material.mainTexture = null;
            }
            if (digit2Renderer != null && digit2Renderer.material != null)
            {
                digit2Renderer.material.mainTexture = null;
            }
            if (digit3Renderer != null && digit3Renderer.material != null)
            {
                digit3Renderer.material.mainTexture = null;
            }
            if (decimalRenderer != null && decimalRenderer.material != null)
            {
                decimalRenderer.material.mainTexture = null;
            }

            // Nullify references
            attachedCar = null;
            attachedLocomotive = null;
            locoAir = null;
        }

        /// <summary>
        /// Chooses which reading GetValueForDisplay returns. The last two come from the locomotive
        /// air system and fall back to 0 when there is none.
        /// </summary>
        public enum DisplayType
        {
            AbsVelocity,
            BrakePipe,
            BrakeCylinder,
            MainReservoir,
            EqualizingReservoir
        }
    }
}
