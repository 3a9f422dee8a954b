/*
 * Typed get and set helpers for a KeyValueObject. Each getter reads the raw Value and returns the
 * caller's default when its Type is Null; otherwise it hands off to the matching ...OrDefault
 * conversion. Each setter wraps the argument in a Value of the matching ValueType and stores it
 * under the key.
 */
using KeyValue.Runtime;

public static class KeyValueObjectExtensions
{
    // Bool methods
    public static bool GetBool(this KeyValueObject keyValueObject, string key, bool defaultValue = false)
    {
        var value = keyValueObject.Get(key);
        // A missing or Null-typed entry returns defaultValue without calling the conversion, so
        // GetBool on an unset key with no default gives false.
        return value.Type != ValueType.Null ? value.BoolValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetBool(this KeyValueObject keyValueObject, string key, bool value)
    {
        // Every setter here passes the enum's default SetValueOrigin rather than naming an origin.
        keyValueObject.Set(key, new Value(ValueType.Bool, value), default(KeyValue.Runtime.SetValueOrigin));
    }

    // Int methods
    public static int GetInt(this KeyValueObject keyValueObject, string key, int defaultValue = 0)
    {
        var value = keyValueObject.Get(key);
        return value.Type != ValueType.Null ? value.IntValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetInt(this KeyValueObject keyValueObject, string key, int value)
    {
        keyValueObject.Set(key, new Value(ValueType.Int, value), default(KeyValue.Runtime.SetValueOrigin));
    }

    // Float methods
    public static float GetFloat(this KeyValueObject keyValueObject, string key, float defaultValue = 0f)
    {
        var value = keyValueObject.Get(key);
        return value.Type != ValueType.Null ? value.FloatValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetFloat(this KeyValueObject keyValueObject, string key, float value)
    {
        keyValueObject.Set(key, new Value(ValueType.Float, value), default(KeyValue.Runtime.SetValueOrigin));
    }

    // String methods
    public static string GetString(this KeyValueObject keyValueObject, string key, string defaultValue = null)
    {
        var value = keyValueObject.Get(key);
        // StringValueOrDefault comes from ValueExtensions and also returns defaultValue when the
        // value reports IsNull or StringValue throws.
        return value.Type != ValueType.Null ? value.StringValueOrDefault(defaultValue) : defaultValue;
    }

    public static void SetString(this KeyValueObject keyValueObject, string key, string value)
    {
        keyValueObject.Set(key, new Value(ValueType.String, value), default(KeyValue.Runtime.SetValueOrigin));
    }
}
