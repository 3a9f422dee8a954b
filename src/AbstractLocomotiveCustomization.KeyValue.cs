using KeyValue.Runtime;

public abstract partial class AbstractLocomotiveCustomization
{
    /// <summary>
    /// Turns an option value into the key value stored for it: int, bool, float and string keep
    /// their type, and anything else is stored as Null.
    /// </summary>
    protected static Value ConvertToKeyValue<T>(T value)
    {
        return value switch
        {
            int i => Value.Int(i),
            bool b => Value.Bool(b),
            float f => Value.Float(f),
            string s => Value.String(s),
            _ => Value.Null()
        };
    }
}
