// Stand-in for the game: its messages, events and state (Game.Messages, Game.Events, Game.State).
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using Model;

namespace Game.Messages
{
    public interface IGameMessage
    {
    }

    /// <summary>The key/value-store names of the locomotive controls.</summary>
    public static class PropertyChange
    {
        public enum Control
        {
            Headlights,
            MultipleUnit,
            carCondition
        }

        public static string KeyForControl(Control control) => control switch
        {
            Control.Headlights => "headlight",
            Control.MultipleUnit => "mu",
            _ => "condition"
        };
    }

    /// <summary>Asks the game to give a car a new reporting mark and road number.</summary>
    public readonly struct RequestCarSetIdent : IGameMessage
    {
        public readonly string CarId;
        public readonly string ReportingMark;
        public readonly string RoadNumber;

        public RequestCarSetIdent(string carId, string reportingMark, string roadNumber)
        {
            CarId = carId;
            ReportingMark = reportingMark;
            RoadNumber = roadNumber;
        }
    }
}

namespace Game.Events
{
    public readonly struct MapDidLoadEvent
    {
    }

    public readonly struct MapDidUnloadEvent
    {
    }

    public readonly struct CarIdentChanged
    {
        public readonly string CarId;

        public CarIdentChanged(string carId)
        {
            CarId = carId;
        }
    }
}

namespace Game.State
{
    public static class StateManager
    {
        public static bool HasTrainmasterAccess = true;
        public static bool IsSandbox;
        public static bool IsHost = true;

        /// <summary>Carries out a request on this machine, as the host does, and announces the change.</summary>
        public static void ApplyLocal(Game.Messages.IGameMessage message)
        {
            if (message is Game.Messages.RequestCarSetIdent request)
            {
                var car = UnityEngine.Object.FindObjectsOfType<Car>().FirstOrDefault(c => c.id == request.CarId);
                if (car == null) return;
                car.Ident = new CarIdent(request.ReportingMark, request.RoadNumber);
                Messenger.Default.Send(new Game.Events.CarIdentChanged(car.id));
            }
        }
    }
}
