// Stand-in for the game: cars and locomotives (Model.Car, BaseLocomotive, DieselLocomotive,
// SteamLocomotive) with the fields the mod reads, set by tests and the example the way the game's
// physics would set them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Audio;
using KeyValue.Runtime;
using Model.Definition;
using Model.Physics;
using RollingStock;
using UnityEngine;

namespace Model
{
    public enum CarWheelState
    {
        Tracking,
        Slip,
        Lock,
        LocalSkid
    }

    public enum CarArchetype
    {
        Coach,
        Boxcar,
        Flatcar,
        Tender,
        LocomotiveDiesel,
        LocomotiveSteam
    }

    public readonly struct CarIdent
    {
        public readonly string ReportingMark;
        public readonly string RoadNumber;

        public CarIdent(string reportingMark, string roadNumber)
        {
            ReportingMark = reportingMark;
            RoadNumber = roadNumber;
        }

        public override string ToString() => $"{ReportingMark} {RoadNumber}";
    }

    public class Car : MonoBehaviour
    {
        public enum LogicalEnd { A, B }

        public enum End { F, R }

        public string id = Guid.NewGuid().ToString("N");
        public CarIdent Ident;
        public CarArchetype Archetype;
        public CarDefinitionInfo DefinitionInfo = new CarDefinitionInfo();
        public bool IsOwnedByPlayer = true;
        /// <summary>Condition from 0 (worn) to 1 (new).</summary>
        public float Condition = 1f;
        /// <summary>Signed speed in metres per second, as the physics sets it.</summary>
        public float velocity;
        public bool FrontIsA = true;
        public CarAirSystem air;
        public IntegrationSet set;
        /// <summary>Length over the couplers, in metres.</summary>
        public float carLength = 15f;
        /// <summary>Distance run, in miles.</summary>
        public float OdometerActual;
        /// <summary>Curvature of the track under the car, in degrees.</summary>
        public float CurrentTrackCurvature;
        /// <summary>1 when the car's A end points along the track, -1 when it points against it.</summary>
        public float Orientation = 1f;
        /// <summary>Where the car's front is on the track.</summary>
        public Track.Location LocationF;
        /// <summary>Where the car's A-end wheels are on the track.</summary>
        public Track.Location WheelBoundsA;

        private bool _visible = true;
        private EndGear _endGearA;
        private EndGear _endGearB;

        /// <summary>Raised with the new state when the game's culling shows or hides the car.</summary>
        public event Action<bool> OnVisibleDidChange;

        private readonly Car[] _coupled = new Car[2];
        private readonly bool[] _airOpen = new bool[2];
        private Wheelset _truckA;
        private Wheelset _truckB;
        private readonly List<Renderer> _truckRenderers = new List<Renderer>();
        private bool _loaded;

        public CarDefinition Definition => DefinitionInfo.Definition;
        public KeyValueObject KeyValueObject => GetComponent<KeyValueObject>();
        public string DisplayName => Ident.ReportingMark == null ? name : Ident.ToString();
        public float VelocityMphAbs => Mathf.Abs(velocity * 2.23694f);
        public virtual bool IsLocomotive => false;
        /// <summary>The car's kind, by which car lists sort it.</summary>
        public string SortName => Archetype.ToString();
        /// <summary>The tractive effort the car applies, in pounds; none for a car without power.</summary>
        public virtual float TractiveEffort => 0f;
        public bool IsVisible => _visible;
        public EndGear EndGearA => _endGearA ??= new EndGear(this, LogicalEnd.A);
        public EndGear EndGearB => _endGearB ??= new EndGear(this, LogicalEnd.B);

        /// <summary>The game's culling shows or hides the car; a hidden car's couplers are taken down.</summary>
        public void SetVisible(bool visible)
        {
            if (_visible == visible) return;
            _visible = visible;
            if (!visible)
            {
                EndGearA.TakeDown();
                EndGearB.TakeDown();
            }
            OnVisibleDidChange?.Invoke(visible);
        }

        /// <summary>The transform the car's body parts and trucks hang under.</summary>
        public Transform BodyTransform => transform;

        private List<IBrakeAnimator> BrakeAnimators { get; } = new List<IBrakeAnimator>();

        protected virtual void Awake()
        {
            if (air == null) air = GetComponent<CarAirSystem>();
            // A car the game places stands in a set of its own until it is coupled.
            set = new IntegrationSet(new[] { this });
        }

        /// <summary>The game's load of the car, done on its first frame: the first two trucks under the
        /// body become truck A and truck B, are configured, and join the brake animators.</summary>
        private void Start()
        {
            var trucks = BodyTransform.GetComponentsInChildren<Wheelset>();
            if (trucks.Length > 0) _truckA = trucks[0];
            if (trucks.Length > 1) _truckB = trucks[1];
            foreach (var truck in new[] { _truckA, _truckB })
            {
                if (truck == null) continue;
                truck.Configure(TrainController.Shared != null ? TrainController.Shared.wheelClackProfile : null, this);
                BrakeAnimators.Add(truck);
                _truckRenderers.AddRange(truck.GetComponentsInChildren<Renderer>());
            }
            _loaded = true;
        }

        /// <summary>Yield it to wait until the car has loaded.</summary>
        public WaitUntil WaitForLoaded() => new WaitUntil(() => _loaded);

        /// <summary>Gives each renderer its own copies of its materials.</summary>
        private void MakeMaterialsUnique(GameObject root, Renderer[] renderers)
        {
            foreach (var renderer in renderers) renderer.sharedMaterials = renderer.materials;
        }

        public Car.End LogicalToEnd(LogicalEnd logicalEnd) => (logicalEnd == LogicalEnd.A) == FrontIsA ? End.F : End.R;

        public LogicalEnd EndToLogical(End end) => (end == End.F) == FrontIsA ? LogicalEnd.A : LogicalEnd.B;

        public Car CoupledTo(LogicalEnd logicalEnd) => _coupled[(int)logicalEnd];

        /// <summary>The car coupled at that end when the air hoses between them are joined.</summary>
        public Car AirConnectedTo(LogicalEnd logicalEnd) => _airOpen[(int)logicalEnd] ? _coupled[(int)logicalEnd] : null;

        /// <summary>Every car of the coupled cut, this one included, from the far end on the given side.</summary>
        public IEnumerable<Car> EnumerateCoupled(LogicalEnd fromEnd = LogicalEnd.A)
        {
            var start = this;
            var towards = fromEnd;
            while (start.CoupledTo(towards) is Car next)
            {
                towards = next.CoupledTo(LogicalEnd.A) == start ? LogicalEnd.B : LogicalEnd.A;
                start = next;
            }
            var away = towards == LogicalEnd.A ? LogicalEnd.B : LogicalEnd.A;
            for (var car = start; car != null;)
            {
                yield return car;
                var next = car.CoupledTo(away);
                if (next == null) break;
                away = next.CoupledTo(LogicalEnd.A) == car ? LogicalEnd.B : LogicalEnd.A;
                car = next;
            }
        }

        /// <summary>
        /// The cars reached from this one (itself first) towards logicalEnd, for as long as the air
        /// hoses between neighbours are joined.
        /// </summary>
        public IEnumerable<Car> EnumerateAirOpen(LogicalEnd logicalEnd)
        {
            Car previous = null;
            for (var car = this; car != null;)
            {
                yield return car;
                var next = previous == null ? car.AirConnectedTo(logicalEnd)
                    : car.AirConnectedTo(LogicalEnd.A) == previous ? car.AirConnectedTo(LogicalEnd.B) : car.AirConnectedTo(LogicalEnd.A);
                previous = car;
                car = next;
            }
        }

        /// <summary>Couples two cars (the game's coupling of a train) and rebuilds their integration set.</summary>
        public static void Couple(Car a, LogicalEnd aEnd, Car b, LogicalEnd bEnd, bool airConnected = true)
        {
            a._coupled[(int)aEnd] = b;
            b._coupled[(int)bEnd] = a;
            a._airOpen[(int)aEnd] = b._airOpen[(int)bEnd] = airConnected;
            var newSet = new IntegrationSet(a.EnumerateCoupled());
            foreach (var car in newSet.Cars) car.set = newSet;
        }
    }

    public abstract class BaseLocomotive : Car
    {
        public CarWheelState WheelState = CarWheelState.Tracking;
        /// <summary>The latest tractive effort the physics applied, in pounds.</summary>
        public float appliedTractiveEffort;

        /// <summary>Weight on the driving wheels in pounds; while it is 0 the physics leaves WheelState as set.</summary>
        public float weightOnDrivers;

        private float _wheelVelocity;
        private bool _isIdle = true;
        private bool _hasFuel = true;

        public override bool IsLocomotive => true;
        public override float TractiveEffort => appliedTractiveEffort;

        /// <summary>The locomotive's controls: what its control stand acts on.</summary>
        public LocomotiveControl locomotiveControl => new LocomotiveControl { air = air as LocomotiveAirSystem };

        /// <summary>Raised when HasFuel changes.</summary>
        public event Action OnHasFuelDidChange;

        /// <summary>Whether the locomotive has fuel to run on; the physics step publishes it.</summary>
        public bool HasFuel
        {
            get => _hasFuel;
            protected set
            {
                if (_hasFuel == value) return;
                _hasFuel = value;
                OnHasFuelDidChange?.Invoke();
            }
        }

        public event Action OnIdleDidChange;

        /// <summary>Whether the engine is idling, as the game sets it; a change raises OnIdleDidChange.</summary>
        public bool IsIdle
        {
            get => _isIdle;
            set
            {
                if (_isIdle == value) return;
                _isIdle = value;
                OnIdleDidChange?.Invoke();
            }
        }

        protected abstract float CalculateTractiveEffortForPhysics(float signedVelocityMph);

        /// <summary>The game's physics step: asks the locomotive for its tractive effort.</summary>
        protected virtual void FixedUpdate()
        {
            _wheelVelocity = velocity;
            appliedTractiveEffort = CalculateTractiveEffortForPhysics(velocity * 2.23694f);
            if (weightOnDrivers > 0f) UpdateTractiveEffortWheelState(appliedTractiveEffort);
        }

        /// <summary>The wheels slip while the effort is more than the rail's friction can hold on the weight on drivers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UpdateTractiveEffortWheelState(float tractiveEffort)
        {
            float adhesion = TrainMath.TrackCoefficientOfFriction(VelocityMphAbs) * weightOnDrivers;
            WheelState = Math.Abs(tractiveEffort) > adhesion ? CarWheelState.Slip : CarWheelState.Tracking;
        }

        /// <summary>
        /// The locomotive whose controls this one follows: itself when its multiple-unit mode is
        /// off, else the first air-connected locomotive whose mode is off; null when there is none.
        /// </summary>
        protected BaseLocomotive FindMuSourceLocomotive()
        {
            return EnumerateAirOpen(LogicalEnd.A).Concat(EnumerateAirOpen(LogicalEnd.B).Skip(1))
                .OfType<BaseLocomotive>()
                .FirstOrDefault(loco => loco.air is LocomotiveAirSystem air && !air.IsMuEnabled);
        }
    }

    public class DieselLocomotive : BaseLocomotive
    {
        public PrimeMover primeMover;

        private PrimeMoverAudioPlayer _primeMoverAudioPlayer;

        protected override void Awake()
        {
            base.Awake();
            if (primeMover == null) primeMover = GetComponent<PrimeMover>();
            _primeMoverAudioPlayer = GetComponentInChildren<PrimeMoverAudioPlayer>(true);
        }

        /// <summary>Also publishes the prime mover's fuel state and hands its notch to the engine sound.</summary>
        protected override void FixedUpdate()
        {
            base.FixedUpdate();
            if (primeMover == null) return;
            HasFuel = primeMover.HasFuel;
            if (_primeMoverAudioPlayer != null && _primeMoverAudioPlayer.Notch != primeMover.notch) _primeMoverAudioPlayer.Notch = primeMover.notch;
        }

        protected override float CalculateTractiveEffortForPhysics(float signedVelocityMph) => CalculateTractiveEffort(signedVelocityMph);

        /// <summary>The prime mover's effort, signed by the reverser; zero when stopped or in neutral.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateTractiveEffort(float signedVelocityMph)
        {
            if (primeMover == null || !primeMover.running) return 0f;
            return Math.Sign(primeMover.reverser) * primeMover.tractiveEffort;
        }
    }

    public class SteamLocomotive : BaseLocomotive
    {
        public SteamEngine engine;

        protected override void Awake()
        {
            base.Awake();
            if (engine == null) engine = GetComponent<SteamEngine>();
        }

        protected override float CalculateTractiveEffortForPhysics(float signedVelocityMph) => CalculateTractiveEffort(signedVelocityMph);

        /// <summary>The engine's effort at the regulator, signed by the reverser.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateTractiveEffort(float signedVelocityMph)
        {
            if (engine == null) return 0f;
            return Math.Sign(engine.reverser) * engine.tractiveEffort;
        }
    }

    /// <summary>A locomotive's control stand.</summary>
    public class LocomotiveControl
    {
        public LocomotiveAirSystem air;
    }

    /// <summary>The gear at one end of a car: whether that end is coupled, and its coupler while the car is shown.</summary>
    public class EndGear
    {
        private readonly Car _car;
        private readonly Car.LogicalEnd _end;
        private RollingStock.Coupler _coupler;

        internal EndGear(Car car, Car.LogicalEnd end)
        {
            _car = car;
            _end = end;
        }

        public bool IsCoupled => _car.CoupledTo(_end) != null;

        /// <summary>The coupler at this end, at the end of the car's length; built when first asked for
        /// while the car is shown, none while it is hidden.</summary>
        public RollingStock.Coupler Coupler
        {
            get
            {
                if (_coupler == null && _car.IsVisible)
                {
                    var go = new GameObject("Coupler " + _end);
                    go.transform.SetParent(_car.transform, false);
                    go.transform.localPosition = new Vector3(0f, 0f, (_end == Car.LogicalEnd.A ? 0.5f : -0.5f) * _car.carLength);
                    _coupler = go.AddComponent<RollingStock.Coupler>();
                }
                return _coupler;
            }
        }

        internal void TakeDown()
        {
            if (_coupler != null) UnityEngine.Object.Destroy(_coupler.gameObject);
            _coupler = null;
        }
    }

    /// <summary>The cars coupled together, in order from one end.</summary>
    public class IntegrationSet
    {
        public readonly List<Car> Cars;

        public IntegrationSet(IEnumerable<Car> cars)
        {
            Cars = cars.ToList();
        }

        public enum EnumerationCondition
        {
            CheckAir
        }

        /// <summary>The car coupled at the given end of car, if any.</summary>
        public bool TryGetCoupledCar(Car car, Car.End end, out Car coupled)
        {
            coupled = car.CoupledTo(car.EndToLogical(end));
            return coupled != null;
        }

        /// <summary>
        /// A cursor for <see cref="NextCarConnected"/> that starts at car and walks towards its
        /// logicalEnd. The cursor is the car's index in <see cref="Cars"/> when the walk goes up the
        /// list, and -(index + 2) when it goes down.
        /// </summary>
        public int StartIndexForConnected(Car car, Car.LogicalEnd logicalEnd, EnumerationCondition condition)
        {
            int index = Cars.IndexOf(car);
            var towards = car.CoupledTo(logicalEnd);
            bool up = index > 0 ? towards != Cars[index - 1] : towards != null;
            return up ? index : -(index + 2);
        }

        /// <summary>
        /// The car at the cursor, moving the cursor on; isEnd turns true at the last car whose next
        /// neighbour is missing or not joined by air (CheckAir). Null past the end.
        /// </summary>
        public Car NextCarConnected(ref int index, Car.LogicalEnd logicalEnd, EnumerationCondition condition, ref bool isEnd)
        {
            bool up = index >= 0;
            int position = up ? index : -index - 2;
            if (position < 0 || position >= Cars.Count) return null;
            var car = Cars[position];
            int nextPosition = up ? position + 1 : position - 1;
            var next = nextPosition >= 0 && nextPosition < Cars.Count ? Cars[nextPosition] : null;
            if (next == null || (car.AirConnectedTo(Car.LogicalEnd.A) != next && car.AirConnectedTo(Car.LogicalEnd.B) != next)) isEnd = true;
            index = up ? nextPosition : -(nextPosition + 2);
            return car;
        }
    }
}
