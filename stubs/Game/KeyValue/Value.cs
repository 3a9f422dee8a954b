// Stand-in for the game: the key/value store's value type (KeyValue.Runtime.Value).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace KeyValue.Runtime
{
    public enum ValueType
    {
        Null,
        Bool,
        Int,
        Float,
        String,
        Array,
        Dictionary
    }

    /// <summary>Where a write to the key/value store came from.</summary>
    public enum SetValueOrigin
    {
        Unknown,
        UI,
        ValueChange
    }

    /// <summary>
    /// An immutable value: Null, Bool, Int, Float, String, Array or Dictionary. The bool, int and
    /// float getters convert among those three (true is 1); StringValue throws for a non-string.
    /// </summary>
    public readonly struct Value : IEquatable<Value>
    {
        private readonly object _raw;

        public ValueType Type { get; }

        public Value(ValueType type, object raw)
        {
            Type = type;
            _raw = type switch
            {
                ValueType.Null => null,
                ValueType.Bool => Convert.ToBoolean(raw, CultureInfo.InvariantCulture),
                ValueType.Int => Convert.ToInt32(raw, CultureInfo.InvariantCulture),
                ValueType.Float => Convert.ToSingle(raw, CultureInfo.InvariantCulture),
                _ => raw
            };
        }

        public bool IsNull => Type == ValueType.Null;

        public static Value Null() => default;
        public static Value Bool(bool value) => new Value(ValueType.Bool, value);
        public static Value Int(int value) => new Value(ValueType.Int, value);
        public static Value Float(float value) => new Value(ValueType.Float, value);
        public static Value String(string value) => value == null ? default : new Value(ValueType.String, value);
        public static Value Array(IEnumerable<Value> values) => new Value(ValueType.Array, values.ToList());
        public static Value Dictionary(IDictionary<string, Value> values) => new Value(ValueType.Dictionary, new Dictionary<string, Value>(values));

        public static implicit operator Value(bool value) => Bool(value);
        public static implicit operator Value(int value) => Int(value);
        public static implicit operator Value(float value) => Float(value);
        public static implicit operator Value(string value) => String(value);
        public static explicit operator int(Value value) => value.IntValue;

        public bool BoolValue => Type switch
        {
            ValueType.Bool => (bool)_raw,
            ValueType.Int => (int)_raw != 0,
            ValueType.Float => (float)_raw != 0f,
            _ => false
        };

        public int IntValue => Type switch
        {
            ValueType.Bool => (bool)_raw ? 1 : 0,
            ValueType.Int => (int)_raw,
            ValueType.Float => (int)(float)_raw,
            _ => 0
        };

        public float FloatValue => Type switch
        {
            ValueType.Bool => (bool)_raw ? 1f : 0f,
            ValueType.Int => (int)_raw,
            ValueType.Float => (float)_raw,
            _ => 0f
        };

        public string StringValue => Type == ValueType.String
            ? (string)_raw
            : throw new InvalidOperationException($"Value of type {Type} is not a string");

        public IReadOnlyList<Value> ArrayValue => Type == ValueType.Array ? (List<Value>)_raw : new List<Value>();

        public IReadOnlyDictionary<string, Value> DictionaryValue =>
            Type == ValueType.Dictionary ? (Dictionary<string, Value>)_raw : new Dictionary<string, Value>();

        /// <summary>A dictionary's entry, or Null when missing or not a dictionary.</summary>
        public Value this[string key] => DictionaryValue.TryGetValue(key, out var v) ? v : default;

        private bool IsNumeric => Type == ValueType.Bool || Type == ValueType.Int || Type == ValueType.Float;

        public bool BoolValueOrDefault(bool defaultValue = false) => IsNumeric ? BoolValue : defaultValue;
        public int IntValueOrDefault(int defaultValue = 0) => IsNumeric ? IntValue : defaultValue;
        public float FloatValueOrDefault(float defaultValue = 0f) => IsNumeric ? FloatValue : defaultValue;

        public bool Equals(Value other)
        {
            if (Type != other.Type) return false;
            return Type switch
            {
                ValueType.Null => true,
                ValueType.Array => ArrayValue.SequenceEqual(other.ArrayValue),
                ValueType.Dictionary => DictionaryValue.Count == other.DictionaryValue.Count
                    && DictionaryValue.All(kv => other.DictionaryValue.TryGetValue(kv.Key, out var v) && v.Equals(kv.Value)),
                _ => Equals(_raw, other._raw)
            };
        }

        public override bool Equals(object obj) => obj is Value other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Type, Type == ValueType.Array || Type == ValueType.Dictionary ? 0 : _raw?.GetHashCode() ?? 0);
        public static bool operator ==(Value a, Value b) => a.Equals(b);
        public static bool operator !=(Value a, Value b) => !a.Equals(b);

        public override string ToString() => Type switch
        {
            ValueType.Null => "null",
            ValueType.Float => ((float)_raw).ToString(CultureInfo.CurrentCulture),
            ValueType.Array => "[" + string.Join(", ", ArrayValue) + "]",
            ValueType.Dictionary => "{" + string.Join(", ", DictionaryValue.Select(kv => kv.Key + ": " + kv.Value)) + "}",
            _ => Convert.ToString(_raw, CultureInfo.CurrentCulture)
        };
    }
}
