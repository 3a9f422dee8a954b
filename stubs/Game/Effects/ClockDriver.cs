// Stand-in for the game: the clock driver (Effects.ClockDriver), which tells scheduled actions when
// the game's time of day (Game.TimeWeather.Now) enters or leaves the hours they asked for.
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
        /// Calls action with true from onHour until offHour (across midnight when onHour is the
        /// later one) and with false otherwise: once at once, then each time that changes.
        /// Disposing the handle ends the schedule.
        /// </summary>
        public IDisposable Schedule(float onHour, float offHour, Action<bool> action)
        {
            var entry = new Entry(this, onHour, offHour, action);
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
            private readonly float _onHour;
            private readonly float _offHour;
            private readonly Action<bool> _action;
            private bool? _state;

            public Entry(ClockDriver driver, float onHour, float offHour, Action<bool> action)
            {
                _driver = driver;
                _onHour = onHour;
                _offHour = offHour;
                _action = action;
            }

            public void Check()
            {
                float hour = TimeWeather.Now.Hours;
                bool on = _onHour <= _offHour
                    ? hour >= _onHour && hour < _offHour
                    : hour >= _onHour || hour < _offHour;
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
