// Stand-in for the game: the per-car key/value store (KeyValue.Runtime.KeyValueObject).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KeyValue.Runtime
{
    /// <summary>
    /// A component holding named values. Get returns Null for unset keys; Set stores a value and
    /// notifies that key's observers only when the value changed.
    /// </summary>
    public class KeyValueObject : MonoBehaviour
    {
        private readonly Dictionary<string, Value> _values = new Dictionary<string, Value>();
        private readonly Dictionary<string, List<Action<Value>>> _observers = new Dictionary<string, List<Action<Value>>>();

        public IReadOnlyDictionary<string, Value> Dictionary => _values;

        public Value Get(string key) => key != null && _values.TryGetValue(key, out var value) ? value : Value.Null();

        public void Set(string key, Value value, SetValueOrigin origin = SetValueOrigin.Unknown)
        {
            if (Get(key) == value) return;
            if (value.IsNull) _values.Remove(key);
            else _values[key] = value;
            if (!_observers.TryGetValue(key, out var list)) return;
            foreach (var observer in list.ToList())
            {
                observer(value);
            }
        }

        public Value this[string key]
        {
            get => Get(key);
            set => Set(key, value);
        }

        /// <summary>Calls action on each change of key until the returned handle is disposed.</summary>
        public IDisposable Observe(string key, Action<Value> action, bool initialUpdate = true)
        {
            if (!_observers.TryGetValue(key, out var list))
            {
                _observers[key] = list = new List<Action<Value>>();
            }
            list.Add(action);
            if (initialUpdate) action(Get(key));
            return new Subscription(() => list.Remove(action));
        }

        private sealed class Subscription : IDisposable
        {
            private Action _end;
            public Subscription(Action end) => _end = end;
            public void Dispose()
            {
                _end?.Invoke();
                _end = null;
            }
        }
    }
}
