// Stand-in for the game: a car's paint (RollingStock.CarColorScheme, CarColorController), stored
// in the car's "_colorScheme" key as a dictionary of "base" and "decal" hex strings.
using System;
using System.Collections.Generic;
using KeyValue.Runtime;
using UnityEngine;

namespace RollingStock
{
    public readonly struct CarColorScheme
    {
        public readonly string BaseHex;
        public readonly string DecalHex;

        public CarColorScheme(string baseHex, string decalHex)
        {
            BaseHex = baseHex;
            DecalHex = decalHex;
        }

        /// <summary>The scheme a key holds; both colours are null when it holds none.</summary>
        public static CarColorScheme From(Value value)
        {
            return new CarColorScheme(NullIfUnset(value["base"]), NullIfUnset(value["decal"]));
        }

        private static string NullIfUnset(Value value) => value.Type == KeyValue.Runtime.ValueType.String ? value.StringValue : null;

        public Value ToValue()
        {
            var dict = new Dictionary<string, Value>();
            if (BaseHex != null) dict["base"] = Value.String(BaseHex);
            if (DecalHex != null) dict["decal"] = Value.String(DecalHex);
            return Value.Dictionary(dict);
        }
    }

    public static class CarColorSchemeExtensions
    {
        public static CarColorScheme ToColorScheme(this Value value) => CarColorScheme.From(value);
    }

    /// <summary>Repaints the car when its "_colorScheme" key changes, and offers a palette of colours.</summary>
    public class CarColorController : MonoBehaviour
    {
        public List<Color> palette = new List<Color>();
        public event Action<CarColorScheme> ColorSchemeChanged;

        private IDisposable _observer;

        private void Start()
        {
            var keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject != null)
            {
                _observer = keyValueObject.Observe("_colorScheme", UpdateForColorScheme);
            }
        }

        private void OnDestroy()
        {
            _observer?.Dispose();
        }

        private void UpdateForColorScheme(Value value)
        {
            ColorSchemeChanged?.Invoke(CarColorScheme.From(value));
        }
    }
}
