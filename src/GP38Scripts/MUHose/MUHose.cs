/*
 * Simulates a multiple-unit air hose as a chain of nine points with Verlet integration, draws it
 * as a tube mesh, and pairs it with a matching hose on an air-connected locomotive. Awake finds
 * the parent locomotive, renderer, profile and gladhand, and binds a pressure reader. Configure
 * must run next: it sets the length, lays out the rest shape and creates the mesh builder, which
 * stays null until then. OnEnable registers with the culling manager and starts a coroutine that
 * checks the connection once a second. Culling visibility gates the FixedUpdate simulation. Paired
 * hoses point at each other, SetConnectedTo clears both links, and a disconnect "pops" the hose
 * with strength set by the bound pressure.
 */
using Serilog;
using UnityEngine;
using Helpers.Culling;
using Model;
using Model.Physics;
using Audio;
using System.Collections;

namespace GP38Scripts.MUHose
{
    /// <summary>
    /// Implementing ICullingEventHandler lets the culling sphere registered in OnEnable call back
    /// into CullingSphereStateChanged and RequestUpdateCullingPosition.
    /// </summary>
    public class MUHose : MonoBehaviour, CullingManager.ICullingEventHandler
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<MUHose>();

        [Header("References")]
        public MeshRenderer meshRenderer;
        /// <summary>
        /// Supplies damping, gravity, propulsion, angle limits, the length curve, the gladhand
        /// offset and the sound clips. Most paths tolerate null, but Configure refuses to run
        /// without it, and FindRequiredComponents may borrow one from an ordinary hose.
        /// </summary>
        public RollingStock.HoseProfile profile;

        [Header("Configuration")]
        public MUHoseType hoseType = MUHoseType.MainBrakePipe;
        /// <summary>
        /// Compared with the partner's side through ShouldConnectSameSides, so left and right hoses
        /// pair up correctly however the two cars face.
        /// </summary>
        public bool isLeftSide = true;
        [Tooltip("Which end of the locomotive these hoses are attached to")]
        public Car.End attachedToEnd = Car.End.R;

        /// <summary>
        /// The paired hose. TryConnectToNearbyHose sets both directions, and SetConnectedTo clears
        /// the partner's back-link when this side lets go.
        /// </summary>
        private MUHose _connectedTo;
        /// <summary>
        /// Makes the very first SetConnectedTo call silent, with no pop and no connect sound,
        /// whatever it changes, including OnDisable's call on a hose that was never paired.
        /// </summary>
        private bool _firstConnectedTo = true;

        /// <summary>
        /// Multiplies the implied velocity and acceleration in Integrate, so 1 keeps full motion
        /// and smaller values bleed it off. Pop sets it to dampingAtPop, and Simulate eases it back
        /// toward dampingAtRest.
        /// </summary>
        private float _damping;
        /// <summary>
        /// Kick strength from 0 to 1, set by Pop. UpdateForces applies it to the free end and
        /// decays it multiplicatively until it drops to 0.01 or below.
        /// </summary>
        private float _propulsion;

        /// <summary>
        /// Positions are in this transform's local space. Index 0 is the anchor and is re-pinned to
        /// the origin, and index 8 is the free end where the gladhand sits.
        /// </summary>
        private readonly Point[] _points = new Point[9]; // 9 points per hose
        /// <summary>
        /// Snapshot of positions at the last mesh rebuild, used by UpdateIfNeeded to skip
        /// rebuilding when nothing moved.
        /// </summary>
        private readonly Vector3[] _lastUpdatePoints = new Vector3[9];

        /// <summary>
        /// Allocated on the first UpdateSpline. Until then _splineRotations is null, which
        /// EndRotation handles by falling back to identity.
        /// </summary>
        private Vector3[] _splinePoints;
        private Quaternion[] _splineRotations;
        private Transform _gladhand;

        private bool _isVisible;
        private RollingStock.TubeMeshBuilder _meshBuilder;
        private CullingManager.Token _cullingToken;

        private BaseLocomotive _parentLocomotive;
        private Car.LogicalEnd _attachedToLogicalEnd;
        private Coroutine _connectionRoutine;
        /// <summary>
        /// Default used until Configure evaluates the profile's length curve.
        /// </summary>
        private float _hoseLength = 0.52f;

        private bool _isCurrentlyConnected = false;
        private Car _connectedCar = null;

        /// <summary>
        /// Assigned by SetupPressureFunction. Pop reads 0 when it is still null.
        /// </summary>
        public System.Func<float> OnGetPressure { get; set; }

        /// <summary>
        /// World position of the free end. Both hoses compare these values for pairing distance and
        /// for the stay-connected check.
        /// </summary>
        private Vector3 EndPoint => transform.TransformPoint(_points[8].Position);
        private Quaternion EndRotation =>
            transform.rotation * (_splineRotations == null ? Quaternion.identity : _splineRotations[8]);

        /// <summary>
        /// Nine points form eight edges, so each edge is one eighth of the length. The default 0.52
        /// gives 0.065.
        /// </summary>
        private float EdgeLength => _hoseLength / 8f;

        private void Awake()
        {
            // Looked up first because FindRequiredComponents needs the locomotive to borrow a
            // renderer material, profile and gladhand.
            _parentLocomotive = GetComponentInParent<BaseLocomotive>();
            if (_parentLocomotive == null)
            {
                _logger.Error("MUHose: Failed to find parent locomotive!");
            }

            // Runs before the profile is read below, so a profile borrowed from an ordinary hose
            // still sets the damping and gladhand.
            FindRequiredComponents();

            // Get damping values from profile
            if (profile != null)
            {
                _damping = profile.dampingAtRest;
            }

            // Instantiate gladhand if available
            if (profile != null && profile.gladhandPrefab != null)
            {
                // Instantiates the profile's prefab only when FindRequiredComponents found neither
                // a "Gladhand" child nor a clone on an ordinary hose.
                if (_gladhand == null)
                    _gladhand = Instantiate(profile.gladhandPrefab, transform).transform;
            }

            // Configure repeats this call, so the pressure binding can succeed later if the air
            // system was not reachable here.
            SetupPressureFunction();
        }

        /// <summary>
        /// Fills in missing references, falling back to the locomotive's ordinary RollingStock.Hose
        /// components. The first such hose supplies the material and the profile.
        /// </summary>
        private void FindRequiredComponents()
        {
            // Try to find mesh renderer
            if (meshRenderer == null)
            {
                meshRenderer = GetComponentInChildren<MeshRenderer>();

                // If still not found, create one using the material of an existing hose
                if (meshRenderer == null && _parentLocomotive != null)
                {
                    var existingHoses = _parentLocomotive.GetComponentsInChildren<RollingStock.Hose>();
                    if (existingHoses.Length > 0 && existingHoses[0].meshRenderer != null)
                    {
                        // We'll create a mesh at runtime based on the spline points
                        var meshGO = new GameObject("MUHoseRenderer");
                        meshGO.transform.SetParent(transform);
                        meshGO.transform.localPosition = Vector3.zero;
                        meshGO.transform.localRotation = Quaternion.identity;

                        var meshFilter = meshGO.AddComponent<MeshFilter>();
                        meshRenderer = meshGO.AddComponent<MeshRenderer>();
                        meshRenderer.sharedMaterial = existingHoses[0].meshRenderer.sharedMaterial;
                    }
                }
            }

            // Find the HoseProfile from existing components if not set
            if (profile == null && _parentLocomotive != null)
            {
                var existingHoses = _parentLocomotive.GetComponentsInChildren<RollingStock.Hose>();
                if (existingHoses.Length > 0)
                {
                    profile = existingHoses[0].profile;
                    if (profile != null)
                    {
                        _logger.Information("MUHose: Found HoseProfile from existing locomotive hose: {ProfileName}", profile.name);
                    }
                }
            }

            // Find or create gladhand
            var gladHandGO = transform.Find("Gladhand")?.gameObject;
            if (gladHandGO != null)
            {
                _gladhand = gladHandGO.transform;
            }
            else if (_parentLocomotive != null)
            {
                // Try to find from existing hoses
                var existingHoses = _parentLocomotive.GetComponentsInChildren<RollingStock.Hose>();
                foreach (var hose in existingHoses)
                {
                    var gladhand = hose.transform.Find("Gladhand(Clone)");
                    if (gladhand != null)
                    {
                        _gladhand = Instantiate(gladhand.gameObject, transform).transform;
                        _gladhand.localPosition = Vector3.zero;
                        _gladhand.localRotation = Quaternion.identity;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns without touching OnGetPressure when there is no locomotive or its air system is
        /// not a LocomotiveAirSystem. Each lambda captures airSystem, so every call reads the live
        /// value.
        /// </summary>
        private void SetupPressureFunction()
        {
            if (_parentLocomotive == null) return;

            var airSystem = _parentLocomotive.air as LocomotiveAirSystem;
            if (airSystem == null) return;

            switch (hoseType)
            {
                case MUHoseType.MainBrakePipe:
                    OnGetPressure = () => airSystem.BrakeLine.Pressure;
                    break;
                case MUHoseType.IndependentApplicationRelease:
                    OnGetPressure = () => airSystem.locomotiveBrakePressure;
                    break;
                case MUHoseType.Actuating:
                    OnGetPressure = () => airSystem.trainBrakePressure;
                    break;
                case MUHoseType.MainReservoir:
                    OnGetPressure = () => airSystem.MainReservoir.Pressure;
                    break;
            }
        }

        /// <summary>
        /// Precondition: a profile must be present, otherwise the points, length and mesh builder
        /// stay unset.
        /// </summary>
        public void Configure(Vector3 airHosePosition)
        {
            SetupPressureFunction();
            if (profile == null)
            {
                _logger.Error("MUHose: Cannot configure MUHose - HoseProfile is missing");
                return;
            }

            // Distance from a fixed local reference point to the given position is mapped through
            // the profile's length curve to get the hose length.
            var distance = Vector3.Distance(new Vector3(0f, 0.5f, 1f), airHosePosition);
            _hoseLength = profile.lengthCurve.Evaluate(distance);

            // Initialize points
            var segment = Vector3.zero;
            // Lays the points in a straight vertical line one edge apart. PopulatePoints at the
            // end replaces these positions with the scaled rest shape.
            for (int i = 0; i < _points.Length; i++)
            {
                _points[i].Position = segment;
                _points[i].OldPosition = segment;
                segment += Vector3.down * EdgeLength;
            }

            // Create mesh builder
            _meshBuilder = new RollingStock.TubeMeshBuilder(_points.Length, 6);
            if (meshRenderer != null)
            {
                var meshFilter = meshRenderer.GetComponent<MeshFilter>();
                if (meshFilter != null)
                {
                    meshFilter.sharedMesh = _meshBuilder.Mesh;
                }
            }

            // Initialize points at rest
            PopulatePoints(PointsAtRest);
        }

        /// <summary>
        /// Scales the template uniformly so its polyline length equals _hoseLength, and sets
        /// OldPosition equal to Position so the points start with zero velocity. For PointsAtRest
        /// the raw length is about 0.593, so the default 0.52 gives a scale of about 0.877. Uneven
        /// template edges are then pulled to EdgeLength by UpdateEdges.
        /// </summary>
        private void PopulatePoints(Vector3[] points)
        {
            if (points.Length != _points.Length)
            {
                _logger.Error("MUHose: Points length mismatch");
                return;
            }

            // Calculate total length and scale points
            float total = 0f;
            for (int i = 0; i < points.Length - 1; i++)
            {
                total += Vector3.Distance(points[i], points[i + 1]);
            }

            float scale = _hoseLength / total;
            for (int i = 0; i < points.Length; i++)
            {
                _points[i].Position = _points[i].OldPosition = points[i] * scale;
            }
        }

        private void OnEnable()
        {
            // Registers a 2-unit culling sphere with this hose as the handler, so visibility and
            // fixed-update registration follow the culling system.
            _cullingToken = CullingManager.Hose.AddSphere(transform, 2.0f, this);
            _cullingToken.RegisterFixedUpdate(transform);

            // Start the connection checking routine
            if (_connectionRoutine != null)
            {
                // Stops any running routine first, so repeated enables never leave two checkers
                // running.
                StopCoroutine(_connectionRoutine);
            }
            _connectionRoutine = StartCoroutine(TryFindConnectableHose());
        }

        /// <summary>
        /// Undoes OnEnable. SetConnectedTo(null) also clears the partner's link back to this hose,
        /// and it pops unless this is the first connection call.
        /// </summary>
        private void OnDisable()
        {
            if (_cullingToken != null)
            {
                _cullingToken.Dispose();
                _cullingToken = null;
            }

            // Stop the connection routine
            if (_connectionRoutine != null)
            {
                StopCoroutine(_connectionRoutine);
                _connectionRoutine = null;
            }

            SetConnectedTo(null);
        }

        /// <summary>
        /// Waits one second, then polls every second. The parent locomotive is looked up again if
        /// it was missing, because an unparented hose just keeps retrying.
        /// </summary>
        private IEnumerator TryFindConnectableHose()
        {
            // Wait a bit for other objects to be fully initialized
            yield return new WaitForSeconds(1f);

            while (true)
            {
                // Ensure we have a parent locomotive
                if (_parentLocomotive == null)
                {
                    _parentLocomotive = GetComponentInParent<BaseLocomotive>();
                    if (_parentLocomotive == null)
                    {
                        yield return new WaitForSeconds(1f);
                        continue;
                    }
                }

                // Check air connection using existing infrastructure
                var logicalEnd = _parentLocomotive.EndToLogical(attachedToEnd);
                var connectedCar = _parentLocomotive.AirConnectedTo(logicalEnd);

                // We only want to connect to other locomotives
                bool shouldBeConnected = connectedCar != null && connectedCar is BaseLocomotive;

                if (_connectedCar != connectedCar)
                {
                    _connectedCar = connectedCar;
                }

                // Handle connection state changes
                if (!shouldBeConnected && _connectedTo != null)
                {
                    SetConnectedTo(null);
                }
                else if (shouldBeConnected && _connectedTo == null)
                {
                    TryConnectToNearbyHose(connectedCar as BaseLocomotive, logicalEnd);
                }

                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Finds which logical end of the other locomotive is air-connected back to this one, and
        /// converts it to a physical end. It then picks the closest free hose there with the same
        /// type and the matching side, within 2.5 units of this hose's free end.
        /// </summary>
        private void TryConnectToNearbyHose(BaseLocomotive connectedLoco, Car.LogicalEnd myLogicalEnd)
        {
            if (connectedLoco == null)
            {
                _logger.Warning("MUHose: Connected car is null or not a locomotive");
                return;
            }

            // Determine which physical end of the other locomotive we're connected to
            Car.LogicalEnd theirLogicalEnd;
            if (connectedLoco.AirConnectedTo(Car.LogicalEnd.A) == _parentLocomotive)
                theirLogicalEnd = Car.LogicalEnd.A;
            else if (connectedLoco.AirConnectedTo(Car.LogicalEnd.B) == _parentLocomotive)
                theirLogicalEnd = Car.LogicalEnd.B;
            else
            {
                _logger.Warning("MUHose: Could not determine which end of the other locomotive we're connected to");
                return;
            }

            // Convert logical ends to physical ends for both locomotives
            Car.End myPhysicalEnd = attachedToEnd;
            Car.End theirPhysicalEnd = connectedLoco.LogicalToEnd(theirLogicalEnd);

            // Find MUHoses on the connected locomotive
            var theirHoses = connectedLoco.GetComponentsInChildren<MUHose>();
            MUHose bestMatch = null;
            float bestDistance = float.MaxValue;

            foreach (var theirHose in theirHoses)
            {
                // Skips itself and any hose that is already paired, so a hose never ends up with
                // two partners.
                if (theirHose == this || theirHose._connectedTo != null)
                    continue;

                // Must have same hose type
                if (theirHose.hoseType != hoseType)
                    continue;

                // Must be on the same physical end as the air connection we just found
                if (theirHose.attachedToEnd != theirPhysicalEnd)
                    continue;

                // Check whether the sides match, depending on the ends and FrontIsA of both cars
                bool shouldConnect = ShouldConnectSameSides(myPhysicalEnd, theirPhysicalEnd,
                                                           _parentLocomotive.FrontIsA, connectedLoco.FrontIsA);

                // When shouldConnect is true the partner must be on the same side. When it is
                // false the partner must be on the opposite side. For example, a left hose with
                // shouldConnect false only accepts a partner whose isLeftSide is false.
                if (theirHose.isLeftSide != (isLeftSide == shouldConnect))
                    continue;

                // Check distance
                float distance = Vector3.Distance(EndPoint, theirHose.EndPoint);
                if (distance < bestDistance && distance < 2.5f)
                {
                    bestDistance = distance;
                    bestMatch = theirHose;
                }
            }

            if (bestMatch != null)
            {
                // Links both directions, because SetConnectedTo only sets this side. Each call can
                // play a connect sound unless it is that hose's first call.
                SetConnectedTo(bestMatch);
                bestMatch.SetConnectedTo(this);
            }
            else
            {
                _logger.Information("MUHose: No suitable hose found to connect");
            }
        }

        /// <summary>
        /// Decides whether hoses on the same side should pair. Example: with my end R and FrontIsA
        /// true, myLogicalIsRight is (true == false), which is false. With their end L and FrontIsA
        /// true, theirLogicalIsRight is (false == false), which is true. The result is false, so
        /// opposite sides pair. With both ends R and both FrontIsA true, both flags are false, so
        /// same sides pair.
        /// </summary>
        private bool ShouldConnectSameSides(Car.End myPhysicalEnd, Car.End theirPhysicalEnd, bool myFrontIsA, bool theirFrontIsA)
        {
            bool myLogicalFront = !myFrontIsA;  // Front if FrontIsA is false
            bool theirLogicalFront = !theirFrontIsA;  // Front if FrontIsA is false

            // Convert physical ends to flags (R=true, L=false)  
            bool myPhysicalIsR = myPhysicalEnd == Car.End.R;
            bool theirPhysicalIsR = theirPhysicalEnd == Car.End.R;

            bool myLogicalIsRight = (myPhysicalIsR == myLogicalFront);
            bool theirLogicalIsRight = (theirPhysicalIsR == theirLogicalFront);

            return myLogicalIsRight == theirLogicalIsRight;
        }

        /// <summary>
        /// Assigning the current partner again does nothing. Dropping or replacing a partner clears
        /// that partner's link only if it still points here, then pops unless this is the first
        /// call. Callers must set the other side themselves.
        /// </summary>
        public void SetConnectedTo(MUHose other)
        {
            if (_connectedTo == other)
                return;

            if (_connectedTo != null)
            {
                if (_connectedTo._connectedTo == this)
                {
                    _connectedTo._connectedTo = null;
                }

                if (!_firstConnectedTo)
                {
                    Pop();
                }
            }

            _connectedTo = other;

            if (!_firstConnectedTo && _connectedTo != null)
            {
                // New connection - play sound
                PlayConnect();
            }

            _firstConnectedTo = false; // No longer the first connection attempt
        }

        private void FixedUpdate()
        {
            if (_isVisible)
            {
                // Time.deltaTime inside FixedUpdate returns the fixed step. Hidden hoses are not
                // simulated at all.
                Simulate(Time.deltaTime);
                UpdateIfNeeded();
            }
        }

        /// <summary>
        /// Rebuilds the spline, mesh and gladhand only when some point moved at least 0.001 units,
        /// because the squared threshold is 0.000001. _lastUpdatePoints starts at zero, so the
        /// first visible step after Configure always rebuilds.
        /// </summary>
        private void UpdateIfNeeded()
        {
            bool anyMoved = false;
            for (int i = 0; i < _points.Length; i++)
            {
                if ((_points[i].Position - _lastUpdatePoints[i]).sqrMagnitude >= 0.000001f)
                {
                    anyMoved = true;
                    break;
                }
            }

            if (anyMoved)
            {
                UpdateSpline();

                // Update gladhand position and rotation
                if (_gladhand != null)
                {
                    _gladhand.localPosition = _points[8].Position;
                    // The gladhand follows the free end's local position and takes the end's world
                    // rotation, rolled 180 degrees about Z.
                    _gladhand.rotation = EndRotation * Quaternion.Euler(0f, 0f, 180f);
                }

                // Copy points to last update
                for (int i = 0; i < _points.Length; i++)
                {
                    _lastUpdatePoints[i] = _points[i].Position;
                }
            }
        }

        /// <summary>
        /// Each rotation looks along the edge to the next point. The last point has no next point,
        /// so it looks along the edge from its predecessor. Both arrays then go to the mesh
        /// builder.
        /// </summary>
        private void UpdateSpline()
        {
            if (_splinePoints == null || _splinePoints.Length != _points.Length)
            {
                _splinePoints = new Vector3[_points.Length];
                _splineRotations = new Quaternion[_points.Length];
            }

            // Copy points and calculate rotations
            for (int i = 0; i < _points.Length; i++)
            {
                var p = _points[i].Position;
                _splinePoints[i] = p;

                Vector3 forward;
                if (i == _points.Length - 1)
                {
                    forward = p - _points[i - 1].Position;
                }
                else
                {
                    forward = _points[i + 1].Position - p;
                }

                _splineRotations[i] = Quaternion.LookRotation(forward, Vector3.up);
                _splinePoints[i] = _points[i].Position;
            }

            // Update mesh directly with points
            if (_meshBuilder != null)
            {
                _meshBuilder.UpdateWithPoints(_splinePoints, _splineRotations, 0.022f);
            }
        }

        /// <summary>
        /// Order matters: forces are set, then integrated, then the constraint passes correct the
        /// result. Damping then eases toward rest by a factor of dampingRestSpeed times dt; a speed
        /// of 2 with a 0.02 step closes 4% of the gap per step.
        /// </summary>
        private void Simulate(float deltaTime)
        {
            UpdateForces();
            Integrate(deltaTime);
            IterateCollisions();

            // Damping decay
            if (profile != null)
            {
                _damping = Mathf.Lerp(_damping, profile.dampingAtRest, profile.dampingRestSpeed * deltaTime);
            }
        }

        private void UpdateForces()
        {
            // Falls back to a gravity of 200 when there is no profile.
            var gravity = Vector3.down * (profile?.gravity ?? 200f);

            // Reset accelerations
            for (int i = 0; i < _points.Length; i++)
            {
                _points[i].Acceleration = Vector3.zero;
            }

            // Apply gravity to last point
            _points[8].Acceleration = gravity;

            // Apply propulsion
            if (_propulsion > 0.01f && profile != null)
            {
                // Kicks the free end mostly toward local -X, with random Z jitter. With a
                // propulsionDecay of 0.9, a full kick of 1 falls under the 0.01 cutoff after about
                // 44 steps.
                var direction = new Vector3(-1f, 0f, Random.Range(-0.5f, 0.5f)).normalized;
                _points[8].Acceleration += _propulsion * profile.propulsion * direction;
                _propulsion *= profile.propulsionDecay;
            }
        }

        /// <summary>
        /// Verlet step in which velocity is implied by Position minus OldPosition. Point is a
        /// struct, so the modified copy has to be written back into the array.
        /// </summary>
        private void Integrate(float dt)
        {
            float dampingFactor = _damping;
            for (int n = 0; n < _points.Length; n++)
            {
                var p = _points[n];
                var currentPosition = p.Position;
                p.Position += dampingFactor * (p.Position - p.OldPosition + p.Acceleration * (dt * dt));
                p.OldPosition = currentPosition;
                _points[n] = p;
            }
        }

        /// <summary>
        /// Runs four relaxation passes of the edge, angle and connection constraints, re-pinning
        /// the anchor after each pass.
        /// </summary>
        private void IterateCollisions()
        {
            for (int i = 0; i < 4; i++)
            {
                UpdateEdges();
                _points[0].Position = Vector3.zero; // Hose Anchor
            }
        }

        /// <summary>
        /// Each edge is corrected half from each end. For example, with an edge of 0.08 and an
        /// EdgeLength of 0.065 the error is 0.015, and each end moves 0.0075 toward the other. A
        /// zero-length edge normalizes to zero, so it gets no correction. The anchor is moved too,
        /// so it is re-pinned afterward.
        /// </summary>
        private void UpdateEdges()
        {
            // Constrain edge lengths
            for (int n = 1; n < _points.Length; n++)
            {
                var before = _points[n - 1];
                var current = _points[n];
                var delta = current.Position - before.Position;
                var dist = delta.magnitude;
                var error = dist - EdgeLength;

                delta.Normalize();
                var correction = delta * (error * 0.5f);

                before.Position += correction;
                current.Position -= correction;

                _points[n - 1] = before;
                _points[n] = current;
            }

            // Constrain first edge
            ConstrainFirstEdge();
            _points[0].Position = Vector3.zero; // Hose Anchor

            // Constrain the point angles with rotation limits
            if (profile == null) return;

            float maxDegreesAdjust = profile.maxDegreesDelta;
            float maxDegreesMove = profile.maxDegreesMove;

            for (int n = 1; n < _points.Length; n++)
            {
                var before = _points[n - 1];
                var current = _points[n];
                // The first edge has no real predecessor, so a fixed virtual point above and
                // behind the anchor defines its reference direction.
                var backwards = n >= 2 ? _points[n - 2].Position : new Vector3(0f, 1f, -0.5f);

                // The ideal position continues the previous edge's direction in a straight line,
                // keeping the current edge length.
                var vector = before.Position + (before.Position - backwards).normalized *
                            Vector3.Distance(current.Position, before.Position);

                var currentEdge = current.Position - before.Position;
                var want = vector - before.Position;
                var angle = Vector3.Angle(currentEdge, want);

                // Rotates only the bend beyond maxDegreesDelta, capped at maxDegreesMove per pass.
                // For example, 30 degrees of bend with a delta of 10 and a move of 5 rotates 5
                // degrees. Length change is limited by maxMagnitudeDelta.
                _points[n].Position = before.Position + Vector3.RotateTowards(
                    currentEdge,
                    want,
                    Mathf.Clamp(angle - maxDegreesAdjust, 0f, maxDegreesMove) * Mathf.Deg2Rad,
                    profile.maxMagnitudeDelta
                );
            }

            // Runs inside each of the four passes, so the pull toward the partner is applied four
            // times per physics step.
            ConstrainFirstEdge();
            UpdateForConnection();
        }

        /// <summary>
        /// Allows the first edge to deviate up to twice maxDegreesDelta from the rest direction.
        /// Beyond that it rotates back by 10% of the excess per call, keeping the edge length. With
        /// a delta of 10 and an angle of 30, the excess is 10 and it rotates 1 degree. Uniform
        /// scaling does not change the rest direction.
        /// </summary>
        private void ConstrainFirstEdge()
        {
            _points[0].Position = Vector3.zero;

            if (profile == null) return;

            // Constrain first edge angle
            var defaultVector = (PointsAtRest[1] - PointsAtRest[0]).normalized;
            var myVector = _points[1].Position - _points[0].Position;
            float myLength = myVector.magnitude;
            myVector.Normalize();

            float angle = Vector3.Angle(myVector, defaultVector);
            float maxDegrees = profile.maxDegreesDelta * 2f;

            if (angle > maxDegrees)
            {
                var newVector = Vector3.RotateTowards(
                    myVector,
                    defaultVector,
                    (angle - maxDegrees) * 0.1f * Mathf.Deg2Rad,
                    0.01f
                );

                _points[1].Position = _points[0].Position + newVector * myLength;
            }
        }

        private void UpdateForConnection()
        {
            if (_connectedTo == null) return;

            // Physical positions (actual coupling points)
            Vector3 myPhysicalPos = EndPoint;
            Vector3 otherPhysicalPos = _connectedTo.EndPoint;

            // Check if hoses are close enough to stay connected
            float distance = Vector3.Distance(myPhysicalPos, otherPhysicalPos);
            // Breaks the pairing on both sides once the free ends are more than 3 units apart.
            if (distance > 3.0f) // Max connection distance
            {
                SetConnectedTo(null);
                return;
            }

            Quaternion myRotation = EndRotation;
            Quaternion otherRotation = _connectedTo.EndRotation;

            // Create mating offset - this is where the hoses should "meet"
            // The gladhand should be positioned at the connection point
            Vector3 myMatingOffset = profile?.gladhandOffset ?? new Vector3(-0.026f, 0f, 0.093f);
            Vector3 theirMatingOffset = profile?.gladhandOffset ?? new Vector3(-0.026f, 0f, 0.093f);

            // Transform mating offsets into world space using each hose's rotation
            Vector3 myWorldMatingOffset = myRotation * myMatingOffset;
            Vector3 theirWorldMatingOffset = otherRotation * theirMatingOffset;

            // Calculate target positions where gladhands should connect
            // These are positions in world space where the gladhands should be
            Vector3 myTargetPos = myPhysicalPos + myWorldMatingOffset;
            Vector3 theirTargetPos = otherPhysicalPos + theirWorldMatingOffset;

            // Weight the meeting point by the share of each hose's length
            float lerp = Mathf.InverseLerp(0, _hoseLength + _connectedTo._hoseLength, _hoseLength);
            Vector3 targetConnectionPoint = Vector3.Lerp(myTargetPos, theirTargetPos, lerp);

            // Convert back to local space
            Vector3 localTargetPos = transform.InverseTransformPoint(targetConnectionPoint - myWorldMatingOffset);

            // Pull the last point toward the connection target (not exact position - let physics settle)
            _points[8].Position = Vector3.Lerp(_points[8].Position, localTargetPos, 0.50f);
        }

        /// <summary>
        /// Called on disconnect. It raises damping to the pop value and maps the bound pressure
        /// from the range 0 to 90 onto a kick from 0 to 1; for example, 45 gives 0.5, and values
        /// above 90 clamp to 1.
        /// </summary>
        private void Pop()
        {
            if (profile != null)
            {
                _damping = profile.dampingAtPop;
            }

            // Use the pressure function directly
            float brakePressure = OnGetPressure?.Invoke() ?? 0f;
            _propulsion = Mathf.Clamp01(Mathf.InverseLerp(0f, 90f, brakePressure));

            PlayPop(_propulsion);
        }

        /// <summary>
        /// Plays a pop at the kick intensity and a disconnect sound at a volume between 0.75 and 1;
        /// an intensity of 0.5 gives 0.875. A missing clip list only logs a warning and does not
        /// stop the other sound.
        /// </summary>
        private void PlayPop(float intensity)
        {
            // Handle pop clips
            if (profile?.popClips == null || profile.popClips.Count == 0)
            {
                _logger.Warning("MUHose: Can't play pop - no clips");
            }
            else
            {
                var popClip = profile.popClips[Random.Range(0, profile.popClips.Count)];
                PlayClip(intensity, popClip);
            }

            // Handle disconnect clips
            if (profile?.disconnectClips == null || profile.disconnectClips.Count == 0)
            {
                _logger.Warning("MUHose: Can't play disconnect - no clips");
            }
            else
            {
                var disconnectClip = profile.disconnectClips[Random.Range(0, profile.disconnectClips.Count)];
                PlayClip(Mathf.Lerp(0.75f, 1f, intensity), disconnectClip);
            }
        }

        /// <summary>
        /// Plays at full volume, and quietly does nothing when the profile has no connect clips.
        /// </summary>
        private void PlayConnect()
        {
            if (profile?.connectClips != null && profile.connectClips.Count > 0)
            {
                var clip = profile.connectClips[Random.Range(0, profile.connectClips.Count)];
                PlayClip(1f, clip);
            }
        }

        /// <summary>
        /// Checks out a pooled virtual source attached to this transform, randomizes pitch between
        /// 0.8 and 1.2, and hands the source back to the pool once it finishes.
        /// </summary>
        private void PlayClip(float intensity, AudioClip clip)
        {
            if (clip == null) return;

            var audioSource = VirtualAudioSourcePool.Checkout(
                "MUHosePop",
                clip,
                false,
                AudioController.Group.AirPop,
                10,
                transform,
                AudioDistance.Near
            );

            if (audioSource != null)
            {
                audioSource.volume = intensity;
                audioSource.pitch = Random.Range(0.8f, 1.2f);
                audioSource.Play();
                VirtualAudioSourcePool.ReturnAfterFinished(audioSource);
            }
        }

        public void CullingSphereStateChanged(bool isVisible, int distanceBand)
        {
            // Counts as visible only when culling reports visible and the hose is in the nearest
            // distance band, band 0.
            SetVisible(isVisible && distanceBand < 1);
        }

        public void RequestUpdateCullingPosition()
        {
            _cullingToken?.UpdatePosition(transform);
        }

        /// <summary>
        /// Becoming visible after a previous mesh update runs ten fixed steps at damping 1, then
        /// restores rest damping. Becoming hidden disables the hose and gladhand renderers, and
        /// FixedUpdate stops simulating.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (_isVisible == visible) return;

            _isVisible = visible;

            if (_isVisible && _splinePoints != null)
            {
                // Simulate once to settle
                _damping = 1f;
                for (int i = 0; i < 10; i++)
                {
                    Simulate(Time.fixedDeltaTime);
                }
                UpdateIfNeeded();

                // Restore normal damping
                if (profile != null)
                {
                    _damping = profile.dampingAtRest;
                }
            }

            // Hide/show the hose mesh
            if (meshRenderer != null)
            {
                meshRenderer.enabled = _isVisible;
            }

            // Hide gladhands when not visible
            if (_gladhand != null)
            {
                var renderers = _gladhand.GetComponentsInChildren<MeshRenderer>();
                foreach (var r in renderers)
                {
                    r.enabled = _isVisible;
                }
            }
        }

        /// <summary>
        /// The runtime mesh is not released along with the GameObject, so it is destroyed
        /// explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up mesh
            if (_meshBuilder != null && _meshBuilder.Mesh != null)
            {
                Destroy(_meshBuilder.Mesh);
            }
        }

        /// <summary>
        /// Rest template of nine points in the local Y–Z plane, hanging down and curving toward +Z.
        /// PopulatePoints rescales it to the hose length, and its first edge sets the reference
        /// direction for ConstrainFirstEdge.
        /// </summary>
        private static readonly Vector3[] PointsAtRest = new Vector3[]
        {
            new Vector3(0f, 0.000f, 0.000f),
            new Vector3(0f, -0.070f, 0.041f),
            new Vector3(0f, -0.138f, 0.074f),
            new Vector3(0f, -0.206f, 0.104f),
            new Vector3(0f, -0.277f, 0.131f),
            new Vector3(0f, -0.348f, 0.154f),
            new Vector3(0f, -0.419f, 0.172f),
            new Vector3(0f, -0.488f, 0.187f),
            new Vector3(0f, -0.555f, 0.197f),
        };

        /// <summary>
        /// A value type, so every write must go back into the array. Acceleration is cleared on
        /// each UpdateForces call.
        /// </summary>
        private struct Point
        {
            public Vector3 Position;
            public Vector3 OldPosition;
            public Vector3 Acceleration;
        }
    }
}
