/*
 * Conversions from Value that return a caller-supplied default instead of throwing.
 * KeyValueObjectExtensions.GetString relies on StringValueOrDefault.
 */
using KeyValue.Runtime;
using System;
using UnityEngine;

public static class ValueExtensions
{
    public static string StringValueOrDefault(this Value value, string defaultValue)
    {
        try
        {
            return value.IsNull ? defaultValue : value.StringValue;
        }
        catch (Exception ex)
        {
            // A failed conversion is logged as a Unity warning that includes the exception, and
            // then the default is returned.
            Debug.LogWarning($"Exception from StringValue, returning default {defaultValue}: {ex}");
            return defaultValue;
        }
    }

    // Generic method to safely get any type of value with a default
    public static T GetValue<T>(this Value value, T defaultValue)
    {
        if (value.IsNull)
            return defaultValue;

        try
        {
            // The double cast through object lets a concrete result be returned as T. Only int,
            // float, bool and string are handled; any other T, a null value, or an accessor that
            // throws all yield defaultValue.
            if (typeof(T) == typeof(int))
            {
                return (T)(object)value.IntValue;
            }
            else if (typeof(T) == typeof(float))
            {
                return (T)(object)value.FloatValue;
            }
            else if (typeof(T) == typeof(bool))
            {
                return (T)(object)value.BoolValue;
            }
            else if (typeof(T) == typeof(string))
            {
                return (T)(object)value.StringValue;
            }
        }
        catch (Exception)
        {
            // If conversion fails, return default
            return defaultValue;
        }

        // If type not supported, return default
        return defaultValue;
    }
}
