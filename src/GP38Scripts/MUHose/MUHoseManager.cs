/*
 * Adds multiple-unit hoses to a locomotive at configured left and right positions. When
 * autoFindExistingHoseComponents is set, Start waits and then repeatedly searches the locomotive
 * for an anglecock hose or other active hoses to borrow a hose profile, mesh renderer and gladhand
 * object from. Otherwise hoses are built at once from what each HoseSetup already holds.
 * CreateHoses fills each setup's empty fields from the shared finds, skips setups still lacking a
 * profile or mesh, and builds one MUHose object per assigned side. Update reads the locomotive's
 * air system at most once per updateInterval.
 */
namespace GP38Scripts.MUHose
{
    using System.Linq;
    using System.Collections.Generic;
    using UnityEngine;
    using KeyValue.Runtime;
    using System.Collections;

    public class MUHoseManager : MonoBehaviour
    {
        /// <summary>
        /// Describes one hose kind to build. Either position may be null to build only one side.
        /// Empty profile, mesh or gladhand fields are filled from the shared finds.
        /// </summary>
        [System.Serializable]
        public class HoseSetup
        {
            public MUHoseType hoseType;
            public Transform leftPosition;
            public Transform rightPosition;
            public MeshRenderer hoseMeshPrefab;
            public GameObject gladhandPrefab;
            public RollingStock.HoseProfile hoseProfile;
        }

        [Header("Hose Configuration")]
        public List<HoseSetup> hoseSetups = new List<HoseSetup>();
        /// <summary>
        /// Seconds between the timed checks in Update.
        /// </summary>
        public float updateInterval = 1f;

        [Header("Auto-Configuration")]
        public bool autoFindExistingHoseComponents = true;
        /// <summary>
        /// Seconds to wait after Start before the first search. maxRetryAttempts caps how many
        /// searches run, one second apart.
        /// </summary>
        public float componentSearchDelay = 3f;
        public int maxRetryAttempts = 3;

        private Model.BaseLocomotive _locomotive;
        private List<MUHose> _createdHoses = new List<MUHose>();
        /// <summary>
        /// Set only once both a profile and a mesh renderer have been found. A gladhand is
        /// optional.
        /// </summary>
        private bool _componentsFound = false;
        private int _retryCount = 1;
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<MUHoseManager>();
        private float _nextUpdateTime;
        private RollingStock.HoseProfile _sharedHoseProfile;
        private MeshRenderer _sharedHoseMeshPrefab;
        private GameObject _sharedGladhandPrefab;

        private void Awake()
        {
            // Looked up in Awake so it is set before Start begins the search. A missing locomotive
            // only logs an error here.
            _locomotive = GetComponentInParent<Model.BaseLocomotive>();
            if (_locomotive == null)
            {
                _logger.Error("MUHoseManager: No parent locomotive found");
            }
        }

        private void Start()
        {
            if (autoFindExistingHoseComponents)
            {
                StartCoroutine(DelayedComponentSearch());
            }
            else
            {
                CreateHoses();
            }
        }

        private IEnumerator DelayedComponentSearch()
        {
            _logger.Information("MUHoseManager: Starting delayed component search");
            yield return new WaitForSeconds(componentSearchDelay);

            // Example with the defaults of 3 s and 3 attempts: searches run at about 3, 4 and 5 s
            // after Start. If all fail, the loop still waits one more second, and hoses are built
            // at about 6 s with whatever was found. With maxRetryAttempts 0 no search runs and
            // hoses are built right after the delay.
            _retryCount = 0;
            while (!_componentsFound && _retryCount < maxRetryAttempts)
            {
                _retryCount++;
                _logger.Information("MUHoseManager: Attempting to find components (attempt {AttemptNum}/{MaxAttempts})", _retryCount, maxRetryAttempts);

                FindSharedHoseComponents();

                if (_componentsFound)
                {
                    _logger.Information("MUHoseManager: Components found successfully");
                    CreateHoses();
                    yield break;
                }

                _logger.Information("MUHoseManager: Components not found, waiting before retry");
                yield return new WaitForSeconds(1f);
            }

            if (!_componentsFound)
            {
                _logger.Warning("MUHoseManager: Max retries reached without finding components. Creating hoses with available components");
                CreateHoses();
            }
        }

        /// <summary>
        /// Fills the three shared fields from existing rolling-stock parts. Anglecocks are searched
        /// on this object, then its parents, then the first one under the locomotive.
        /// </summary>
        private void FindSharedHoseComponents()
        {
            // First try to get components from the anglecock since that has the most accurate hose setup
            var anglecock = GetComponent<RollingStock.Anglecock>();
            if (anglecock == null)
            {
                anglecock = GetComponentInParent<RollingStock.Anglecock>();
            }

            // If still not found, search the locomotive for an anglecock
            if (anglecock == null && _locomotive != null)
            {
                var anglecocks = _locomotive.GetComponentsInChildren<RollingStock.Anglecock>();
                if (anglecocks.Length > 0)
                {
                    anglecock = anglecocks[0];
                }
            }

            // If we found an anglecock with a hose, use its properties
            if (anglecock != null && anglecock.hose != null)
            {
                if (anglecock.hose.profile != null)
                {
                    _sharedHoseProfile = anglecock.hose.profile;
                    _logger.Verbose("MUHoseManager: Found hose profile from anglecock: {ProfileName}", _sharedHoseProfile.name);
                }

                _sharedHoseMeshPrefab = anglecock.hose.meshRenderer;
                _logger.Verbose("MUHoseManager: Found hose mesh from anglecock: {HasMesh}", _sharedHoseMeshPrefab != null ? "yes" : "no");

                // Try to find gladhand in anglecock hose
                var anglecockHoseTransform = anglecock.hose.transform;
                // Includes inactive children and the hose transform itself. It takes the first
                // transform, in hierarchy order, whose name contains "Gladhand".
                var allAnglecockTransforms = anglecockHoseTransform.GetComponentsInChildren<Transform>(true);
                foreach (var t in allAnglecockTransforms)
                {
                    if (t.name.Contains("Gladhand"))
                    {
                        _sharedGladhandPrefab = t.gameObject;
                        _logger.Verbose("MUHoseManager: Found gladhand from anglecock: yes");
                        break;
                    }
                }

                // If we have valid components from anglecock, use them
                if (_sharedHoseMeshPrefab != null && _sharedHoseProfile != null)
                {
                    // An anglecock hose without a profile falls through to the fallback below,
                    // which keeps any mesh or gladhand already found here.
                    _componentsFound = true;
                    return;
                }
            }

            // Fallback: search for any hose components on the locomotive
            var hoses = _locomotive.GetComponentsInChildren<RollingStock.Hose>(true);
            if (hoses.Length > 0)
            {
                // Try to get components from the active hoses
                foreach (var hose in hoses)
                {
                    if (hose.gameObject.activeInHierarchy)
                    {
                        if (_sharedHoseProfile == null && hose.profile != null)
                        {
                            _sharedHoseProfile = hose.profile;
                        }

                        if (_sharedHoseMeshPrefab == null && hose.meshRenderer != null)
                        {
                            _sharedHoseMeshPrefab = hose.meshRenderer;
                        }

                        if (_sharedGladhandPrefab == null)
                        {
                            var hoseTransform = hose.transform;
                            var allTransforms = hoseTransform.GetComponentsInChildren<Transform>(true);
                            foreach (var t in allTransforms)
                            {
                                if (t.name.Contains("Gladhand"))
                                {
                                    _sharedGladhandPrefab = t.gameObject;
                                    break;
                                }
                            }
                        }
                    }
                }

                _logger.Verbose("MUHoseManager: Found shared hose components from existing locomotive hoses - Profile: {ProfileName}, Mesh: {HasMesh}, Gladhand: {HasGladhand}",
                    _sharedHoseProfile?.name ?? "none",
                    _sharedHoseMeshPrefab != null ? "yes" : "no",
                    _sharedGladhandPrefab != null ? "yes" : "no");

                if (_sharedHoseMeshPrefab != null && _sharedHoseProfile != null)
                {
                    _componentsFound = true;
                }
            }
            else
            {
                _logger.Warning("MUHoseManager: No existing hoses found on locomotive to use as references");
            }
        }

        private void CreateHoses()
        {
            _logger.Information("MUHoseManager: Creating hoses");

            // Setups are filled in place, so borrowed parts stay on the list entries after this
            // runs.
            foreach (var setup in hoseSetups)
            {
                if (setup.hoseProfile == null && _sharedHoseProfile != null)
                {
                    setup.hoseProfile = _sharedHoseProfile;
                }

                if (setup.hoseMeshPrefab == null && _sharedHoseMeshPrefab != null)
                {
                    setup.hoseMeshPrefab = _sharedHoseMeshPrefab;
                }

                if (setup.gladhandPrefab == null && _sharedGladhandPrefab != null)
                {
                    setup.gladhandPrefab = _sharedGladhandPrefab;
                }

                // Only the profile and mesh are required, so a missing gladhand does not stop a
                // setup.
                if (setup.hoseProfile == null || setup.hoseMeshPrefab == null)
                {
                    _logger.Warning("MUHoseManager: Insufficient components for hose type {HoseType} - Profile: {HasProfile}, Mesh: {HasMesh}",
                        setup.hoseType,
                        setup.hoseProfile != null ? "yes" : "no",
                        setup.hoseMeshPrefab != null ? "yes" : "no");
                    continue;
                }

                if (setup.leftPosition != null)
                {
                    CreateHose(setup, setup.leftPosition, true);
                }

                if (setup.rightPosition != null)
                {
                    CreateHose(setup, setup.rightPosition, false);
                }
            }
        }

        private void CreateHose(HoseSetup setup, Transform position, bool isLeft)
        {
            // The object is named like MU_{type}_Left and parented at the marker's origin with no
            // local rotation, so it follows the marker transform.
            var hoseObj = new GameObject($"MU_{setup.hoseType}_{(isLeft ? "Left" : "Right")}");
            hoseObj.transform.SetParent(position);
            hoseObj.transform.localPosition = Vector3.zero;
            hoseObj.transform.localRotation = Quaternion.identity;

            MeshRenderer hoseMeshRenderer = null;
            if (setup.hoseMeshPrefab != null)
            {
                // A child object gets a new MeshFilter and MeshRenderer. Only the material comes
                // from the borrowed renderer, and it is assigned as a shared reference rather than
                // a copy.
                var meshObj = new GameObject("MeshRenderer");
                meshObj.transform.SetParent(hoseObj.transform);
                meshObj.transform.localPosition = Vector3.zero;
                meshObj.transform.localRotation = Quaternion.identity;

                var meshFilter = meshObj.AddComponent<MeshFilter>();
                hoseMeshRenderer = meshObj.AddComponent<MeshRenderer>();
                hoseMeshRenderer.sharedMaterial = setup.hoseMeshPrefab.sharedMaterial;
            }

            var hoseComponent = hoseObj.AddComponent<MUHose>();
            hoseComponent.hoseType = setup.hoseType;
            hoseComponent.isLeftSide = isLeft;
            hoseComponent.meshRenderer = hoseMeshRenderer;
            hoseComponent.profile = setup.hoseProfile;

            // Receives the marker's position relative to the marker's own parent, not the new
            // hose's zero local position.
            hoseComponent.Configure(position.localPosition);
            _createdHoses.Add(hoseComponent);

            _logger.Information("MUHoseManager: Created hose of type {HoseType} on {Side} side", setup.hoseType, isLeft ? "left" : "right");
        }

        private void Update()
        {
            // Runs the body at most once per updateInterval. With an interval of 1 s, for example,
            // the air system is read about once a second.
            if (Time.time > _nextUpdateTime)
            {
                _nextUpdateTime = Time.time + updateInterval;

                var airSystem = _locomotive.locomotiveControl.air;
                if (airSystem == null) return;
            }
        }
    }
}
