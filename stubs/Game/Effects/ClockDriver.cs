// Stand-in for the game: the clock driver (Effects.ClockDriver), which tells scheduled actions when
// the game's time of day (Game.TimeWeather.Now, set by tests and the example as the game's clock
// would) enters or leaves the hours they asked for.
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using UnityEngine;

namespace Effects
{
    public class ClockDriver : MonoBehaviour
    {
        private static ClockDriver _instance;

        public static ClockDriver Instance => _instance;

        private readonly List<Entry> _entries = new List<Entry>();

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Calls action with true while the time of day is within durationHours from startHour (the
        /// window may pass midnight) and with false otherwise: once at once, then each time that
        /// changes. Disposing the handle ends the schedule.
        /// </summary>
        public IDisposable Schedule(float startHour, float durationHours, Action<bool> action)
        {
            var entry = new Entry(this, startHour, durationHours, action);
            _entries.Add(entry);
            entry.Check();
            return entry;
        }

        private void Update()
        {
            foreach (var entry in _entries.ToList()) entry.Check();
        }

        private sealed class Entry : IDisposable
        {
            private readonly ClockDriver _driver;
            private readonly float _startHour;
            private readonly float _durationHours;
            private readonly Action<bool> _action;
            private bool? _state;

            public Entry(ClockDriver driver, float startHour, float durationHours, Action<bool> action)
            {
                _driver = driver;
                _startHour = startHour;
                _durationHours = durationHours;
                _action = action;
            }

            public void Check()
            {
                bool on = ((TimeWeather.Now.Hours - _startHour) % 24f + 24f) % 24f < _durationHours;
                if (_state == on) return;
                _state = on;
                _action(on);
            }

            public void Dispose()
            {
                _driver._entries.Remove(this);
            }
        }
    }
}
