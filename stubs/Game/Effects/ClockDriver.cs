// Stand-in for the game: the game clock (Effects.ClockDriver). Game time is hours of the day; it runs
// on from each frame at timeScale game seconds per real second, and a test or the example may set it.
// A schedule is told true when game time enters its window and false when it leaves.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Effects
{
    public class ClockDriver : MonoBehaviour
    {
        private sealed class Entry
        {
            public float Start;
            public float Duration;
            public Action<bool> Action;
            public bool On;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public static ClockDriver Instance { get; private set; }

        /// <summary>Game time of day, in hours from midnight.</summary>
        public float hours = 12f;

        /// <summary>Game seconds that pass in one real second.</summary>
        public float timeScale = 1f;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            hours = (hours + Time.deltaTime * timeScale / 3600f) % 24f;
            foreach (Entry entry in _entries.ToArray()) Check(entry);
        }

        /// <summary>Calls action(true) while game time is in the window of durationHours from
        /// startHour (it may pass midnight) and action(false) on leaving it; at once when already in
        /// it. Disposing the handle ends the schedule.</summary>
        public IDisposable Schedule(float startHour, float durationHours, Action<bool> action)
        {
            var entry = new Entry { Start = startHour, Duration = durationHours, Action = action };
            _entries.Add(entry);
            Check(entry);
            return new Handle(() => _entries.Remove(entry));
        }

        private void Check(Entry entry)
        {
            bool on = ((hours - entry.Start) % 24f + 24f) % 24f < entry.Duration;
            if (on == entry.On) return;
            entry.On = on;
            entry.Action(on);
        }

        private sealed class Handle : IDisposable
        {
            private Action _end;
            public Handle(Action end) => _end = end;
            public void Dispose()
            {
                _end?.Invoke();
                _end = null;
            }
        }
    }
}
