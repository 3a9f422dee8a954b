// Stand-in for the game's UI: UIState, a value a panel reads (the selected tab, the selected list
// item) that tells its observers when it changes.
using System;
using System.Collections.Generic;

namespace UI.Builder
{
    /// <summary>
    /// Holds one value. Setting a different value notifies every observer; setting the same value
    /// does nothing. Tabbed panels and list-detail views built from a state observe it, so setting
    /// the state switches what they show.
    /// </summary>
    public class UIState<T>
    {
        private T _value;
        private readonly List<Action<T>> _observers = new List<Action<T>>();

        public UIState(T value)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                foreach (var observer in _observers.ToArray())
                {
                    observer(value);
                }
            }
        }

        /// <summary>Calls <paramref name="action"/> with each new value until the result is disposed.</summary>
        public IDisposable Observe(Action<T> action)
        {
            _observers.Add(action);
            return new Subscription(() => _observers.Remove(action));
        }

        private sealed class Subscription : IDisposable
        {
            private Action _end;

            public Subscription(Action end)
            {
                _end = end;
            }

            public void Dispose()
            {
                _end?.Invoke();
                _end = null;
            }
        }
    }
}
