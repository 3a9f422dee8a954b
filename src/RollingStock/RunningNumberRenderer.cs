/*
 * Shows a car's running number as up to four 3D digits by instantiating every digit prefab at
 * every position once and then toggling which copies are active. Awake builds the 4 by 10 grid and
 * then observes a key-value property. Each change is clamped to 0–9999 and, if it differs from the
 * stored number, redrawn by hiding all digits and showing one per used position. Numbers are
 * right-aligned with no leading zeros.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace RollingStock
{
    public class RunningNumberRenderer : MonoBehaviour
    {
        [Header("Configuration")]
        [Tooltip("Parent objects for each digit position (thousands, hundreds, tens, ones)")]
        public Transform[] digitParents = new Transform[4];

        [Tooltip("Meshes for digits 0-9")]
        public GameObject[] digitMeshes = new GameObject[10];

        [Tooltip("The KeyValue property name to observe for the running number")]
        public string runningNumberKey = "RunningNumber";

        private KeyValueObject _keyValueObject;
        /// <summary>
        /// Indexed as [position, digit], where position 0 is thousands and 3 is ones; entries stay
        /// null where a parent or prefab was missing, and both ShowDigit and HideAllDigits skip
        /// those.
        /// </summary>
        private readonly GameObject[,] _instantiatedDigits = new GameObject[4, 10];
        /// <summary>
        /// -1 marks that no number has been shown yet, so the first in-range value always differs
        /// and gets drawn.
        /// </summary>
        private int _currentNumber = -1;

        private void Awake()
        {
            _keyValueObject = GetComponentInParent<KeyValueObject>();

            // The digits are built before observing, so any callback from Observe finds the grid
            // already filled.
            InitializeDigits();

            // Observe the running number changes
            _keyValueObject.Observe(runningNumberKey, OnRunningNumberChanged);
        }

        private void InitializeDigits()
        {
            // Instantiate all digit meshes and position them
            for (var position = 0; position < 4; position++)
            {
                // A missing parent leaves that whole position's row null, so no digit ever appears
                // there.
                if (digitParents[position] == null)
                {
                    Debug.LogError($"Digit parent {position} not assigned!");
                    continue;
                }

                for (var digit = 0; digit < 10; digit++)
                {
                    // A missing prefab leaves that digit null at every position, and this error is
                    // logged once for each assigned position.
                    if (digitMeshes[digit] == null)
                    {
                        Debug.LogError($"Digit mesh {digit} not assigned!");
                        continue;
                    }

                    // Instantiate the prefab at the parent's position/rotation
                    _instantiatedDigits[position, digit] = Instantiate(digitMeshes[digit], digitParents[position].position, digitParents[position].rotation, digitParents[position]);

                    // Every copy starts hidden; only UpdateDigitDisplay turns one on.
                    _instantiatedDigits[position, digit].SetActive(false);
                }
            }
        }

        private void OnRunningNumberChanged(KeyValue.Runtime.Value value)
        {
            // When this falls back to _currentNumber, the early return below skips the redraw.
            var number = value.IntValueOrDefault(_currentNumber);

            // Clamp to valid 4-digit range; a kept -1 is left as it is, so nothing is drawn yet.
            if (number != _currentNumber) number = Mathf.Clamp(number, 0, 9999);

            if (number == _currentNumber) return;

            _currentNumber = number;
            UpdateDigitDisplay();
        }

        private void UpdateDigitDisplay()
        {
            // Extract each digit position
            var thousands = (_currentNumber / 1000) % 10;
            var hundreds = (_currentNumber / 100) % 10;
            var tens = (_currentNumber / 10) % 10;
            // Example: 1234 gives thousands 1, hundreds 2, tens 3 and ones 4; 42 gives tens 4 and
            // ones 2, shown at positions 2 and 3 with 0 and 1 left hidden; 0 shows a single 0 in
            // the ones position.
            var ones = _currentNumber % 10;

            // Hide all digits first
            HideAllDigits();

            // Show appropriate digits based on the number's length
            if (_currentNumber >= 1000)
            {
                // 4-digit number: show all positions
                ShowDigit(0, thousands);
                ShowDigit(1, hundreds);
                ShowDigit(2, tens);
                ShowDigit(3, ones);
            }
            else if (_currentNumber >= 100)
            {
                // 3-digit number: hide thousands (already hidden)
                ShowDigit(1, hundreds);
                ShowDigit(2, tens);
                ShowDigit(3, ones);
            }
            else if (_currentNumber >= 10)
            {
                // 2-digit number: hide thousands and hundreds (already hidden)
                ShowDigit(2, tens);
                ShowDigit(3, ones);
            }
            else
            {
                // 1-digit number: only show ones position
                ShowDigit(3, ones);
            }
        }

        /// <summary>
        /// The position must be 0–3 and the value 0–9; the clamp and the % 10 steps above keep
        /// every call in that range.
        /// </summary>
        private void ShowDigit(int position, int value)
        {
            if (_instantiatedDigits[position, value] != null)
            {
                _instantiatedDigits[position, value].SetActive(true);
            }
        }

        private void HideAllDigits()
        {
            for (var position = 0; position < 4; position++)
            {
                for (var digit = 0; digit < 10; digit++)
                {
                    if (_instantiatedDigits[position, digit] != null)
                    {
                        _instantiatedDigits[position, digit].SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Writes to the observed key instead of drawing directly, so the display changes only
        /// through OnRunningNumberChanged, which also applies the clamp.
        /// </summary>
        public void SetNumber(int number)
        {
            _keyValueObject[runningNumberKey] = number;
        }
    }
}
