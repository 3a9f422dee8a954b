/*
 * Poses a legacy Animation clip by setting its time directly instead of playing it. The prime
 * mover's throttle notch maps to a normalized clip position. Each notch change starts a coroutine
 * that eases the pose past the new position, holds briefly, then settles onto it. Start resolves
 * the prime mover and target transform, registers the clip at zero speed and snaps to the current
 * notch. Update polls the notch and restarts the coroutine on every change. The coroutine writes
 * _currentNormalizedPosition each frame and calls UpdateAnimation, which samples the clip at that
 * fraction of its length.
 */
using System.Collections;
using UnityEngine;
using Model;
using Model.Physics;
using RollingStock.Steam;
using RollingStock;

namespace GP38Scripts.AnimationControl
{
    /// <summary>
    /// Layshaft/driveshaft animator that follows the throttle notch with an overshoot
    /// </summary>
    public class DieselLayshaftAnimator : MonoBehaviour, ISteamLocomotiveSubcomponent
    {
        /// <summary>
        /// When animationChildName is empty, this object's own transform is animated. Otherwise the
        /// name is looked up among this transform's children.
        /// </summary>
        [Header("Animation Settings")]
        public string animationChildName;
        public AnimationClip animationClip;
        public float transitionSpeed = 2f;
        
        [Range(0f, 1f)]
        public float overshootAmount = 0.1f;
        public float overshootHoldTime = 0.2f;
        public float settleSpeed = 3f;

        [Header("Notch Mapping")]
        [Range(0f, 1f)]
        public float notch0Position = 0.25f;
        [Range(0f, 1f)]
        public float notch8Position = 0.5f;

        private DieselLocomotive _locomotive;
        private PrimeMover _primeMover;
        private Animation _animation;
        /// <summary>
        /// This is the notch last acted on. Update compares the live notch against it to detect a
        /// change.
        /// </summary>
        private int _lastNotch = -1;
        private float _targetNormalizedPosition = 0f;
        /// <summary>
        /// This is the pose shown, as a fraction of clip length. It survives coroutine restarts, so
        /// an interrupted overshoot resumes from wherever the pose was left.
        /// </summary>
        private float _currentNormalizedPosition = 0f;
        private bool _isSettling = false;
        /// <summary>
        /// Update keeps this handle so it can stop the running coroutine before starting the next.
        /// That way only one coroutine writes the position.
        /// </summary>
        private Coroutine _overshootCoroutine = null;
        private Transform _animatedObject;

        private bool _initialized = false;

        public bool debug = true;
        private int frameCounter = 0;

        private void Start()
        {
            _locomotive = GetComponentInParent<DieselLocomotive>();
            _primeMover = _locomotive?.primeMover;

            // Transform.Find returns null when no such child exists, which fails the check below.
            _animatedObject = !string.IsNullOrEmpty(animationChildName)
            ? transform.Find(animationChildName)
            : transform;

            // Any missing piece leaves _initialized false, so Update and UpdateAnimation return
            // early for the component's whole life.
            if (_animatedObject == null || animationClip == null || _primeMover == null)
            {
                Debug.LogError("[DieselLayshaftAnimator] Initialization failed.");
                return;
            }

            _animation = _animatedObject.GetComponent<Animation>() ?? _animatedObject.gameObject.AddComponent<Animation>();
            // The clip is registered under its own name only if absent, so UpdateAnimation can
            // index the state by animationClip.name.
            if (!_animation.GetClip(animationClip.name)) _animation.AddClip(animationClip, animationClip.name);
            _animation.clip = animationClip;
            _animation.playAutomatically = false;
            _animation.wrapMode = WrapMode.PingPong;
            // With zero speed the clip never advances on its own. Its time is set explicitly
            // before every Sample.
            _animation[animationClip.name].speed = 0f;

            // The starting pose jumps straight to the current notch, with no overshoot.
            _lastNotch = _primeMover.notch;
            _targetNormalizedPosition = MapNotchToNormalizedTime(_lastNotch);
            _currentNormalizedPosition = _targetNormalizedPosition;

            _initialized = true;
            UpdateAnimation();
        }

        private void Update()
        {
            if (!_initialized || _primeMover == null || _animation == null)
                return;

            int currentNotch = _primeMover.notch;

            if (currentNotch != _lastNotch)
            {
                int oldNotch = _lastNotch;
                _lastNotch = currentNotch;

                // Stopping the old coroutine first means the new one starts from the mid-motion
                // position rather than fighting it.
                if (_overshootCoroutine != null) StopCoroutine(_overshootCoroutine);
                _overshootCoroutine = StartCoroutine(PerformOvershootAdvanced(oldNotch, currentNotch));
            }
        }

        private float MapNotchToNormalizedTime(int notch)
        {
            // Notches are clamped to 0..8 before interpolation. With the defaults, notch 4 gives
            // 4/8 = 0.5, so Lerp(0.25, 0.5, 0.5) = 0.375.
            return Mathf.Lerp(notch0Position, notch8Position, Mathf.Clamp01(notch / 8f));
        }

        private IEnumerator PerformOvershootAdvanced(int oldNotch, int newNotch)
        {
            _isSettling = true;

            float targetNormalized = MapNotchToNormalizedTime(newNotch);
            // Update only starts this on a change, so the delta is at least 1. InverseLerp then
            // maps a delta of 1 to 0 and a delta of 8 to 1.
            float notchDelta = Mathf.Abs(newNotch - oldNotch);

            // Use non-linear ease toward max overshoot
            float overshootFactor = Mathf.InverseLerp(1f, 8f, notchDelta);
            // Example, notch 2 to 6: the delta is 4, so the factor is 3/7 ≈ 0.429 and the
            // overshoot ≈ 0.05 + 0.45 × 0.429 ≈ 0.243. The target is 0.4375, so the pose aims at ≈
            // 0.680.
            float overshootAmount = Mathf.Lerp(0.05f, 0.5f, overshootFactor); // scales overshoot intensity

            // The overshoot goes past the target in the direction of travel. It is clamped to
            // 0..1, so near the clip ends it can be cut short.
            float overshootTarget = newNotch > oldNotch
                ? Mathf.Min(targetNormalized + overshootAmount, 1f)
                : Mathf.Max(targetNormalized - overshootAmount, 0f);

            float velocity = 0f;
            // A one-notch change smooths over 0.5 s, and an eight-notch change over 0.1 s. Larger
            // jumps therefore reach their overshoot faster.
            float smoothTime = Mathf.Lerp(0.1f, 0.5f, 1f - overshootFactor); // stiffer for small notches

            // Phase 1: Fast approach to overshoot
            while (Mathf.Abs(_currentNormalizedPosition - overshootTarget) > 0.001f)
            {
                _currentNormalizedPosition = Mathf.SmoothDamp(
                    _currentNormalizedPosition,
                    overshootTarget,
                    ref velocity,
                    smoothTime
                );
                UpdateAnimation();
                yield return null;
            }

            // Snapping here removes the last sub-threshold remainder before the hold.
            _currentNormalizedPosition = overshootTarget;
            UpdateAnimation();

            // Brief pause
            yield return new WaitForSeconds(Mathf.Lerp(0.05f, 0.3f, overshootFactor)); // more hold time for larger overshoot

            // Phase 3: settle quickly
            velocity = 0f;
            // Settling uses a fixed 0.2 s smoothing time, whatever the size of the notch change.
            while (Mathf.Abs(_currentNormalizedPosition - targetNormalized) > 0.001f)
            {
                _currentNormalizedPosition = Mathf.SmoothDamp(
                    _currentNormalizedPosition,
                    targetNormalized,
                    ref velocity,
                    0.2f
                );
                UpdateAnimation();
                yield return null;
            }

            // Final lock
            _currentNormalizedPosition = targetNormalized;
            UpdateAnimation();

            _isSettling = false;
            // Clearing the handle tells Update there is no running coroutine to stop.
            _overshootCoroutine = null;
        }

        private void UpdateAnimation()
        {
            if (!_initialized || _animation == null || animationClip == null)
                return;

            // Sample only applies enabled states, so the state is re-enabled before each sample.
            _animation[animationClip.name].enabled = true;

            // Example: position 0.375 on a 2-second clip gives a time of 0.75 s.
            float clipTime = Mathf.Clamp(_currentNormalizedPosition * animationClip.length, 0f, animationClip.length);
            _animation[animationClip.name].time = clipTime;

            // Sample applies the pose immediately, without advancing time.
            _animation.Sample();
        }

        /// <summary>
        /// The body is empty. The pose depends only on the notch, not on wheel movement.
        /// </summary>
        public void ApplyDistanceMoved(MovementInfo info, float wheelVelocity, float cutoff, float regulator, float driverPhase)
{
}
    }
}
