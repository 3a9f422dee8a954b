/*
 * Sets the "MILTMF" key when the PrimeMover's current has stayed above its continuous rating for
 * longer than a time limit that shrinks as the current rises. Update adds heat time while the
 * current is high, drains it at twice that rate otherwise, and clears the alarm after five
 * unbroken seconds back in the safe range. InitializeComponents runs from both Awake and OnEnable
 * but finds the parent components only once, and it disables this component if either one is
 * missing.
 */
using UnityEngine;
using Model.Physics;
using KeyValue.Runtime;
using System.Collections.Generic;

namespace GP38Scripts
{
    public class TractionMotorAlarm : MonoBehaviour
    {
        private PrimeMover _primeMover;
        private KeyValueObject _keyValueObject;

        /// <summary>
        /// One counter serves every current level, so time spent at one level counts toward the
        /// limit of the next: 200 s at 1500 A leaves 700 s before the alarm at 1150 A.
        /// </summary>
        private float _accumulatedHeatTime = 0f;
        private float _timeInContinuousRange = 0f;
        private bool _isOverheating = false;
        private bool _isInitialized = false;

        private const string MILTMF_KEY = "MILTMF";
        private const float ALARM_CLEAR_TIME = 5f;

        /// <summary>
        /// GetTimeLimitForAmperage walks these entries in enumeration order, expects the keys to
        /// descend, and interpolates between neighbouring entries.
        /// </summary>
        private readonly Dictionary<float, float> _amperageTimeLimits = new Dictionary<float, float>
        {
            { 1500f, 300f },    // 5 minutes
            { 1150f, 900f },    // 15 minutes
            { 1100f, 1800f },   // 30 minutes
            { 1075f, 3600f },   // 60 minutes
            { 1050f, float.MaxValue }  // No limit
        };

        void Awake()
        {
            InitializeComponents();
        }

        void OnEnable()
        {
            if (!_isInitialized)
            {
                InitializeComponents();
            }
        }

        private void InitializeComponents()
        {
            if (_isInitialized) return;

            _primeMover = GetComponentInParent<PrimeMover>();
            _keyValueObject = GetComponentInParent<KeyValueObject>();

            if (_primeMover == null || _keyValueObject == null)
            {
                Debug.LogError($"TractionMotorAlarm: Required components not found in parent. PrimeMover: {_primeMover != null}, KeyValueObject: {_keyValueObject != null}");
                enabled = false;
                return;
            }

            _isInitialized = true;
        }

        void Update()
        {
            if (!_isInitialized) return;

            float amperage = _primeMover.running ? _primeMover.amps : 0f;
            float timeLimit = GetTimeLimitForAmperage(amperage);

            if (!_primeMover.running || timeLimit == float.MaxValue)
            {
                // Draining at twice real time means 300 s of heat takes 150 s to clear. The alarm
                // can clear after 5 s even while heat remains, and then it trips again sooner.
                _accumulatedHeatTime = Mathf.Max(0f, _accumulatedHeatTime - Time.deltaTime * 2f);
                
                if (_isOverheating)
                {
                    _timeInContinuousRange += Time.deltaTime;
                    if (_timeInContinuousRange >= ALARM_CLEAR_TIME)
                    {
                        SetOverheatState(false);
                        _timeInContinuousRange = 0f;
                    }
                }
            }
            else
            {
                _timeInContinuousRange = 0f;
                _accumulatedHeatTime += Time.deltaTime;

                if (_accumulatedHeatTime >= timeLimit)
                {
                    if (!_isOverheating)
                    {
                        SetOverheatState(true);
                    }
                }
            }
        }

        private float GetTimeLimitForAmperage(float amperage)
        {
            if (amperage <= 1050f) return float.MaxValue;

            float previousAmperage = 1500f;
            
            // For 1125 A the walk passes 1500 and 1150 and stops at 1100: t = 25 / 50 = 0.5, which
            // gives a limit halfway between 900 s and 1800 s, or 1350 s.
            foreach (var limit in _amperageTimeLimits)
            {
                if (amperage >= limit.Key)
                {
                    // At or above 1500 A, the first entry, the value is 300 s.
                    if (limit.Key == 1500f)
                        return limit.Value;

                    float t = (amperage - limit.Key) / (previousAmperage - limit.Key);
                    // Between 1050 and 1075 A the interpolation runs toward float.MaxValue, so the
                    // result is finite but far beyond any real run time.
                    return Mathf.Lerp(_amperageTimeLimits[previousAmperage], limit.Value, 1f - t);
                }
                previousAmperage = limit.Key;
            }

            return _amperageTimeLimits[1500f];
        }

        private void SetOverheatState(bool state)
        {
            if (!_isInitialized) return;

            _isOverheating = state;
            _keyValueObject[MILTMF_KEY] = Value.Bool(state);
        }

        /// <summary>
        /// Unity also calls a method named Reset in the editor, and the guard makes that call do
        /// nothing until the component has initialized.
        /// </summary>
        public void Reset()
        {
            if (!_isInitialized) return;

            _accumulatedHeatTime = 0f;
            _timeInContinuousRange = 0f;
            SetOverheatState(false);
        }
    }
}
