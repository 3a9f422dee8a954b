// Stand-in for the game: things the player can point at and click in the cab (IPickable). The
// game's picker shows an object's tooltip and calls Activate on a click; tests and the example
// call Activate as the picker would.
public interface IPickable
{
    float MaxPickDistance { get; }
    int Priority { get; }
    TooltipInfo TooltipInfo { get; }
    PickableActivationFilter ActivationFilter { get; }
    void Activate(PickableActivateEvent evt);
    void Deactivate();
}

/// <summary>Which clicks reach a pickable.</summary>
public enum PickableActivationFilter
{
    LeftClick
}

/// <summary>The click the picker hands on, with the modifier keys held.</summary>
public struct PickableActivateEvent
{
    public bool IsShiftDown;
    public bool IsControlDown;
}

/// <summary>The tooltip shown while the player points at a pickable.</summary>
public readonly struct TooltipInfo
{
    public readonly string Title;
    public readonly string Text;

    public TooltipInfo(string title, string text)
    {
        Title = title;
        Text = text;
    }
}
