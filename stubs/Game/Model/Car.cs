// Stand-in for the game: cars and locomotives (Model.Car, BaseLocomotive, DieselLocomotive,
// SteamLocomotive) with the fields the mod reads, set by tests and the example the way the game's
// physics would set them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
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

        /// <summary>The transform the car's body parts and trucks hang under.</summary>
        public Transform BodyTransform => transform;

        private List<IBrakeAnimator> BrakeAnimators { get; } = new List<IBrakeAnimator>();

        protected virtual void Awake()
        {
            if (air == null) air = GetComponent<CarAirSystem>();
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

        private float _wheelVelocity;
        private bool _isIdle = true;
        private bool _hasFuel = true;

        public override bool IsLocomotive => true;

        public event Action OnIdleDidChange;
        public event Action OnHasFuelDidChange;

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

        /// <summary>Whether there is fuel aboard, as the game sets it; a change raises OnHasFuelDidChange.</summary>
        public bool HasFuel
        {
            get => _hasFuel;
            set
            {
                if (_hasFuel == value) return;
                _hasFuel = value;
                OnHasFuelDidChange?.Invoke();
            }
        }

        /// <summary>The locomotive's controls as the game's control code reaches them.</summary>
        public LocomotiveControl locomotiveControl => new LocomotiveControl(this);

        protected abstract float CalculateTractiveEffortForPhysics(float signedVelocityMph);

        /// <summary>The game's physics step: asks the locomotive for its tractive effort.</summary>
        protected virtual void FixedUpdate()
        {
            _wheelVelocity = velocity;
            appliedTractiveEffort = CalculateTractiveEffortForPhysics(velocity * 2.23694f);
        }

        /// <summary>
        /// For a unit in multiple-unit mode, the air-connected locomotive that is not, whose
        /// controls this one follows; null when there is none.
        /// </summary>
        protected BaseLocomotive FindMuSourceLocomotive()
        {
            foreach (var logicalEnd in new[] { LogicalEnd.A, LogicalEnd.B })
            {
                Car previous = this;
                for (var car = AirConnectedTo(logicalEnd); car != null;)
                {
                    if (car is BaseLocomotive loco && loco.air is LocomotiveAirSystem air && !air.IsMuEnabled) return loco;
                    var next = car.AirConnectedTo(LogicalEnd.A) == previous ? car.AirConnectedTo(LogicalEnd.B) : car.AirConnectedTo(LogicalEnd.A);
                    previous = car;
                    car = next;
                }
            }
            return null;
        }
    }

    public class DieselLocomotive : BaseLocomotive
    {
        public PrimeMover primeMover;

        protected override void Awake()
        {
            base.Awake();
            if (primeMover == null) primeMover = GetComponent<PrimeMover>();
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

    public class LocomotiveControl
    {
        private readonly BaseLocomotive _locomotive;

        public LocomotiveControl(BaseLocomotive locomotive) => _locomotive = locomotive;

        /// <summary>The locomotive's air system: the same object as locomotive.air.</summary>
        public LocomotiveAirSystem air => _locomotive.air as LocomotiveAirSystem;
    }

    /// <summary>The cars coupled together, in order from one end.</summary>
    public class IntegrationSet
    {
        public readonly List<Car> Cars;

        public IntegrationSet(IEnumerable<Car> cars)
        {
            Cars = cars.ToList();
        }
    }
}
